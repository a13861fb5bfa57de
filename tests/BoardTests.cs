using System.Net;
using System.Net.Sockets;
using Arduino_COM_Commands;
using EspBoard;
using Xunit;
using static Arduino_COM_Commands.ClsEspProtocol;

namespace Arduino_COM_Commands.Tests
{
    public class BoardTests
    {
        private static (ClsEspBoard board, ClsEspProtocol esp) StartBoard()
        {
            // Port 0 lets the system pick a free port, and board.Port reads back the one actually
            // bound, so tests can run side by side.
            var board = new ClsEspBoard(IPAddress.Loopback, 0);
            board.Start();
            var esp = new ClsEspProtocol();
            esp.SetIpConnection("127.0.0.1", (ushort)board.Port);
            return (board, esp);
        }

        [Fact]
        public async Task ReadProgram_ThenWriteAChangedProgram_ReadsBackTheChange()
        {
            var (board, esp) = StartBoard();
            var stored = new program_config();
            stored.system.baudrate = 115200;
            // The board serves this buffer as its program, so the first read must show baudrate
            // 115200.
            board.Program = stored.GetBuffer()!;

            await esp.ReadProgram();
            Assert.Equal(115200u, esp.prg.system.baudrate);

            // The assertion below expects SATO to have the value 2.
            esp.prg.system.printer_type = (byte)sys_config.EnumPrinterType.SATO;
            Assert.True(await esp.WriteProgram());
            // A second client does the read-back, so the check does not depend on esp keeping its
            // own copy.
            var check = new ClsEspProtocol();
            check.SetIpConnection("127.0.0.1", (ushort)board.Port);
            await check.ReadProgram();

            Assert.Equal(esp.prg.GetBuffer(), check.prg.GetBuffer());
            Assert.Equal(2, check.prg.system.printer_type);
        }

        [Fact]
        public async Task StatusInfo_FillsBoardInfoAndTorritoStatus()
        {
            var (board, esp) = StartBoard();
            // These fields fill the board's 33-byte 0xA5 reply: four 32-bit values, four status
            // bytes, three more 32-bit values and the machine-error byte (16 + 4 + 12 + 1).
            board.FreeHeap = 123456;
            board.ProgramNumber = 207;
            board.EventCursor = 15;
            board.PrintedEventCursor = 12;
            board.SystemErrors = (uint)(SystemErrorFlags.EthDhcpFail | SystemErrorFlags.HttpError);
            board.MachineErrors = (byte)MachineErrorFlags.Login;
            board.TorritoStatus = 5;
            board.ProgramId = 42;
            // ChargeId travels in a 16-byte field of the 0xA8 reply, and the assertion below
            // expects the client to give back just "CH-0001".
            board.ChargeId = "CH-0001";
            board.DoorOpen = true;

            await esp.ReadBoardStatus();
            // A separate command, 0xA8, is sent after the 0xA5 status read, using the same client.
            await esp.ReadTorritoStatus();

            Assert.Equal(123456u, esp.BoardInfo.FreeHeap);
            Assert.Equal(207u, esp.BoardInfo.ProgramNumber);
            Assert.Equal(12u, esp.BoardInfo.PrintedEventCursor);
            Assert.Equal(15u, esp.BoardInfo.EventCursor);
            Assert.Equal(SystemErrorFlags.EthDhcpFail | SystemErrorFlags.HttpError, (SystemErrorFlags)esp.BoardInfo.systemErrors);
            Assert.Equal(MachineErrorFlags.Login, (MachineErrorFlags)esp.BoardInfo.machine_errors);
            Assert.True(esp.TorritoStatusAvailable);
            Assert.Equal("", esp.TorritoStatusError);
            Assert.Equal(5, esp.mStatus.status);
            Assert.Equal(42, esp.mStatus.programId);
            Assert.Equal("CH-0001", esp.mStatus.pChargeId);
            Assert.True(esp.mStatus.doorOpen);
        }

        [Fact]
        public async Task FirmwareUpgrade_ReachesTheBoardWhole_AndRaisesProgress()
        {
            var (board, esp) = StartBoard();
            // The 2500 bytes go in 1024-byte pieces of 1024, 1024 and 452, so three progress
            // events are expected.
            var firmware = new byte[2500];
            new Random(2).NextBytes(firmware);
            var progress = new List<float>();
            esp.Progress += (_, e) => progress.Add(((ProgressArgs)e).Percentage);

            await esp.SendFirmwareOta(firmware);

            Assert.Equal(firmware, board.Firmware);
            Assert.Equal(3, progress.Count);
            Assert.True(progress[^1] >= 100f);
        }

        [Fact]
        public async Task HttpBuffer_DecodesToTheBoardsText()
        {
            var (board, esp) = StartBoard();

            // The board always sends 65536 bytes, the request text followed by zeros, so the
            // client reads 64 chunks.
            await esp.ReadHttpBuffer();

            // Trim removes the text's closing \r\n\r\n, so the decoded text must match without
            // trailing line breaks.
            Assert.Equal(board.LastHttpExchange().Trim(), esp.HttpBufferDecoded);
        }

        [Fact]
        public async Task RestartPassthroughAndTorritoReads_Complete()
        {
            var (board, esp) = StartBoard();
            var progress = new List<float>();
            esp.Progress += (_, e) => progress.Add(((ProgressArgs)e).Percentage);

            await esp.RestartTcpStack();
            await esp.RestartBoard();
            // The board ACKs, takes all bytes then available as the serial output, and echoes them
            // back behind a length byte.
            await esp.Send232Command([0x1B, 0x40, 0x41]);
            await esp.ReadTorritoEvents();
            await esp.ReadTorritoProcessData();

            Assert.Equal(1, board.NetworkRestarts);
            Assert.Equal(1, board.BoardRestarts);
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x41 }, board.SerialOut);
            // Events (24 chunks) and process data (one) both arrive whole.
            Assert.Equal(25, progress.Count);
            // Events are 64 × 376 = 24064 bytes, or 23.5 chunks of 1024 rounded up to 24, and
            // process data is 240 bytes. The value 100 is expected to appear exactly twice.
            Assert.Equal(2, progress.Count(p => p == 100f));
        }

        [Fact]
        public async Task NoBoardListening_StatusSaysSo_ReadKeepsTheSettings_WritesFail_AndABoardStartedLaterAnswers()
        {
            // Binding port 0 and stopping at once gives a port that nothing listens on, both for
            // the failing calls below and for the board started later.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var esp = new ClsEspProtocol();
            esp.SetIpConnection("127.0.0.1", port);
            esp.prg.system.baudrate = 57600;
            // Snapshot of the settings, to show that the failed read leaves prg unchanged and that
            // the later write sends exactly these bytes.
            var before = esp.prg.GetBuffer();

            // Without a listener the firmware upload throws, whereas the status read below reports
            // the failure through TorritoStatusError without throwing.
            await Assert.ThrowsAnyAsync<Exception>(() => esp.SendFirmwareOta(new byte[10]));
            await esp.ReadTorritoStatus();
            await esp.ReadProgram();

            Assert.False(esp.TorritoStatusAvailable);
            Assert.Equal("Connessione al controller non riuscita.", esp.TorritoStatusError);
            Assert.Equal(before, esp.prg.GetBuffer());
            Assert.False(await esp.WriteProgram());

            // The same object connects once the board is there.
            var board = new ClsEspBoard(IPAddress.Loopback, port);
            board.Start();
            Assert.True(await esp.WriteProgram());
            // The board stores whatever arrives, so its Program equals the snapshot only if the
            // earlier failures changed nothing in prg.
            Assert.Equal(before, board.Program);
        }

        [Fact]
        public async Task BoardClosingBeforeTheWholeReply_GivesNoAnswer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closing = Task.Run(async () =>
            {
                // Accepts the client and disposes it at once, which closes the connection before
                // any reply byte is sent.
                using var client = await listener.AcceptTcpClientAsync();
            });
            var esp = new ClsEspProtocol();
            esp.SetIpConnection("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port);

            // Here the connection is made but then closed, which the client reports as no answer,
            // unlike the connection-failure message in the previous test.
            await esp.ReadTorritoStatus();
            // Awaited so that the listener is stopped only after the accept has finished.
            await closing;
            listener.Stop();

            Assert.False(esp.TorritoStatusAvailable);
            Assert.Equal("Nessuna risposta dal controller.", esp.TorritoStatusError);
        }

        [Fact]
        public void DiscoveryReply_IsParsed_AndATruncatedOneKeepsTheDefaultPort()
        {
            // 105,0,0,0 is the little-endian program number and 1,0 is magic 1. 10,0,0,1 is the
            // IP, which the assertion expects as 0x0A000001 with the first octet highest. Six MAC
            // bytes follow, and 0x59,0x1B is the little-endian port 0x1B59 = 7001.
            var reply = new byte[] { 105, 0, 0, 0, 0x01, 0x00, 10, 0, 0, 1, 0x24, 0x0A, 0xC4, 0x11, 0x22, 0x33, 0x59, 0x1B };

            var data = new UdpDiscoveryResponse.DeviceDiscoveryData();
            data.SetBuffer(reply);

            Assert.Equal(105u, data.programNumber);
            Assert.Equal(1, data.deviceMagic);
            Assert.Equal(0x0A000001u, data.IpAddress);
            Assert.Equal(new byte[] { 0x24, 0x0A, 0xC4, 0x11, 0x22, 0x33 }, data.MacAddress);
            Assert.Equal(7001, data.Port);

            var truncated = new UdpDiscoveryResponse.DeviceDiscoveryData();
            // Twelve bytes hold the program number, magic, IP and two MAC bytes but no port, so
            // Port keeps 7000.
            truncated.SetBuffer(reply[..12]);
            Assert.Equal(105u, truncated.programNumber);
            Assert.Equal(7000, truncated.Port);
        }

        [Fact]
        public async Task ArduinoBoard_WriteConfigThenReadItBack()
        {
            var board = new ClsEspBoard(IPAddress.Loopback, 0, arduino: true);
            board.Start();
            // 8192 bytes is the size of the board's Config, and the board's 0xA2 handler reads
            // exactly that many.
            var config = new byte[8192];
            new Random(3).NextBytes(config);
            var protocol = new ClsArduinoComProtocol { IpAddress = "127.0.0.1", Port = (ushort)board.Port };

            await protocol.WriteConfig(config);

            Assert.Equal(config, await protocol.ReadConfig());
        }

        [Fact]
        public async Task ArduinoConfigRead_OfShortReplies_StopsAt8192Bytes_AndEndsWhenTheBoardCloses()
        {
            // 9000 bytes in replies of 1000: eight replies make 8000, the ninth would reach 9000,
            // and the read must stop at 8192.
            var config = new byte[9000];
            new Random(4).NextBytes(config);

            // The ninth reply of 1000 bytes runs past 8192.
            Assert.Equal(config[..8192], await ReadConfigInRepliesOf(config, 1000));

            // Only 2000 bytes are served before the fake board closes. The read must still end,
            // and only its first 2000 bytes are compared.
            var dropped = ReadConfigInRepliesOf(config[..2000], 1000);
            // WhenAny returns whichever task finished first, and Same checks that this was the
            // read, not the 5-second delay.
            Assert.Same(dropped, await Task.WhenAny(dropped, Task.Delay(5000)));
            Assert.Equal(config[..2000], (await dropped)[..2000]);
        }

        /// <summary>
        /// A board that answers each request byte with the next reply, then closes.
        /// </summary>
        private static async Task<byte[]> ReadConfigInRepliesOf(byte[] data, int replySize)
        {
            // Port 0 gives a free port, which the client below reads from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                for (int offset = 0; offset < data.Length; offset += replySize)
                {
                    // Waits for one byte from the client before each reply, so the client must ask
                    // for every piece.
                    await stream.ReadExactlyAsync(new byte[1]);
                    await stream.WriteAsync(data.AsMemory(offset, Math.Min(replySize, data.Length - offset)));
                }
                // The listener is stopped after the last reply, and the client is disposed when
                // the lambda ends, which closes the connection the reader is waiting on.
                listener.Stop();
            });
            // Runs while the fake board serves from the background task started above.
            return await new ClsArduinoComProtocol { IpAddress = "127.0.0.1", Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port }.ReadConfig();
        }
    }
}
