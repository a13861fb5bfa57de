/*
 * Talks to one networked controller board over a small byte protocol on TCP and finds boards on
 * the local network by UDP broadcast. Every public operation opens its own connection through
 * mySock, runs one exchange, then closes it. An exchange starts with a single command byte;
 * replies come back in reads of up to 1024 bytes. Bulk reads are pulled chunk by chunk, with an
 * ACK sent for each next chunk, through ReadMultiplePackets, and bulk writes are pushed in
 * 1024-byte chunks, each waiting for an ACK. Results land in public fields (prg, BoardInfo,
 * mStatus, the decoded strings), and Progress reports each chunk. All operations reuse the one
 * socket and the resp field without locking.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Arduino_COM_Commands
{
    public class ClsEspProtocol
    {
        /// <summary>
        /// Program image that ReadProgram fills, WriteProgram sends, and the file methods load and
        /// save.
        /// </summary>
        public program_config prg = new program_config();

        private string ip = "192.168.10.161";
        private ushort port = 7000;

        /// <summary>
        /// Set by ReadTorritoStatus: an explanatory message after any failure, an empty string
        /// after a good read.
        /// </summary>
        public String TorritoStatusError { get; private set; } = "Stato Torrito non ancora letto.";

        /// <summary>
        /// Shared connection; each operation connects and disconnects it again, so only one
        /// exchange runs at a time.
        /// </summary>
        public ClsSocketTcp mySock = new ClsSocketTcp();
        /// <summary>
        /// Scratch reply buffer reused by every method. ReadMultiplePackets stores each chunk here,
        /// then its caller overwrites it with the assembled result.
        /// </summary>
        private byte[] resp = new byte[16];

        public ClsEspProtocol()
        {

        }
        /// <summary>
        /// Each member of these three enums is a single bit, so values are combined with | and
        /// tested with &amp;; None means no bit set.
        /// </summary>
        [Flags]
        public enum HttpStatusFlags : byte
        {
            None = 0,
            ResponseBufferAllocFail = 1 << 0,
            SslNoHeap = 1 << 1,
            SslFallbackPlain = 1 << 2,
            ClientInitFail = 1 << 3,
        }

        [Flags]
        public enum MachineErrorFlags : byte
        {
            None = 0,
            InvalidEndpoint = 1 << 0,
            Connection = 1 << 1,
            Timeout = 1 << 2,
            Login = 1 << 3,
        }

        [Flags]
        public enum SystemErrorFlags : uint
        {
            None = 0,
            EthNoHardware = 1 << 0,
            EthDhcpFail = 1 << 1,
            EthLinkOff = 1 << 2,
            Uart = 1 << 3,
            HttpError = 1 << 4,
        }

        /// <summary>
        /// Filled by ReadBoardStatus from the first 33 bytes of the CMD_BOARD_INFO reply, in field
        /// order, with multi-byte values little-endian.
        /// </summary>
        public struct structBoardInfo
        {
            public UInt32 FreeHeap;
            public UInt32 FreePsram;
            public UInt32 ProgramNumber;
            public UInt32 MaxPsram;
            public Byte httpStatus;
            public Byte jsonParserStatus;
            public Byte processStatus;
            public Byte jsonProgramStatus;
            public UInt32 EventCursor;
            public UInt32 PrintedEventCursor;
            public UInt32 systemErrors;
            public byte machine_errors;
        };

        public structBoardInfo BoardInfo;
        public String HttpBufferDecoded = "";
        public String TorritoStateDecoded = "";

        /// <summary>
        /// Filled from the 36-byte reply of CMD_READ_TORRITO_STATUS.
        /// </summary>
        public struct torrito_status
        {
            public int status;
            public int programId;
            public int programPhase;
            public string pChargeId;
            public int syncState;
            public bool doorOpen;
        };

        /// <summary>
        /// Valid only while TorritoStatusAvailable is true; a failed read leaves the previous
        /// values in place.
        /// </summary>
        public torrito_status mStatus;

        public bool TorritoStatusAvailable { get; private set; }


        public event EventHandler? Error;
        public event EventHandler? ProgramRead;
        public event EventHandler? ProgramWrite;

        public event EventHandler? Progress;
        public event EventHandler? CommandSent;

        /// <summary>
        /// Command codes are sent alone as the first byte of an exchange; the reply format depends
        /// on the code.
        /// </summary>
        public const byte CMD_DEVICE_ACCESS = 0xA0;
        public const byte CMD_READ_PROG = 0xA1;
        public const byte CMD_WRITE_PROG = 0xA2;
        public const byte CMD_READ_STATUS = 0xA3;
        public const byte CMD_WRITE_STATUS = 0xA4;
        public const byte CMD_BOARD_INFO = 0xA5;
        public const byte CMD_232_CONTROL = 0xA6;
        public const byte CMD_READ_HTTP_BUFFER = 0xA7;
        public const byte CMD_READ_TORRITO_STATUS = 0xA8;
        public const byte CMD_READ_TORRITO_EVENTS = 0xA9;
        public const byte CMD_READ_TORRITO_PROCESS_DATA = 0xAA;



        public const byte CMD_NETWORK_RESTART = 0xC0;
        public const byte CMD_FIRMWARE_UPDATE = 0xC1;
        /// <summary>
        /// Used only as the single byte of the UDP discovery broadcast, never sent over TCP.
        /// </summary>
        const byte CMD_DISCOVERY = 0xC6;
        public const byte CMD_BOARD_RESTART = 0xCF;


        /// <summary>
        /// In chunked reads the host sends ACK to ask for the next chunk; in chunked writes and OTA
        /// the board must answer with ACK as its first byte.
        /// </summary>
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;

        public const byte STX = 0x02;
        public const byte ETX = 0x03;

        /// <summary>
        /// Expected byte count of the program area; ReadProgram applies a reply only when it has
        /// exactly this length.
        /// </summary>
        public const int PRG_AREA_SIZE = 4096;

        /// <summary>
        /// Only stored here; it takes effect at the next operation, because each one connects anew.
        /// </summary>
        public void SetIpConnection(string Hostname, UInt16 Port)
        {
            ip = Hostname;
            port = Port;
        }

        public async Task ReadProgram()
        {
            try
            {

                // ConnectAsync swallows its own errors, so a failed connect shows up only as
                // Connected being false.
                await mySock.ConnectAsync(ip, port);
                if (!mySock.Connected) return;

                // An incomplete or failed read returns null, and prg keeps its previous contents.
                resp = await ReadMultiplePackets(CMD_READ_PROG, PRG_AREA_SIZE);
                if (resp != null)
                    if (resp.Length == PRG_AREA_SIZE)
                        prg.SetBuffer(resp);

                mySock.Disconnect();
            }
            catch (Exception) { }
        }

        public async Task<bool> WriteProgram()
        {
            try
            {
                await mySock.ConnectAsync(ip, port);
                if (!mySock.Connected) return false;

                // The command byte is sent once, followed by the buffer in 1024-byte chunks; any
                // missing ACK makes this false.
                bool written = await WriteMultiplePackets(CMD_WRITE_PROG, prg.GetBuffer());
                mySock.Disconnect();
                return written;
            }
            catch (Exception) { return false; }
        }

        public async Task ReadBoardStatus()
        {
            try
            {
                await mySock.ConnectAsync(ip, port);
                if (!mySock.Connected) return;


                // Reply is taken from one read of up to 1024 bytes. If it has fewer than 33 bytes,
                // indexing throws, the catch closes the socket, and the fields assigned before
                // that point keep their new values.
                if (await mySock.SendDataAsync([CMD_BOARD_INFO]))
                {
                    resp = await mySock.GetDataAsync();
                    if (resp != null)
                    {
                        // w walks the reply. For example, bytes 0x10 0x27 0x00 0x00 give FreeHeap
                        // = 0x10 | 0x27<<8 = 10000; the four UInt32 values occupy bytes 0–15 and
                        // the status bytes 16–19.
                        UInt32 w = 0;
                        this.BoardInfo.FreeHeap = (UInt32)(resp[w++] | (resp[w++] << 8) | (resp[w++] << 16) | (resp[w++] << 24));
                        this.BoardInfo.FreePsram = (UInt32)(resp[w++] | (resp[w++] << 8) | (resp[w++] << 16) | (resp[w++] << 24));
                        this.BoardInfo.ProgramNumber = (UInt32)(resp[w++] | (resp[w++] << 8) | (resp[w++] << 16) | (resp[w++] << 24));
                        this.BoardInfo.MaxPsram = (UInt32)(resp[w++] | (resp[w++] << 8) | (resp[w++] << 16) | (resp[w++] << 24));

                        this.BoardInfo.httpStatus = resp[w++];
                        this.BoardInfo.jsonParserStatus = resp[w++];
                        this.BoardInfo.processStatus = resp[w++];
                        this.BoardInfo.jsonProgramStatus = resp[w++];

                        // Bytes 20–23 and 24–27 hold the cursors, 28–31 hold systemErrors, and
                        // byte 32 holds machine_errors.
                        this.BoardInfo.EventCursor = (UInt32)(resp[w++] | (resp[w++] << 8) | (resp[w++] << 16) | (resp[w++] << 24));
                        this.BoardInfo.PrintedEventCursor = (UInt32)(resp[w++] | (resp[w++] << 8) | (resp[w++] << 16) | (resp[w++] << 24));

                        this.BoardInfo.systemErrors = (UInt32)(resp[w++] | (resp[w++] << 8) | (resp[w++] << 16) | (resp[w++] << 24));
                        this.BoardInfo.machine_errors = resp[w++];
                    }
                }

                mySock.Disconnect();
            }
            catch (Exception) { mySock.Disconnect(); }
        }

        public async Task RestartTcpStack()
        {
            // The restart methods read one reply without inspecting it and have no try/catch, so a
            // failure shows only as an early return.
            await mySock.ConnectAsync(ip, port);
            if (!mySock.Connected) return;

            if (await mySock.SendDataAsync([CMD_NETWORK_RESTART]))
            {
                resp = await mySock.GetDataAsync();
            }

            mySock.Disconnect();
        }

        public async Task RestartBoard()
        {
            await mySock.ConnectAsync(ip, port);
            if (!mySock.Connected) return;

            if (await mySock.SendDataAsync([CMD_BOARD_RESTART]))
            {
                resp = await mySock.GetDataAsync();
            }

            mySock.Disconnect();
        }

        /// <summary>
        /// Two-step exchange: the command byte, then any reply, then buf, then one more reply.
        /// </summary>
        public async Task Send232Command(byte[] buf)
        {
            await mySock.ConnectAsync(ip, port);
            if (!mySock.Connected) return;
            if (await mySock.SendDataAsync([CMD_232_CONTROL]))
            {
                resp = await mySock.GetDataAsync();
                if (resp != null)
                {
                    _ = await mySock.SendDataAsync(buf);
                    resp = await mySock.GetDataAsync();
                    if (resp != null)
                    {
                        byte l = resp[0];
                    }
                }
            }

            mySock.Disconnect();
        }
        public async Task ReadHttpBuffer()
        {
            try
            {
                await mySock.ConnectAsync(ip, port);
                if (!mySock.Connected)
                {
                    return;
                }

                const int expectedLength = 65536;

                // Asks for 65536 bytes, so at 1024 bytes per reply this takes 64 round trips, each
                // reported through Progress.
                resp = await ReadMultiplePackets(CMD_READ_HTTP_BUFFER, expectedLength);

                // Each outcome puts a readable result in HttpBufferDecoded: a short marker text
                // for null, empty or NAK, otherwise the bytes as converted by Utils.BytesToString.
                if (resp == null)
                {
                    HttpBufferDecoded = "resp null";
                }
                else if (resp.Length != expectedLength)
                {
                    if (resp.Length == 0)
                    {
                        HttpBufferDecoded = "resp len 0";
                    }
                    else if (resp[0] == NAK)
                    {
                        HttpBufferDecoded = "NAK";
                    }
                    else
                    {
                        HttpBufferDecoded = Utils.BytesToString(resp, true, true);
                    }
                }
                else
                {
                    HttpBufferDecoded = Utils.BytesToString(resp, true, true);
                }

                mySock.Disconnect();
            }
            catch (Exception)
            {
            }
        }

        public async Task ReadTorritoStatus()
        {
            // Both values are reset first, so any early return or exception leaves the status
            // marked unavailable with a message.
            TorritoStatusAvailable = false;
            TorritoStatusError = "Risposta stato Torrito non disponibile.";

            try
            {
                await mySock.ConnectAsync(ip, port);
                if (!mySock.Connected)
                {
                    TorritoStatusError = "Connessione al controller non riuscita.";
                    return;
                }

                // Reply layout: three Int32 values at offsets 0, 4 and 8; a 16-byte ASCII id at
                // 12–27; an Int32 at 28; a door flag in byte 32. Bytes 33–35 are not read.
                const int expectedLength = 4 * 9; // 9 campi uint32
                resp = await ReadMultiplePackets(CMD_READ_TORRITO_STATUS, expectedLength);

                if (resp != null && resp.Length == expectedLength)
                {
                    mStatus.status = BitConverter.ToInt32(resp, 0);
                    mStatus.programId = BitConverter.ToInt32(resp, 4);
                    mStatus.programPhase = BitConverter.ToInt32(resp, 8);
                    // Trailing NUL padding is removed, so an id of 5 characters followed by 11
                    // zeros becomes a 5-character string.
                    mStatus.pChargeId = Encoding.ASCII.GetString(resp, 12, 16).TrimEnd('\0');
                    mStatus.syncState = BitConverter.ToInt32(resp, 28);
                    // Any nonzero byte counts as an open door.
                    mStatus.doorOpen = resp[32] != 0;

                    TorritoStatusAvailable = true;
                    TorritoStatusError = "";
                    TorritoStateDecoded = $"Status={mStatus.status}; ProgramId={mStatus.programId}; ProgramPhase={mStatus.programPhase}; ChargeId={mStatus.pChargeId}; SyncState={mStatus.syncState}; DoorOpen={mStatus.doorOpen}";
                }
                else
                {
                    // Picks the message in order: no reply, then a reply starting with NAK, then a
                    // length mismatch that names the received and expected sizes.
                    TorritoStatusError = resp == null
                        ? "Nessuna risposta dal controller."
                        : resp.Length > 0 && resp[0] == NAK
                            ? "Il controller ha rifiutato la lettura dello stato Torrito (NAK)."
                            : $"Dimensione risposta non valida: {resp.Length} byte (attesi {expectedLength}).";
                    TorritoStateDecoded = TorritoStatusError;
                }

                mySock.Disconnect();
            }
            catch (Exception ex)
            {
                // Connection errors are caught inside the socket class, so this mainly catches
                // parse or stream exceptions; the message is also copied to TorritoStateDecoded.
                TorritoStatusError = ex.Message;
                TorritoStateDecoded = TorritoStatusError;
            }
        }





        public async Task ReadTorritoEvents()
        {
            try
            {
                await mySock.ConnectAsync(ip, port);
                if (!mySock.Connected)
                {
                    return;
                }

                // 64 records of 376 bytes is 24064 bytes, or 24 chunks of 1024 bytes; the result
                // is kept only in resp.
                int singleEventSize = 376;
                int expectedLength = singleEventSize * 64;

                resp = await ReadMultiplePackets(CMD_READ_TORRITO_EVENTS, expectedLength);

                mySock.Disconnect();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Carries completion as a percentage, e.g. current 3072 of max 4096 gives 75.
        /// </summary>
        public class ProgressArgs : EventArgs
        {
            public ProgressArgs(int current, int max)
            {
                // Float division: max 0 gives Infinity, or NaN when current is also 0, instead of
                // throwing.
                this.Percentage = ((float)current / max) * 100f;
            }

            public float Percentage { get; set; }
        }
        /// <summary>
        /// Sequence: command byte and ACK, then the 4-byte little-endian size and ACK, then the
        /// image in chunks of up to 1024 bytes, each acknowledged. Errors are thrown to the caller,
        /// and the finally always closes the socket.
        /// </summary>
        public async Task SendFirmwareOta(byte[] bin)
        {
            try
            {
                await mySock.ConnectAsync(ip, port);
                if (!mySock.Connected)
                    throw new Exception("CONNECTION ERROR");

                if (await mySock.SendDataAsync([CMD_FIRMWARE_UPDATE]))
                {
                    resp = await mySock.GetDataAsync();
                    // The first two ACK checks index resp directly, so a null or empty reply
                    // raises a runtime exception rather than one of the messages below.
                    if (resp[0] != ACK)
                        throw new Exception("ACK NOT RECEIVED - Command");

                    UInt32 size = (UInt32)bin.Length;
                    await SendU32(size);

                    resp = await mySock.GetDataAsync();
                    if (resp[0] != ACK)
                        throw new Exception("ACK NOT RECEIVED - FileSize");

                    int offset = 0;
                    while (offset < bin.Length)
                    {
                        // The last chunk is shortened to what remains. For example, a 2500-byte
                        // image goes out as 1024, 1024 and 452 bytes.
                        int send_bytes = 1024;
                        if ((bin.Length - offset) < 1024)
                            send_bytes = bin.Length - offset;

                        byte[] packet = new byte[send_bytes];

                        Array.Copy(bin, offset, packet, 0, send_bytes);
                        _ = await mySock.SendDataAsync(packet);

                        resp = await mySock.GetDataAsync();

                        if (resp == null)
                            throw new Exception($"NULL RECEVIED - {offset} / {bin.Length}");
                        if (resp.Length == 0)
                            throw new Exception($"0 bytes RECEVIED - {offset} / {bin.Length}");
                        if (resp[0] != ACK)
                            throw new Exception($"ACK NOT RECEVIED - {offset} / {bin.Length}");

                        offset += send_bytes;

                        if (this.Progress != null)
                        {
                            // Progress is raised after each acknowledged chunk, so it reaches 100
                            // only after the final ACK.
                            this.Progress(this, new ProgressArgs(offset, bin.Length));
                        }
                    }
                }
                else
                    throw new Exception("SEND ERROR - Command");
            }
            finally
            {
                // The socket is closed on success and on every failure, which reaches the caller.
                mySock.Disconnect();
            }

        }

        public async Task ReadTorritoProcessData()
        {
            try
            {
                await mySock.ConnectAsync(ip, port);
                if (!mySock.Connected)
                {
                    return;
                }

                const int expectedLength = 240;

                resp = await ReadMultiplePackets(CMD_READ_TORRITO_PROCESS_DATA, expectedLength);

                mySock.Disconnect();
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Sends on the current connection only; it does not connect, so it is meaningful only
        /// inside an open exchange.
        /// </summary>
        public async Task<bool> SendAck()
        {
            return await mySock.SendDataAsync([ACK]);
        }

        private async Task<bool> SendU32(UInt32 value)
        {
            // Used for the OTA size field, which the board reads as little-endian.
            byte[] val = Utils.UInt32ToBytes(value, Utils.TypeEndian.LITTLE_ENDIAN);
            return await mySock.SendDataAsync(val);
        }


        /// <summary>
        /// Sends the command byte, then reads replies into responseBuffer at the running offset
        /// until TotalBufferSize bytes are collected. For example, 4096 bytes in 1024-byte replies
        /// means the command plus 3 ACK requests, with Progress at 25, 50, 75 and 100. The result
        /// is null on a send failure, an empty or null reply, or any exception, including a reply
        /// that would run past the buffer's end.
        /// </summary>
        private async Task<byte[]?> ReadMultiplePackets(byte command, int TotalBufferSize)
        {
            try
            {
                byte[] packet = new byte[1];
                packet[0] = command;

                byte[]? responseBuffer = new byte[TotalBufferSize];

                int bytesRead = 0;
                while (bytesRead < TotalBufferSize)
                {
                    if (await mySock.SendDataAsync(packet))
                    {
                        // After the first send, later requests are ACK bytes, each asking for the
                        // next chunk.
                        packet[0] = ACK;

                        resp = await mySock.GetDataAsync();
                        // A closed connection gives an empty read, which ends the transfer as a
                        // failure instead of looping.
                        if (resp == null || resp.Length == 0)
                            return null;

                        if (responseBuffer != null)
                        {
                            for (int i = 0; i < resp.Length; i++)
                                responseBuffer[i + bytesRead] = resp[i];

                            bytesRead += resp.Length;

                            if (Progress != null)
                                Progress(this, new ProgressArgs(bytesRead, TotalBufferSize));

                        }
                    }
                    else
                        return null;
                }

                // Returned only when exactly TotalBufferSize bytes were received, so callers
                // always get the full length or null.
                return responseBuffer;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Sends the command once, then 1024-byte chunks, each of which must be answered with a
        /// reply whose first byte is ACK.
        /// </summary>
        private async Task<bool> WriteMultiplePackets(byte command, byte[]? buffer)
        {
            if (buffer == null) return false;
            // An empty buffer counts as written without sending the command at all.
            if (buffer.Length == 0) return true;


            if (!await mySock.SendDataAsync([command])) return false;

            int offset = 0;
            while (offset < buffer.Length)
            {
                byte[] packet = new byte[1024];
                // Each packet is always 1024 bytes long; a 4096-byte program goes out as exactly 4
                // packets.
                Array.Copy(buffer, offset, packet, 0, 1024);
                _ = await mySock.SendDataAsync(packet);

                resp = await mySock.GetDataAsync();

                if (resp == null)
                    return false;
                if (resp.Length == 0)
                    return false;
                if (resp[0] != ACK)
                    return false;

                offset += 1024;

                if (Progress != null)
                    Progress(this, new ProgressArgs(offset, buffer.Length));

            }

            return true;
        }
        /// <summary>
        /// UDP port the discovery broadcast is sent to; replies come back to the random local port
        /// bound in DiscoverDevicesAsync.
        /// </summary>
        const int DISCOVERY_PORT = 40000;

        /// <summary>
        /// One datagram received during discovery. DiscoverDevicesAsync sets only SenderIP and
        /// Payload, leaving ParsedData at its defaults.
        /// </summary>
        public class UdpDiscoveryResponse
        {
            public IPAddress SenderIP { get; set; }
            public byte[] Payload { get; set; }
            public DeviceDiscoveryData ParsedData { get; set; } = new DeviceDiscoveryData();

            public class DeviceDiscoveryData
            {
                public uint programNumber;
                public ushort deviceMagic;
                public uint IpAddress;
                public byte[] MacAddress = new byte[6];
                /// <summary>
                /// Kept when the payload ends before the port field, since a read past the end
                /// throws and is swallowed.
                /// </summary>
                public ushort Port = 7000;

                /// <summary>
                /// Reads 18 bytes in order: 4 program number, 2 magic, 4 IP address (big-endian), 6
                /// MAC address, 2 port. On a short buffer, fields read before the failure keep
                /// their new values.
                /// </summary>
                public void SetBuffer(byte[] buf)
                {
                    try
                    {
                        uint w = 0;
                        programNumber = Utils.BytesToUInt32(buf, ref w);
                        deviceMagic = Utils.BytesToUInt16(buf, ref w);

                        // Big-endian, so the first byte of the address on the wire becomes the
                        // most significant byte of IpAddress.
                        IpAddress = Utils.BytesToUInt32(buf, ref w, Utils.TypeEndian.BIG_ENDIAN);
                        for (int i = 0; i < 6; i++)
                        {
                            MacAddress[i] = buf[w++];
                        }
                        Port = Utils.BytesToUInt16(buf, ref w);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Broadcasts one CMD_DISCOVERY byte and collects every reply that arrives before
        /// timeoutMs. Each datagram adds one entry, so a board answering twice is listed twice.
        /// Returns null when the broadcast can't be sent (network error).
        /// </summary>
        public async Task<List<UdpDiscoveryResponse>?> DiscoverDevicesAsync(int timeoutMs = 1500)
        {
            var results = new List<UdpDiscoveryResponse>();

            using (var udp = new UdpClient())
            {
                udp.EnableBroadcast = true;
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0)); // bind su porta random

                // Broadcast destinazione
                var target = new IPEndPoint(IPAddress.Broadcast, DISCOVERY_PORT);
                byte[] packet = new byte[] { ClsEspProtocol.CMD_DISCOVERY }; // comando discovery
                try
                {
                    await udp.SendAsync(packet, packet.Length, target);
                }
                catch (SocketException)
                {
                    return null;
                }

                // Ascolta risposte per N ms
                var stopWatch = System.Diagnostics.Stopwatch.StartNew();
                Task<UdpReceiveResult>? receiveTask = null;
                // The timeout is checked only between 500 ms waits, so the loop can run up to
                // about 500 ms past timeoutMs.
                while (stopWatch.ElapsedMilliseconds < timeoutMs)
                {
                    // A receive still pending from the last round is awaited again, not replaced.
                    receiveTask ??= udp.ReceiveAsync();
                    // A timed-out round leaves receiveTask pending for the next round; whatever is
                    // still pending at the end is dropped when udp is disposed.
                    var completed = await Task.WhenAny(receiveTask, Task.Delay(500));
                    if (completed == receiveTask)
                    {
                        var res = receiveTask.Result;
                        receiveTask = null;
                        results.Add(new UdpDiscoveryResponse
                        {
                            SenderIP = res.RemoteEndPoint.Address,
                            Payload = res.Buffer
                        });
                    }
                }
            }

            return results;
        }



        /// <summary>
        /// Read and parse failures are swallowed, leaving prg unchanged by the read.
        /// </summary>
        public void ReadProgramFromFile(string filename)
        {
            try
            {
                byte[] tmp = File.ReadAllBytes(filename);
                prg.SetBuffer(tmp);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Write failures are swallowed, so the caller gets no indication that the file was not
        /// written.
        /// </summary>
        public void WriteProgramToFile(string filename)
        {
            try
            {
                byte[] tmp = prg.GetBuffer();
                File.WriteAllBytes(filename, tmp);
            }
            catch (Exception) { }
        }
    }
}
