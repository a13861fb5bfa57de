using System;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;

namespace Arduino_COM_Commands
{
    /// <summary>
    /// Client side of the device's single-byte command protocol over TCP. Every method opens mySock
    /// to IpAddress and Port, runs one exchange and disconnects before returning. Changing
    /// IpAddress or Port therefore takes effect on the next call.
    /// </summary>
    public class ClsArduinoComProtocol
    {
        public const byte STX = 0x02;
        public const byte ETX = 0x03;

        /// <summary>
        /// ReadConfig sends ACK to ask for each chunk after the first.
        /// </summary>
        public const byte ACK = 0x6;
        public const byte NAK = 0x15;

        /// <summary>
        /// Every request starts with one of these codes, sent as a single byte.
        /// </summary>
        public const byte CMD_DEVICE_ACCESS = 0xA0;
        public const byte CMD_READ_PROG = 0xA1;
        public const byte CMD_WRITE_CONFIG = 0xA2;
        public const byte CMD_READ_STATUS = 0xA3;
        public const byte CMD_WRITE_STATUS = 0xA4;
        public const byte CMD_READ_NETWORK = 0xA5;
        public const byte CMD_WRITE_NETWORK = 0xA6;
        public const byte CMD_READ_EEPROM = 0xAA;
        public const byte CMD_READ_BUFFER = 0xAB;
        

        // Socket manager to the target device
        public ClsSocketTcp mySock = new ClsSocketTcp();

        // Device IP address
        public string IpAddress = "192.168.10.136";

        // Device Port
        public ushort Port = 7000;

        public ClsArduinoComProtocol()
        {
        }

        /// <summary>
        /// Read the EEPROM content from the device
        /// </summary>
        /// <returns>The data received from the device, or null</returns>
        public async Task<byte[]> ReadEEPROM()
        {
            // Largest reply accepted from a single read.
            const int READ_BUFFER_SIZE = 1024;
            byte[] resp = null;

            // A command packet to read the EEPROM of the device
            byte[] packet = new byte[1] { CMD_READ_EEPROM };

            // If the connection fails, resp stays null and is returned as such.
            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                if (await mySock.SendDataAsync(packet))
                {
                    resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                }
            }

            // Runs on every path, including after a failed ConnectAsync.
            mySock.Disconnect();
            return resp;

        }

        /// <summary>
        /// Sends CMD_READ_BUFFER 16 times over one connection and returns only the last reply.
        /// Earlier replies are discarded. If the last send fails, the reply of an earlier round is
        /// returned; if the last read fails, the result is null.
        /// </summary>
        public async Task<byte[]> ReadBuffer()
        {
            const int READ_BUFFER_SIZE = 1024;
            byte[] resp = null;

            // A command packet to read the buffer of the device
            byte[] packet = new byte[1] { CMD_READ_BUFFER };

            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                for (int packNum = 0; packNum < 16; packNum++)
                {
                    if (await mySock.SendDataAsync(packet))
                    {
                        resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                    }
                }
            }

            mySock.Disconnect();
            return resp;

        }

        /// <summary>
        /// Read the network settings from the device
        /// </summary>
        /// <returns>The data received from the device, or null</returns>
        public async Task<byte[]> ReadNetwork()
        {
            // Returns null when the connection, send or read fails. Otherwise it returns the raw
            // reply with no length or content check.
            const int READ_BUFFER_SIZE = 1024;
            byte[] resp = null;

            // A command packet to read the network settings of the device
            byte[] packet = new byte[1] { CMD_READ_NETWORK };

            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                if (await mySock.SendDataAsync(packet))
                {
                    resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                }
            }

            mySock.Disconnect();
            return resp;

        }

        /// <summary>
        /// Write the network settings to the device
        /// </summary>
        public async Task WriteNetwork(byte[] buffer)
        {
            // The exchange has two steps. First the command byte goes out and one reply is
            // awaited; only if that reply is non-null is the payload sent and a second reply read.
            const int READ_BUFFER_SIZE = 1024;
            byte[]? resp = null;

            // A command packet to write the network settings to the device
            byte[] packet = new byte[1] { CMD_WRITE_NETWORK };

            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                if (await mySock.SendDataAsync(packet))
                {
                    // The content of the first reply is not inspected. Any non-null reply lets the
                    // payload go out, ACK or not.
                    resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                    if (resp != null)
                        if (await mySock.SendDataAsync(buffer))
                            resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                }
            }

            mySock.Disconnect();
        }

        /// <summary>
        /// Read the program settings from the device
        /// </summary>
        /// <returns>The settings buffer received from the device</returns>
        public async Task<byte[]> ReadConfig()
        {
            const int READ_BUFFER_SIZE = 1024;
            // The loop repeats until this many bytes are collected or the board stops answering.
            // With full 1024-byte replies that is 8 rounds.
            int TotalBufferSize = 8192;

            byte[] resp = new byte[READ_BUFFER_SIZE];
            // Returned as is. If the connection fails, the caller still gets 8192 zero bytes
            // rather than null.
            byte[] data = new byte[TotalBufferSize];

            // A command packet to read configuration to the device
            byte[] packet = new byte[1] { CMD_READ_PROG };

            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                int bytesRead = 0;

                while (bytesRead < TotalBufferSize)
                {
                    // A failed send ends the read; data keeps what has arrived.
                    if (await mySock.SendDataAsync(packet))
                    {
                        // After the first successful send, the request byte becomes ACK. Each
                        // later round acknowledges the previous chunk and asks for the next.
                        packet[0] = ACK;

                        resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                        // A null reply or a closed connection ends the read too.
                        if (resp == null || resp.Length == 0)
                            break;

                        // Chunks are appended at bytesRead. Bytes past 8192 are dropped.
                        for (int bw = 0; bw < resp.Length && bw + bytesRead < TotalBufferSize; bw++)
                            data[bw + bytesRead] = resp[bw];
                        bytesRead += resp.Length;
                    }
                    else
                        break;
                }
            }

            mySock.Disconnect();
            return data;

        }

        /// <summary>
        /// Write the program settings to the device
        /// </summary>
        public async Task WriteConfig(byte[] buffer)
        {
            // Same two-step exchange as WriteNetwork, using CMD_WRITE_CONFIG. The buffer is sent
            // whole, with no length check here.
            const int READ_BUFFER_SIZE = 1024;
            byte[]? resp = null;

            // A command packet to write configuration to the device
            byte[] packet = new byte[1] { CMD_WRITE_CONFIG };

            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                if (await mySock.SendDataAsync(packet))
                {
                    resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                    if (resp != null)
                        if (await mySock.SendDataAsync(buffer))
                            resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                }
            }

            mySock.Disconnect();
        }

        /// <summary>
        /// Read the status from the device
        /// </summary>
        /// <returns>The data received from the device, or null</returns>
        public async Task<byte[]> ReadStatus()
        {
            // Returns null when the connection, send or read fails.
            const int READ_BUFFER_SIZE = 1024;
            byte[] resp = null;

            // A command packet to read the status of the device
            byte[] packet = new byte[1] { CMD_READ_STATUS };

            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                if (await mySock.SendDataAsync(packet))
                {
                    resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                }
            }

            mySock.Disconnect();
            return resp;

        }

        /// <summary>
        /// Write the status to the device
        /// </summary>
        public async Task WriteStatus(byte[] buffer)
        {
            // Same two-step exchange as WriteNetwork, using CMD_WRITE_STATUS.
            const int READ_BUFFER_SIZE = 1024;
            byte[]? resp = null;

            // A command packet to write the status to the device
            byte[] packet = new byte[1] { CMD_WRITE_STATUS };

            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                if (await mySock.SendDataAsync(packet))
                {
                    resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                    if (resp != null)
                        if (await mySock.SendDataAsync(buffer))
                            resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                }
            }

            mySock.Disconnect();
        }

        /// <summary>
        /// Send the network restart command to the device
        /// </summary>
        /// <returns>The data received from the device, or null</returns>
        public async Task<byte[]> NetworkRestart()
        {
            // Single exchange like ReadStatus; the reply, if any, is returned without inspection.
            const int READ_BUFFER_SIZE = 1024;
            byte[] resp = null;

            // A command packet to restart the network of the device
            byte[] packet = new byte[1] { ClsEspProtocol.CMD_NETWORK_RESTART };

            if (await mySock.ConnectAsync(IpAddress, Port))
            {
                if (await mySock.SendDataAsync(packet))
                {
                    resp = await mySock.GetDataAsync(READ_BUFFER_SIZE);
                }
            }

            mySock.Disconnect();
            return resp;
        }
    }

}
