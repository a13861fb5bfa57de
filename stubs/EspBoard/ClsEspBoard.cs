// Stand-in for the ESP32 Ethernet/RS-232 board and, with --arduino, the older Arduino board: it
// answers ClsEspProtocol and ClsArduinoComProtocol over TCP from its own memory, and the discovery
// broadcast over UDP. No printer, serial line or Torrito machine is behind it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Arduino_COM_Commands;

namespace EspBoard
{
    public class ClsEspBoard
    {
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const int CHUNK_SIZE = 1024;
        const int DISCOVERY_PORT = 40000;

        private readonly bool arduino;
        private readonly TcpListener listener;

        // ESP board
        public byte[] Program = new program_config().GetBuffer()!;
        public uint ProgramNumber = 105;
        public uint FreeHeap = 182316;
        public uint FreePsram = 4059123;
        public uint MaxPsram = 4192123;
        public byte HttpStatus;
        public byte JsonParserStatus;
        public byte ProcessStatus;
        public byte JsonProgramStatus;
        public uint EventCursor;
        public uint PrintedEventCursor;
        public uint SystemErrors;
        public byte MachineErrors;
        public int TorritoStatus = 2;
        public int ProgramId;
        public int ProgramPhase;
        public string ChargeId = "";
        public int SyncState;
        public bool DoorOpen;
        public byte[] Events = new byte[64 * 376];
        public byte[] ProcessData = new byte[240];
        public byte[] SerialOut = [];
        public byte[] Firmware = [];
        public int NetworkRestarts;
        public int BoardRestarts;

        // Older Arduino board
        public byte[] Eeprom = new byte[1024];
        public byte[] Buffer = new byte[16 * CHUNK_SIZE];
        public byte[] Network = new byte[256];
        public byte[] Config = new byte[8192];
        public byte[] Status = new byte[256];

        public ClsEspBoard(IPAddress address, int port, bool arduino = false)
        {
            this.arduino = arduino;
            listener = new TcpListener(address, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => ServeAsync(client));
                }
            });
        }

        /// <summary>
        /// Answers the 0xC6 broadcast with program number, magic, IP, MAC and TCP port.
        /// </summary>
        public void StartDiscovery(IPAddress boardAddress)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, DISCOVERY_PORT));
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var request = await udp.ReceiveAsync();
                    if (request.Buffer.Length == 0 || request.Buffer[0] != 0xC6)
                        continue;

                    var prg = new program_config();
                    prg.SetBuffer(Program);
                    var reply = new byte[18];
                    Utils.UInt32ToBytes(ref reply, 0, ProgramNumber);
                    Utils.UInt16ToBytes(ref reply, 4, (ushort)prg.system.device_magic);
                    boardAddress.GetAddressBytes().CopyTo(reply, 6);
                    prg.network.MAC.CopyTo(reply, 10);
                    Utils.UInt16ToBytes(ref reply, 16, (ushort)Port);
                    await udp.SendAsync(reply, request.RemoteEndPoint);
                }
            });
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                // One connection may carry several commands; it ends when the client closes it.
                try
                {
                    while (true)
                    {
                        var command = (await ReadExactAsync(stream, 1))[0];
                        // A late ACK asks for a chunk past the end: nothing is left to send.
                        if (command == ACK)
                            continue;

                        if (command == 0xC0)
                        {
                            NetworkRestarts++;
                            await stream.WriteAsync(new[] { ACK });
                        }
                        else if (!(arduino ? await ServeArduinoAsync(stream, command) : await ServeEspAsync(stream, command)))
                        {
                            await stream.WriteAsync(new[] { NAK });
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        private async Task<bool> ServeEspAsync(NetworkStream stream, byte command)
        {
            switch (command)
            {
                case 0xA1:
                    await SendChunkedAsync(stream, Program);
                    break;
                case 0xA2:
                    var program = new byte[Program.Length];
                    for (int offset = 0; offset < program.Length; offset += CHUNK_SIZE)
                    {
                        (await ReadExactAsync(stream, CHUNK_SIZE)).CopyTo(program, offset);
                        await stream.WriteAsync(new[] { ACK });
                    }
                    Program = program;
                    break;
                case 0xA5:
                    var info = new byte[33];
                    uint w = 0;
                    foreach (var value in new[] { FreeHeap, FreePsram, ProgramNumber, MaxPsram })
                        Utils.UInt32ToBytes(ref info, ref w, value);
                    foreach (var value in new[] { HttpStatus, JsonParserStatus, ProcessStatus, JsonProgramStatus })
                        info[w++] = value;
                    foreach (var value in new[] { EventCursor, PrintedEventCursor, SystemErrors })
                        Utils.UInt32ToBytes(ref info, ref w, value);
                    info[w] = MachineErrors;
                    await stream.WriteAsync(info);
                    break;
                case 0xA6:
                    await stream.WriteAsync(new[] { ACK });
                    // The serial side echoes what it gets.
                    SerialOut = await ReadAvailableAsync(stream);
                    await stream.WriteAsync(new[] { (byte)SerialOut.Length }.Concat(SerialOut).ToArray());
                    break;
                case 0xA7:
                    var text = Encoding.ASCII.GetBytes(LastHttpExchange());
                    var buffer = new byte[65536];
                    Array.Copy(text, buffer, Math.Min(text.Length, buffer.Length));
                    await SendChunkedAsync(stream, buffer);
                    break;
                case 0xA8:
                    var status = new byte[36];
                    Utils.Int32ToBytes(ref status, 0, TorritoStatus);
                    Utils.Int32ToBytes(ref status, 4, ProgramId);
                    Utils.Int32ToBytes(ref status, 8, ProgramPhase);
                    Utils.StringToBytes(ref status, 12, Utils.AdjustStringLength(ChargeId, 16, false));
                    Utils.Int32ToBytes(ref status, 28, SyncState);
                    status[32] = DoorOpen ? (byte)1 : (byte)0;
                    await SendChunkedAsync(stream, status);
                    break;
                case 0xA9:
                    await SendChunkedAsync(stream, Events);
                    break;
                case 0xAA:
                    await SendChunkedAsync(stream, ProcessData);
                    break;
                case 0xC1:
                    await stream.WriteAsync(new[] { ACK });
                    var firmware = new byte[Utils.BytesToUInt32(await ReadExactAsync(stream, 4), 0)];
                    await stream.WriteAsync(new[] { ACK });
                    for (int offset = 0; offset < firmware.Length; offset += CHUNK_SIZE)
                    {
                        (await ReadExactAsync(stream, Math.Min(CHUNK_SIZE, firmware.Length - offset))).CopyTo(firmware, offset);
                        await stream.WriteAsync(new[] { ACK });
                    }
                    Firmware = firmware;
                    Console.WriteLine($"Firmware ricevuto: {firmware.Length} byte, checksum {firmware.Aggregate(0u, (sum, b) => sum + b):X8}");
                    break;
                case 0xCF:
                    BoardRestarts++;
                    await stream.WriteAsync(new[] { ACK });
                    break;
                default:
                    return false;
            }
            return true;
        }

        private int bufferChunk;

        private async Task<bool> ServeArduinoAsync(NetworkStream stream, byte command)
        {
            switch (command)
            {
                case 0xAA:
                    await stream.WriteAsync(Eeprom);
                    break;
                case 0xAB:
                    // Each request gets the next 1024 bytes of the buffer.
                    await stream.WriteAsync(Buffer.AsMemory(bufferChunk * CHUNK_SIZE, CHUNK_SIZE));
                    bufferChunk = (bufferChunk + 1) % (Buffer.Length / CHUNK_SIZE);
                    break;
                case 0xA5:
                    await stream.WriteAsync(Network);
                    break;
                case 0xA6:
                    await stream.WriteAsync(new[] { ACK });
                    Network = await ReadAvailableAsync(stream);
                    await stream.WriteAsync(new[] { ACK });
                    break;
                case 0xA1:
                    await SendChunkedAsync(stream, Config);
                    break;
                case 0xA2:
                    await stream.WriteAsync(new[] { ACK });
                    Config = await ReadExactAsync(stream, Config.Length);
                    await stream.WriteAsync(new[] { ACK });
                    break;
                case 0xA3:
                    await stream.WriteAsync(Status);
                    break;
                case 0xA4:
                    await stream.WriteAsync(new[] { ACK });
                    Status = await ReadAvailableAsync(stream);
                    await stream.WriteAsync(new[] { ACK });
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The request the board sends to poll the machine, built from its HTTP settings.
        /// </summary>
        public string LastHttpExchange()
        {
            var prg = new program_config();
            prg.SetBuffer(Program);
            return $"GET {Utils.BytesToString(prg.http.server_polling_path, true, true)} HTTP/1.1\r\n" +
                $"Host: {Utils.BytesToString(prg.http.server_endpoint, true, true)}:{prg.http.server_port}\r\n\r\n";
        }

        /// <summary>
        /// The first chunk answers the command, each further one an ACK.
        /// </summary>
        private static async Task SendChunkedAsync(NetworkStream stream, byte[] data)
        {
            for (int offset = 0; offset < data.Length; offset += CHUNK_SIZE)
            {
                if (offset > 0 && (await ReadExactAsync(stream, 1))[0] != ACK)
                    return;
                await stream.WriteAsync(data.AsMemory(offset, Math.Min(CHUNK_SIZE, data.Length - offset)));
            }
        }

        private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int count)
        {
            var data = new byte[count];
            await stream.ReadExactlyAsync(data);
            return data;
        }

        /// <summary>
        /// For writes whose length the protocol doesn't give: all that has arrived.
        /// </summary>
        private static async Task<byte[]> ReadAvailableAsync(NetworkStream stream)
        {
            var data = new List<byte>();
            var chunk = new byte[CHUNK_SIZE];
            do
            {
                int n = await stream.ReadAsync(chunk);
                if (n == 0)
                    throw new EndOfStreamException();
                data.AddRange(chunk.Take(n));
            }
            while (stream.DataAvailable);

            return data.ToArray();
        }
    }
}
