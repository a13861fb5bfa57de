/*
 * Converts device settings between objects and one fixed 4096-byte image, and loads or saves that
 * image as a file. program_config owns one object per section. SetBuffer walks a single offset
 * through the image and reads each field in turn, and GetBuffer writes the same fields in the same
 * order into a new array. No offsets are stored anywhere, so the statement order in both methods
 * and the length of every array, free arrays included, define the layout, and the two methods must
 * change together. ReadFromFile checks the size before calling SetBuffer, and WriteToFile goes
 * through GetBuffer.
 */
using System;
using System.IO;

namespace Arduino_COM_Commands
{
    /// <summary>
    /// C# implementation of the EEPROM buffer
    /// </summary>
    public class program_config
    {
        /// <summary>
        /// Size of the whole image. The sections add up to it: 256 + 256 + 512 + 1024 + 256 + 1792
        /// = 4096. ReadFromFile accepts only files of exactly this length, and GetBuffer allocates
        /// this many bytes.
        /// </summary>
        const int ProgramBufferSize = 4096;

        /// <summary>
        /// Sections are stored in this order: system 256 bytes, network 256, http 512, torrito 1024,
        /// then header and free.
        /// </summary>
        public sys_config system = new sys_config();
        /// <summary>
        /// The network section takes bytes 256 to 511 of the image.
        /// </summary>
        public network_config network = new network_config();
        /// <summary>
        /// The http section takes bytes 512 to 1023.
        /// </summary>
        public http_config http = new http_config();

        /// <summary>
        /// The torrito section takes bytes 1024 to 2047: sixteen 48-byte entries plus 256 free
        /// bytes.
        /// </summary>
        public torrito_config torrito = new torrito_config();
        /// <summary>
        /// The header section takes bytes 2048 to 2303.
        /// </summary>
        public report_header header = new report_header();
        /// <summary>
        /// The unused tail, bytes 2304 to 4095, is read in and written back unchanged, so a load
        /// followed by a save keeps these bytes as they were.
        /// </summary>
        byte[] free = new byte[1792];


        /// <summary>
        /// Load the settings from a byte array
        /// </summary>
        /// <param name="prg">A byte array with size equal to ProgramBufferSize</param>
        public void SetBuffer(byte[] prg)
        {
            // One running cursor is shared by every step and each read advances it, so the order
            // of the statements below is the layout and must match GetBuffer exactly.
            uint offset = 0;

            // Any exception, such as an index past the end of a short prg, is caught and ignored.
            // Fields read before the failure keep their new values, later fields keep their old
            // ones, and the caller is not told.
            try
            {
                for (int i = 0; i < 32; i++)
                    system.device_name[i] = prg[offset++];

                system.device_magic = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);
                system.device_id = Utils.BytesToUInt16(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);
                system.device_code = Utils.BytesToUInt16(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);

                system.flags = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);

                system.cpu_frequency = prg[offset++];
                system.printer_type = prg[offset++];
                system.printer_flags = prg[offset++];
                system.dummy = prg[offset++];

                system.baudrate = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);
                // printer_ip is the one big-endian value in the system section. A value of
                // 0xC0A8010A is stored as the bytes C0 A8 01 0A.
                system.printer_ip = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.BIG_ENDIAN);

                // The 200 free bytes bring the system section from 56 used bytes to 256, which
                // leaves offset at 256.
                for (int i = 0; i < system.free.Length; i++)
                    system.free[i] = prg[offset++];

                for (int i = 0; i < 32; i++)
                    network.ssid[i] = prg[offset++];

                for (int i = 0; i < 32; i++)
                    network.password[i] = prg[offset++];

                // The address, mask and gateway are big-endian, so the default mask 0xFFFFFF00 is
                // stored as FF FF FF 00. network.flags goes back to little-endian.
                network.ipaddress = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.BIG_ENDIAN);
                network.mask = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.BIG_ENDIAN);
                network.gateway = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.BIG_ENDIAN);
                network.flags = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);

                // MAC.Length controls how many bytes are taken here; the layout counts on the
                // default of 6.
                for (int i = 0; i < network.MAC.Length; i++)
                    network.MAC[i] = prg[offset++];

                network.server_port = Utils.BytesToUInt16(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);

                // The 168 free bytes pad the 88 used bytes to 256, so offset ends at 512.
                for (int i = 0; i < network.free.Length; i++)
                    network.free[i] = prg[offset++];

                // The http section starts at offset 512. It has 202 bytes of fields and 310 free
                // bytes and ends at 1024.
                for (int i = 0; i < 64; i++)
                    http.server_endpoint[i] = prg[offset++];

                http.server_port = Utils.BytesToUInt16(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);
                http.server_timeout = Utils.BytesToUInt16(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);
                http.flags = Utils.BytesToUInt32(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);
                http.server_polling_frequency = Utils.BytesToUInt16(prg, ref offset, Utils.TypeEndian.LITTLE_ENDIAN);

                for (int i = 0; i < 32; i++)
                    http.server_polling_path[i] = prg[offset++];

                for (int i = 0; i < 32; i++)
                    http.machine_username[i] = prg[offset++];

                for (int i = 0; i < 32; i++)
                    http.machine_password[i] = prg[offset++];

                for (int i = 0; i < 32; i++)
                    http.machine_sn[i] = prg[offset++];

                for (int i = 0; i < http.free.Length; i++)
                    http.free[i] = prg[offset++];

                // Each entry takes 48 bytes: 40 for Name, one each for Flags, Alignment and
                // Separator, and 5 free. All 16 entries take 768 bytes, and torrito.free brings the
                // section to 1024.
                for (int j = 0; j < torrito.parameters.Length; j++)
                {
                    // Name is a fixed 40-byte field with no length prefix.
                    for (int i = 0; i < 40; i++)
                        torrito.parameters[j].Name[i] = prg[offset++];

                    torrito.parameters[j].Flags = prg[offset++];
                    torrito.parameters[j].Alignment = prg[offset++];
                    // Each stored byte becomes a char from 0 to 255. GetBuffer casts it back to a
                    // byte.
                    torrito.parameters[j].Separator = (char)prg[offset++];

                    for (int i = 0; i < torrito.parameters[j].free.Length; i++)
                        torrito.parameters[j].free[i] = prg[offset++];
                }

                // After these 256 bytes the torrito section ends at offset 2048.
                for (int i = 0; i < torrito.free.Length; i++)
                    torrito.free[i] = prg[offset++];

                // The header rows start at offset 2048, each 40 bytes long.
                for (int i = 0; i < 40; i++)
                    header.row1[i] = prg[offset++];

                for (int i = 0; i < 40; i++)
                    header.row2[i] = prg[offset++];

                for (int i = 0; i < 40; i++)
                    header.row3[i] = prg[offset++];

                for (int i = 0; i < 40; i++)
                    header.row4[i] = prg[offset++];

                for (int i = 0; i < 40; i++)
                    header.row5[i] = prg[offset++];

                // Pads the header section to 256 bytes: five 40-byte rows, plus 56.
                for (int i = 0; i < header.free.Length; i++)
                    header.free[i] = prg[offset++];

                // These are the last 1792 bytes, offsets 2304 to 4095. If prg held 4096 bytes,
                // offset ends at exactly 4096.
                for (int i = 0; i < free.Length; i++)
                    free[i] = prg[offset++];


            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns the current byte array of the settings 
        /// </summary>
        /// <returns>Byte array with size equal to ProgramBufferSize</returns>
        public byte[]? GetBuffer()
        {
            // Returns null instead of throwing. That happens when a section array is shorter than
            // the fixed 32, 40 or 64 counts, or when the lengths of the arrays push offset past
            // 4096.
            try
            {
                // A new zero-filled array is made on each call, so the caller can keep or change
                // it without touching the section objects.
                byte[] prg = new byte[ProgramBufferSize];

                // Each write mirrors a read in SetBuffer step by step. A field added to one method
                // and not the other shifts every later offset.
                uint offset = 0;

                for (int i = 0; i < 32; i++)
                    prg[offset++] = system.device_name[i];

                Utils.UInt32ToBytes(ref prg, ref offset, system.device_magic, Utils.TypeEndian.LITTLE_ENDIAN);
                Utils.UInt16ToBytes(ref prg, ref offset, system.device_id, Utils.TypeEndian.LITTLE_ENDIAN);
                Utils.UInt16ToBytes(ref prg, ref offset, system.device_code, Utils.TypeEndian.LITTLE_ENDIAN);

                Utils.UInt32ToBytes(ref prg, ref offset, system.flags, Utils.TypeEndian.LITTLE_ENDIAN);

                prg[offset++] = system.cpu_frequency;
                prg[offset++] = system.printer_type;
                prg[offset++] = system.printer_flags;
                prg[offset++] = system.dummy;

                Utils.UInt32ToBytes(ref prg, ref offset, system.baudrate, Utils.TypeEndian.LITTLE_ENDIAN);
                // The byte orders match SetBuffer: only printer_ip and the three network addresses
                // are big-endian.
                Utils.UInt32ToBytes(ref prg, ref offset, system.printer_ip, Utils.TypeEndian.BIG_ENDIAN);

                for (int i = 0; i < system.free.Length; i++)
                    prg[offset++] = system.free[i];

                for (int i = 0; i < 32; i++)
                    prg[offset++] = network.ssid[i];

                for (int i = 0; i < 32; i++)
                    prg[offset++] = network.password[i];

                Utils.UInt32ToBytes(ref prg, ref offset, network.ipaddress, Utils.TypeEndian.BIG_ENDIAN);
                Utils.UInt32ToBytes(ref prg, ref offset, network.mask, Utils.TypeEndian.BIG_ENDIAN);
                Utils.UInt32ToBytes(ref prg, ref offset, network.gateway, Utils.TypeEndian.BIG_ENDIAN);
                Utils.UInt32ToBytes(ref prg, ref offset, network.flags, Utils.TypeEndian.LITTLE_ENDIAN);

                for (int i = 0; i < network.MAC.Length; i++)
                    prg[offset++] = network.MAC[i];

                Utils.UInt16ToBytes(ref prg, ref offset, network.server_port, Utils.TypeEndian.LITTLE_ENDIAN);

                for (int i = 0; i < network.free.Length; i++)
                    prg[offset++] = network.free[i];

                for (int i = 0; i < 64; i++)
                    prg[offset++] = http.server_endpoint[i];

                Utils.UInt16ToBytes(ref prg, ref offset, http.server_port, Utils.TypeEndian.LITTLE_ENDIAN);
                Utils.UInt16ToBytes(ref prg, ref offset, http.server_timeout, Utils.TypeEndian.LITTLE_ENDIAN);
                Utils.UInt32ToBytes(ref prg, ref offset, http.flags, Utils.TypeEndian.LITTLE_ENDIAN);
                Utils.UInt16ToBytes(ref prg, ref offset, http.server_polling_frequency, Utils.TypeEndian.LITTLE_ENDIAN);

                for (int i = 0; i < 32; i++)
                    prg[offset++] = http.server_polling_path[i];

                for (int i = 0; i < 32; i++)
                    prg[offset++] = http.machine_username[i];

                for (int i = 0; i < 32; i++)
                    prg[offset++] = http.machine_password[i];

                for (int i = 0; i < 32; i++)
                    prg[offset++] = http.machine_sn[i];

                for (int i = 0; i < http.free.Length; i++)
                    prg[offset++] = http.free[i];

                for (int j = 0; j < torrito.parameters.Length; j++)
                {
                    for (int i = 0; i < 40; i++)
                        prg[offset++] = torrito.parameters[j].Name[i];

                    prg[offset++] = torrito.parameters[j].Flags;
                    prg[offset++] = torrito.parameters[j].Alignment;
                    // The cast keeps only the low 8 bits of Separator.
                    prg[offset++] = (byte)torrito.parameters[j].Separator;

                    for (int i = 0; i < torrito.parameters[j].free.Length; i++)
                        prg[offset++] = torrito.parameters[j].free[i];
                }

                for (int i = 0; i < torrito.free.Length; i++)
                    prg[offset++] = torrito.free[i];

                for (int i = 0; i < 40; i++)
                    prg[offset++] = header.row1[i];

                for (int i = 0; i < 40; i++)
                    prg[offset++] = header.row2[i];

                for (int i = 0; i < 40; i++)
                    prg[offset++] = header.row3[i];

                for (int i = 0; i < 40; i++)
                    prg[offset++] = header.row4[i];

                for (int i = 0; i < 40; i++)
                    prg[offset++] = header.row5[i];

                for (int i = 0; i < header.free.Length; i++)
                    prg[offset++] = header.free[i];


                // After this loop offset equals 4096 when every free array has its default length.
                for (int i = 0; i < free.Length; i++)
                    prg[offset++] = free[i];

                return prg;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Insert the settings loaded from a file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool ReadFromFile(string filename)
        {
            // File errors such as a missing path are caught and returned as false.
            try
            {
                byte[] buffer = File.ReadAllBytes(filename);

                // Only a file of exactly 4096 bytes is accepted. Any other size returns before
                // SetBuffer, so the current settings stay as they are.
                if (buffer.Length != ProgramBufferSize)
                    return false;

                // SetBuffer handles its own errors, so true here means only that the size check
                // passed.
                SetBuffer(buffer);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Save the current setting to a EEPROM buffer file.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool WriteToFile(string filename)
        {
            try
            {
                // Null means GetBuffer hit an exception, so nothing is written.
                byte[]? buffer = GetBuffer();
                if (buffer == null)
                    return false;

                // An existing file is replaced. An IO failure is caught and returned as false.
                File.WriteAllBytes(filename, buffer);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The system section, bytes 0 to 255: 56 bytes of fields plus 200 free bytes.
    /// </summary>
    public class sys_config
    {
        public uint device_magic;
        public ushort device_id;
        public ushort device_code;

        public byte[] device_name = new byte[32];

        /// <summary>
        /// Bit values for the flags field; only bit 0 has a name.
        /// </summary>
        public enum Flags
        {
            SYS_LIGHT_SLEEP_800 = 1
        };

        public uint flags;

        public byte cpu_frequency;
        public byte printer_type;
        public byte printer_flags;
        public byte dummy;

        public uint baudrate;
        public uint printer_ip;

        public enum EnumPrinterType
        {
            GENERIC_ESC_POS=0,
            KFI=1,
            SATO=2
        }

        public enum PrinterFlags
        {
            PRINTER_USE_LAN = 0x0001,
        }


        /// <summary>
        /// This length is part of the layout, because both serializers loop over free.Length.
        /// Resizing it moves every later section.
        /// </summary>
        public byte[] free = new byte[200];

        /// <summary>
        /// These defaults stay in place until SetBuffer or ReadFromFile overwrites them.
        /// </summary>
        public sys_config()
        {
            // The serializers read and write device_name at indexes 0 to 31, so this array must
            // have at least 32 entries.
            device_name = Utils.StringToBytes("Esp32_ETH_232", 32);
            device_magic = 1;
            device_id = 0x1000;
            device_code = 6547;
            flags = 0;
            cpu_frequency = 160;
            printer_type = 0;
            printer_flags = 0;
            baudrate = 9600;
            dummy = 0xFF;
            printer_ip = 0x00000000;
            free = new byte[200];
        }

    }

    /// <summary>
    /// The network section, bytes 256 to 511.
    /// </summary>
    public class network_config
    {
        public enum Flags
        {
            DHCP_DISABLE = 0x00000001
        }

        public byte[] ssid = new byte[32];
        public byte[] password = new byte[32];

        public uint ipaddress;
        public uint mask;
        public uint gateway;
        public uint flags;

        /// <summary>
        /// MAC.Length sets how many bytes the serializers copy; the layout counts 6.
        /// </summary>
        public byte[] MAC = new byte[6];


        public ushort server_port;


        /// <summary>
        /// The 168 free bytes pad the 88 bytes of fields to 256.
        /// </summary>
        public byte[] free = new byte[168];

        /// <summary>
        /// The defaults leave the address and gateway at zero and flags at 0, so DHCP_DISABLE is
        /// clear, and the MAC is all zeros.
        /// </summary>
        public network_config()
        {
            ssid = Utils.StringToBytes("ESP ETH-232 WiFi", 32);
            password = Utils.StringToBytes("!EspPassword", 32);
            ipaddress = 0x00000000;
            mask = 0xFFFFFF00;
            gateway = 0x00000000;
            flags = 0;
            MAC = new byte[6];
            server_port = 7000;
            free = new byte[168];
        }
    }

    /// <summary>
    /// The HTTP section, bytes 512 to 1023.
    /// </summary>
    public class http_config
    {
        public enum Flags
        {
            HTTP_CLIENT_ON = 0x00000001,
            HTTP_CLIENT_SSL = 0x00000002,
            HTTP_REQUIRE_AUTH = 0x00000004
        }

        public byte[] server_endpoint = new byte[64];

        public ushort server_port = 80;
        public ushort server_timeout = 5000;
        public uint flags = 0;

        public ushort server_polling_frequency = 10000;
        public byte[] server_polling_path = new byte[32];

        public byte[] machine_username = new byte[32];
        public byte[] machine_password = new byte[32];
        public byte[] machine_sn = new byte[32];

        /// <summary>
        /// The 310 free bytes pad the 202 bytes of fields to 512.
        /// </summary>
        public byte[] free = new byte[310];

        /// <summary>
        /// machine_sn and free are not set here, so they keep their zero-filled field initializers.
        /// </summary>
        public http_config()
        {
            server_endpoint = Utils.StringToBytes("192.168.10.80", 64);
            server_port = 80;
            server_timeout = 5000;
            flags = 0;
            server_polling_frequency = 10000;
            server_polling_path = Utils.StringToBytes("/", 32);
            machine_username = Utils.StringToBytes("Admin", 32);
            machine_password = Utils.StringToBytes("0000", 32);
        }

    }

    /// <summary>
    /// The section is stored at bytes 1024 to 2047: 16 entries of 48 bytes, then 256 free bytes.
    /// </summary>
    public class torrito_config
    {
        /// <summary>
        /// The current status of the details in the printed ticket
        /// </summary>
        public printer_jparam[] parameters = new printer_jparam[16];

        public byte[] free = new byte[256];

        public torrito_config()
        {
            // Every slot gets an object, because both serializers use each entry without a null
            // check.
            parameters = new printer_jparam[16];
            for (int i = 0; i < parameters.Length; i++)
                parameters[i] = new printer_jparam();
            free = new byte[256];
        }
    }

    /// <summary>
    /// One 48-byte entry in the torrito section.
    /// </summary>
    public class printer_jparam
    {
        /// <summary>
        /// Bit values for the Flags byte. The default Flags of 1 is PRINT_DISABLE alone, so each
        /// new entry starts disabled.
        /// </summary>
        public enum EnumFlags
        {
            PRINT_DISABLE = 0x01,
            PRINT_TITLE_BOLD = 0x02,
            PRINT_VALUE_BOLD = 0x04,
            PRINT_TWO_LINES = 0x08,
            PRINT_SEPARATOR = 0x10
        }

        public enum EnumAlignment
        {
            LEFT=0,
            CENTER=1,
            RIGHT=2
        }

        public byte[] Name = new byte[40];
        public byte Flags;
        public byte Alignment;
        /// <summary>
        /// Separator is stored as one byte, so a char above 255 loses its high bits when written.
        /// </summary>
        public char Separator;

        /// <summary>
        /// The 5 free bytes bring the entry from 43 bytes to 48.
        /// </summary>
        public Byte[] free = new Byte[5];

        public printer_jparam()
        {
            for (int i = 0; i < 40; i++)
                Name[i] = 0;
            Flags = 1;
            Alignment = 0;
            Separator = '*';
            free = new byte[5];
        }
    }

    /// <summary>
    /// The header section, bytes 2048 to 2303: five 40-byte rows plus 56 free bytes, and every row
    /// starts as zeros.
    /// </summary>
    public class report_header
    {
        public byte[] row1 = new byte[40];
        public byte[] row2 = new byte[40];
        public byte[] row3 = new byte[40];
        public byte[] row4 = new byte[40];
        public byte[] row5 = new byte[40];
        public byte[] free = new byte[56];

        public report_header()
        {
            free = new byte[56];
        }
    }

}
