/*
 * Wraps one TcpClient for the protocol layer: connect, send raw bytes, read one chunk, close. Each
 * method catches its own exceptions and reports failure as false or null, including calls made
 * while no client exists, where the null client throws inside the try.
 */
using System.Net.Sockets;

namespace Arduino_COM_Commands
{

    public class ClsSocketTcp
    {
        /// <summary>
        /// False both before any connect and after Disconnect, because Disconnect drops the client.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (client == null) return false;
                return client.Connected;
            }
        }


        private TcpClient? client = null;

        public async Task<bool> ConnectAsync(string hostname, UInt16 port)
        {
            try
            {
                // Created lazily. Disconnect nulls it, here too after a failed attempt, so each
                // connection gets a fresh TcpClient, since a closed one cannot connect again.
                if (client == null)
                {
                    client = new TcpClient();
                    client.ReceiveBufferSize = 8192;
                    client.SendBufferSize = 8192;
                }

                // Throws on refusal or an unreachable host; the catch below turns that into false
                // and clears the client.
                await client.ConnectAsync(hostname, port);

                return client.Connected;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Safe to call repeatedly; with no client it just returns.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (client == null) return;

                client.Close();
                client = null;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Always writes 16 bytes: the value first, followed by 15 zero bytes.
        /// </summary>
        public async Task<Boolean> SendByteAsync(byte value)
        {
            try
            {
                if (client.Connected)
                {
                    byte[] packet = new byte[16];
                    packet[0] = value;

                    await client.GetStream().WriteAsync(packet, 0, packet.Length);
                    return true;
                }
                else return false;
            }
            catch (Exception) { return false; }
        }


        public async Task<bool> SendDataAsync(byte[] buffer)
        {
            try
            {
                // Writes the whole buffer with no framing; the receiver sees only the raw bytes.
                if (client.Connected)
                {
                    await client.GetStream().WriteAsync(buffer, 0, buffer.Length);
                    return true;
                }
                else return false;
            }
            catch (Exception) { return false; }
        }


        /// <summary>
        /// Returns what a single read delivers, up to count bytes, which can be fewer than the
        /// sender wrote. It returns null when not connected or on error.
        /// </summary>
        public async Task<byte[]?> GetDataAsync(int count = 1024)
        {
            try
            {
                if (client.Connected)
                {
                    NetworkStream stream = client.GetStream();

                    byte[] tmp = new byte[count];
                    int n = await stream.ReadAsync(tmp, 0, count);

                    // Trimmed to the bytes actually read; a closed peer makes n zero and gives an
                    // empty array, which callers treat as failure.
                    byte[] resp = new byte[n];
                    for (int i = 0; i < n; i++)
                        resp[i] = tmp[i];

                    return resp;
                }
                return null;
            }
            catch (Exception) { return null; }
        }

    };
}
