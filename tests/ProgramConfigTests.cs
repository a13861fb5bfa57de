/*
 * Checks that program_config maps a 4096-byte settings image onto its sections at fixed offsets
 * and gives the same bytes back. It also checks that saving and loading through a file
 * round-trips, both directly and through ClsEspProtocol, and that a file one byte short is refused
 * without changing the values already loaded.
 */
using Arduino_COM_Commands;
using Xunit;

namespace Arduino_COM_Commands.Tests
{
    public class ProgramConfigTests
    {
        [Fact]
        public void SetBuffer_ReadsEachSectionAtItsOffset_AndGetBufferGivesTheSameBytes()
        {
            // Every byte of the layout is random.
            var buffer = new byte[4096];
            // Seed 1 keeps the random filler repeatable. The last assertion compares the whole
            // buffer, so every unmapped or padding byte must also survive SetBuffer and GetBuffer
            // unchanged.
            new Random(1).NextBytes(buffer);
            "ESP-TEST\0"u8.ToArray().CopyTo(buffer, 0);
            buffer[45] = 2;                                             // system.printer_type
            // Read little-endian, 00 4B 00 00 is 0x4B00, which is 19200.
            new byte[] { 0x00, 0x4B, 0x00, 0x00 }.CopyTo(buffer, 48);   // system.baudrate, little-endian
            new byte[] { 192, 168, 10, 1 }.CopyTo(buffer, 320);         // network.ipaddress, big-endian
            // Both ports are little-endian: 59 1B gives 0x1B59 = 7001, and BB 01 at offset 576
            // gives 0x01BB = 443.
            new byte[] { 0x59, 0x1B }.CopyTo(buffer, 342);              // network.server_port
            new byte[] { 0xBB, 0x01 }.CopyTo(buffer, 576);              // http.server_port
            // The torrito section starts at 1024, and this byte must land in the second
            // parameter's Separator.
            buffer[1024 + 48 + 42] = (byte)'#';                         // torrito.parameters[1].Separator
            "Intestazione\0"u8.ToArray().CopyTo(buffer, 2048);          // header.row1

            var prg = new program_config();
            prg.SetBuffer(buffer);

            Assert.Equal("ESP-TEST", Utils.BytesToString(prg.system.device_name, true, true));
            Assert.Equal(2, prg.system.printer_type);
            Assert.Equal(19200u, prg.system.baudrate);
            Assert.Equal("192.168.10.1", Utils.GetIpString(prg.network.ipaddress));
            Assert.Equal(7001, prg.network.server_port);
            Assert.Equal(443, prg.http.server_port);
            Assert.Equal('#', prg.torrito.parameters[1].Separator);
            Assert.Equal("Intestazione", Utils.BytesToString(prg.header.row1, true, true));
            Assert.Equal(buffer, prg.GetBuffer());
        }

        [Fact]
        public void SettingsFile_RoundTrips_AndAFileOfTheWrongLengthIsRefused()
        {
            var file = Path.GetTempFileName();
            try
            {
                var esp = new ClsEspProtocol();
                esp.prg.system.baudrate = 115200;
                esp.prg.network.ipaddress = Utils.GetIpUint("10.0.0.7");
                esp.prg.torrito.parameters[3].Flags = 0x12;
                Assert.True(esp.prg.WriteToFile(file));

                var loaded = new program_config();
                Assert.True(loaded.ReadFromFile(file));
                Assert.Equal(esp.prg.GetBuffer(), loaded.GetBuffer());

                esp.WriteProgramToFile(file);
                var other = new ClsEspProtocol();
                other.ReadProgramFromFile(file);
                Assert.Equal(esp.prg.GetBuffer(), other.prg.GetBuffer());

                // 4095 bytes is one short of the 4096-byte image, so ReadFromFile returns false
                // and loaded keeps the 115200 baudrate it read earlier.
                File.WriteAllBytes(file, new byte[4095]);
                Assert.False(loaded.ReadFromFile(file));
                Assert.Equal(115200u, loaded.system.baudrate);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
