/*
 * Packs numbers, strings and IPv4 addresses into byte buffers and reads them back, in little- or
 * big-endian order, for building and parsing binary messages. The writers either fill a fresh
 * array or copy into a caller's buffer at an offset. The `ref uint index` overloads move a shared
 * cursor forward, so calls can be chained to lay out or walk a record field by field. Most helpers
 * catch every exception and return a default (0, -1, "" or a partly filled array) instead of
 * throwing. The two exception types carry an HTTP status with its response body, or a plain
 * message with an optional inner exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Arduino_COM_Commands
{
    /// <summary>
    /// Exception carrying the HTTP status code and raw response body alongside a message.
    /// </summary>
    public sealed class TorritoApiException : Exception
    {
        /// <summary>
        /// The final message appends the numeric and named status; for example, message "Request
        /// failed." with 404 gives "Request failed. HTTP 404 (NotFound).".
        /// </summary>
        public TorritoApiException(System.Net.HttpStatusCode statusCode, string message, string responseBody)
            : base($"{message} HTTP {(int)statusCode} ({statusCode}).")
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        public System.Net.HttpStatusCode StatusCode { get; }
        /// <summary>
        /// Body text exactly as passed in; the constructor does not change it.
        /// </summary>
        public string ResponseBody { get; }
    }

    /// <summary>
    /// Exception holding only a message, with an overload that wraps an inner exception as its
    /// cause.
    /// </summary>
    public sealed class TorritoProtocolException : Exception
    {
        public TorritoProtocolException(string message) : base(message)
        {
        }

        public TorritoProtocolException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Byte-order conversions, string padding and bit helpers; all members are static and no state
    /// is kept between calls.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Writes the two bytes of a signed 16-bit value into buf starting at index. An index too
        /// close to the end makes CopyTo throw; the empty catch absorbs that, and the caller gets
        /// no signal.
        /// </summary>
        public static void Int16ToBytes(ref byte[] buf, uint index, short value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                byte[] data = new byte[2];
                if (type == TypeEndian.LITTLE_ENDIAN)
                {
                    // Little-endian puts the low byte first; for example, 0x1234 becomes 34 12,
                    // and big-endian gives 12 34.
                    data[1] = (byte)(value >> 8);
                    data[0] = (byte)(value);
                }
                else
                {
                    data[0] = (byte)(value >> 8);
                    data[1] = (byte)(value);
                }
                data.CopyTo(buf, index);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Same layout as the Int16 writer, for an unsigned value; the offset is fixed and not
        /// advanced.
        /// </summary>
        public static void UInt16ToBytes(ref byte[] buf, uint index, ushort value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                byte[] data = new byte[2];
                if (type == TypeEndian.LITTLE_ENDIAN)
                {
                    data[1] = (byte)(value >> 8);
                    data[0] = (byte)(value);
                }
                else
                {
                    data[0] = (byte)(value >> 8);
                    data[1] = (byte)(value);
                }
                data.CopyTo(buf, index);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Cursor form: after a successful write, index moves past the two bytes. For example, a
        /// UInt16 then a UInt32 written from index 0 leave index at 6.
        /// </summary>
        public static void UInt16ToBytes(ref byte[] buf, ref uint index, ushort value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                byte[] data = new byte[2];
                if (type == TypeEndian.LITTLE_ENDIAN)
                {
                    data[1] = (byte)(value >> 8);
                    data[0] = (byte)(value);
                }
                else
                {
                    data[0] = (byte)(value >> 8);
                    data[1] = (byte)(value);
                }
                data.CopyTo(buf, index);
                // The cursor moves only after CopyTo succeeds, so a failed write leaves index
                // where it was.
                index += 2;
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Returns a new two-byte array. Nothing in the try can throw, so the result always holds
        /// both bytes.
        /// </summary>
        public static byte[] UInt16ToBytes(ushort value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            byte[] data = new byte[2];
            try
            {

                if (type == TypeEndian.LITTLE_ENDIAN)
                {
                    data[1] = (byte)(value >> 8);
                    data[0] = (byte)(value);
                }
                else
                {
                    data[0] = (byte)(value >> 8);
                    data[1] = (byte)(value);
                }

            }
            catch (Exception ex)
            {
            }
            return data;
        }
        /// <summary>
        /// Writes four bytes of a signed 32-bit value. For example, 0x12345678 gives 78 56 34 12
        /// little-endian and 12 34 56 78 big-endian. Failures are swallowed as in the 16-bit
        /// writers.
        /// </summary>
        public static void Int32ToBytes(ref byte[] buf, uint index, int value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                byte[] data = new byte[4];
                if (type == TypeEndian.LITTLE_ENDIAN)
                {
                    data[3] = (byte)(value >> 24);
                    data[2] = (byte)(value >> 16);
                    data[1] = (byte)(value >> 8);
                    data[0] = (byte)(value);
                }
                else
                {
                    data[0] = (byte)(value >> 24);
                    data[1] = (byte)(value >> 16);
                    data[2] = (byte)(value >> 8);
                    data[3] = (byte)(value);
                }
                data.CopyTo(buf, index);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Unsigned counterpart of the Int32 writer at a fixed offset.
        /// </summary>
        public static void UInt32ToBytes(ref byte[] buf, uint index, uint value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                byte[] data = new byte[4];
                if (type == TypeEndian.LITTLE_ENDIAN)
                {
                    data[3] = (byte)(value >> 24);
                    data[2] = (byte)(value >> 16);
                    data[1] = (byte)(value >> 8);
                    data[0] = (byte)(value);
                }
                else
                {
                    data[0] = (byte)(value >> 24);
                    data[1] = (byte)(value >> 16);
                    data[2] = (byte)(value >> 8);
                    data[3] = (byte)(value);
                }
                data.CopyTo(buf, index);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Cursor form of the 32-bit writer; index grows by 4 only after the copy succeeds.
        /// </summary>
        public static void UInt32ToBytes(ref byte[] buf, ref uint index, uint value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                byte[] data = new byte[4];
                if (type == TypeEndian.LITTLE_ENDIAN)
                {
                    data[3] = (byte)(value >> 24);
                    data[2] = (byte)(value >> 16);
                    data[1] = (byte)(value >> 8);
                    data[0] = (byte)(value);
                }
                else
                {
                    data[0] = (byte)(value >> 24);
                    data[1] = (byte)(value >> 16);
                    data[2] = (byte)(value >> 8);
                    data[3] = (byte)(value);
                }
                data.CopyTo(buf, index);
                index += 4;
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Returns a new four-byte array in the requested order. GetIpString uses it with
        /// big-endian to get the octets in display order.
        /// </summary>
        public static byte[] UInt32ToBytes(uint value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            byte[] data = new byte[4];
            try
            {
                if (type == TypeEndian.LITTLE_ENDIAN)
                {
                    data[3] = (byte)(value >> 24);
                    data[2] = (byte)(value >> 16);
                    data[1] = (byte)(value >> 8);
                    data[0] = (byte)(value);
                }
                else
                {
                    data[0] = (byte)(value >> 24);
                    data[1] = (byte)(value >> 16);
                    data[2] = (byte)(value >> 8);
                    data[3] = (byte)(value);
                }
            }
            catch (Exception ex)
            {
            }
            return data;
        }
        /// <summary>
        /// Gives the same bytes as UInt32ToBytes, built another way: the four bytes are masked out
        /// first (a is the most significant), then placed by order.
        /// </summary>
        public static byte[] UInt32ToBytesV2(uint value, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            byte[] data = new byte[4];
            byte a = (byte)((value & 0xFF000000) >> 24);
            byte b = (byte)((value & 0x00FF0000) >> 16);
            byte c = (byte)((value & 0x0000FF00) >> 8);
            byte d = (byte)(value & 0x000000FF);

            try
            {
                // Big-endian stores the most significant byte a at index 0; the else branch covers
                // little-endian and reverses that.
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    data[3] = d;
                    data[2] = c;
                    data[1] = b;
                    data[0] = a;
                }
                else
                {
                    data[0] = d;
                    data[1] = c;
                    data[2] = b;
                    data[3] = a;
                }
            }
            catch (Exception ex)
            {
            }

            return data;
        }
        /// <summary>
        /// Uses BitConverter, so the four bytes follow the host machine's byte order, not
        /// TypeEndian. Only BytesToFloat reads the same layout back.
        /// </summary>
        public static void FloatToBytes(ref byte[] buf, ref uint index, float value)
        {
            try
            {
                BitConverter.GetBytes(value).CopyTo(buf, index);
                index += 4;
            }
            catch (Exception ex)
            {
            }
        }
        public static float BytesToFloat(byte[] buf, ref uint index)
        {
            try
            {
                // Reads four bytes in host order from the cursor; index advances only when the
                // read succeeds.
                float value = BitConverter.ToSingle(buf, (int)index);
                index += 4;
                return value;
            }
            catch (Exception ex)
            {
                // On failure (short buffer, null) it returns -1 and leaves index unchanged.
                return -1;
            }
        }
        /// <summary>
        /// Not wrapped in try: a string that doesn't fit after index throws to the caller.
        /// Characters outside ASCII are encoded as '?'.
        /// </summary>
        public static void StringToBytes(ref byte[] buf, int index, string str)
        {
            System.Text.Encoding.ASCII.GetBytes(str).CopyTo(buf, index);
        }
        public static byte[] StringToBytes(string str)
        {
            return System.Text.Encoding.ASCII.GetBytes(str);
        }
        /// <summary>
        /// Pads or cuts the text with AdjustStringLength before ASCII encoding, so the result is
        /// maxLen bytes long when nullChar is set and the text is not longer than maxLen.
        /// </summary>
        public static byte[] StringToBytes(string str, int maxLen, bool nullChar = true)
        {
            return System.Text.Encoding.ASCII.GetBytes(AdjustStringLength(str, maxLen, nullChar));
        }
        /// <summary>
        /// Converts hexadecimal string to ushort
        /// </summary>
        /// <param name="hexValue">Hexadecimal value as string (with or without '0x' prefix)</param>
        /// <returns>Converted ushort value</returns>
        public static ushort StringToHex16(string hexValue)
        {
            // Null, empty or blank input yields 0 with no parse attempt.
            if (string.IsNullOrWhiteSpace(hexValue))
                return 0;

            // Remove '0x' if exists and trim whitespace
            hexValue = hexValue.Trim();
            if (hexValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hexValue = hexValue.Substring(2);

            // Convert the string to ushort
            if (ushort.TryParse(hexValue, System.Globalization.NumberStyles.HexNumber,
                              System.Globalization.CultureInfo.InvariantCulture, out ushort result))
                return result;

            // Non-hex text and values over 0xFFFF also yield 0. For example, "0x1A2B" gives 6699,
            // but "12345" overflows and gives 0.
            return 0;
        }
        /// <summary>
        /// 32-bit version of StringToHex16. "0xFFFFFFFF" parses to 4294967295; blank, malformed or
        /// longer input returns 0.
        /// </summary>
        public static uint StringToHex32(string hexValue)
        {
            if (string.IsNullOrWhiteSpace(hexValue))
                return 0;

            // Remove '0x' if exists and trim whitespace
            hexValue = hexValue.Trim();
            if (hexValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hexValue = hexValue.Substring(2);

            // Convert the string to uint
            if (uint.TryParse(hexValue, System.Globalization.NumberStyles.HexNumber,
                              System.Globalization.CultureInfo.InvariantCulture, out uint result))
                return result;

            return 0;
        }

        /// <summary>
        /// Combines two bytes and truncates to short, so the sign comes from the high byte. For
        /// example, FF FF gives -1 and 34 12 little-endian gives 0x1234.
        /// </summary>
        public static short BytesToInt16(byte[] buf, int index = 0, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    // Big-endian: the byte at index is the high byte.
                    return (short)((buf[index + 1]) | (buf[index] << 8));
                }
                else
                {
                    return (short)((buf[index]) | (buf[index + 1] << 8));
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// Unsigned 16-bit read at a fixed offset. A read past the end or a null buffer returns 0,
        /// which looks the same as a stored zero.
        /// </summary>
        public static ushort BytesToUInt16(byte[] buf, int index = 0, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    return (ushort)((buf[index + 1]) | (buf[index] << 8));
                }
                else
                {
                    return (ushort)((buf[index]) | (buf[index + 1] << 8));
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// Same as the int-offset overload; a uint index lets callers pass a cursor value without a
        /// cast.
        /// </summary>
        public static ushort BytesToUInt16(byte[] buf, uint index = 0, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    return (ushort)((buf[index + 1]) | (buf[index] << 8));
                }
                else
                {
                    return (ushort)((buf[index]) | (buf[index + 1] << 8));
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// Cursor form: returns the value and moves index forward by 2. On failure it returns 0 and
        /// index stays put.
        /// </summary>
        public static ushort BytesToUInt16(byte[] buf, ref uint index, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                ushort data;
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    data = (ushort)((buf[index + 1]) | (buf[index] << 8));
                }
                else
                {
                    data = (ushort)((buf[index]) | (buf[index + 1] << 8));
                }
                index += 2;
                return data;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// Assembles four bytes with shifts and ORs. For example, big-endian 12 34 56 78 gives
        /// 0x12345678; a top byte of 0x80 or more gives a negative result.
        /// </summary>
        public static int BytesToInt32(byte[] buf, int index = 0, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    return (int)(buf[index + 3] | buf[index + 2] << 8 | buf[index + 1] << 16 | buf[index] << 24);
                }
                else
                {
                    return (int)(buf[index] | buf[index + 1] << 8 | buf[index + 2] << 16 | buf[index + 3] << 24);
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// The shifts are done in int and then cast, so a top bit of 1 keeps its bit pattern; for
        /// example, FF FF FF FF gives 4294967295.
        /// </summary>
        public static uint BytesToUInt32(byte[] buf, int index = 0, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    return (uint)(buf[index + 3] | buf[index + 2] << 8 | buf[index + 1] << 16 | buf[index] << 24);
                }
                else
                {
                    return (uint)(buf[index] | buf[index + 1] << 8 | buf[index + 2] << 16 | buf[index + 3] << 24);
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// uint-offset overload with the same decoding.
        /// </summary>
        public static uint BytesToUInt32(byte[] buf, uint index = 0, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    return (uint)(buf[index + 3] | buf[index + 2] << 8 | buf[index + 1] << 16 | buf[index] << 24);
                }
                else
                {
                    return (uint)(buf[index] | buf[index + 1] << 8 | buf[index + 2] << 16 | buf[index + 3] << 24);
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// Cursor reader: index advances by 4 only when all four bytes were read.
        /// </summary>
        public static uint BytesToUInt32(byte[] buf, ref uint index, TypeEndian type = TypeEndian.LITTLE_ENDIAN)
        {
            try
            {
                uint data;
                if (type == TypeEndian.BIG_ENDIAN)
                {
                    data = (uint)(buf[index + 3] | buf[index + 2] << 8 | buf[index + 1] << 16 | buf[index] << 24);
                }
                else
                {
                    data = (uint)(buf[index] | buf[index + 1] << 8 | buf[index + 2] << 16 | buf[index + 3] << 24);
                }
                index += 4;
                return data;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// Decodes the bytes as ASCII; bytes above 127 become '?'. A null buffer is caught and
        /// returns "".
        /// </summary>
        public static string BytesToString(byte[] buf, bool removeNullChars = true, bool clearToNullChar = false)
        {
            try
            {
                int len = buf.Length;
                ASCIIEncoding enc = new ASCIIEncoding();
                if (removeNullChars)
                {
                    // Cut at the first zero byte: for A B 0 C the result is "AB". If there is no
                    // zero, pos stays at len and the whole buffer is used.
                    if (clearToNullChar)
                    {
                        int pos = len;
                        for (int i = 0; i < len; i++)
                        {
                            if (buf[i] == 0)
                            {
                                pos = i;
                                break;
                            }
                        }
                        return enc.GetString(buf, 0, pos).Replace('\0', ' ').Trim();
                    }
                    else
                    {
                        // Keeps the whole buffer: every zero byte becomes a space, then the ends
                        // are trimmed, so A B 0 C gives "AB C".
                        return enc.GetString(buf, 0, len).Replace('\0', ' ').Trim();
                    }

                }
                // With removeNullChars off, the zero bytes stay in the returned string.
                return enc.GetString(buf, 0, len);
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        /// <summary>
        /// Fits a string to a fixed-width field. A null val or a maxLen under 1 with a longer
        /// string throws, since nothing here catches.
        /// </summary>
        public static string AdjustStringLength(string val, int maxLen, bool addNullChar = true, bool fillWithSpaces = false)
        {
            if (val.Length > maxLen)
            {
                // Cuts to maxLen - 1, keeping one slot for the terminator. For example, "ABCDEF"
                // with maxLen 4 becomes "ABC".
                val = val.Substring(0, maxLen - 1);
            }
            if (addNullChar)
            {
                if (fillWithSpaces)
                {
                    // Space mode pads to maxLen - 1 and then adds one '\0'. For example, "AB" with
                    // maxLen 5 becomes "AB  \0".
                    for (int i = val.Length; i < maxLen - 1; i++)
                    {
                        val += " ";
                    }
                    val += '\0';
                }
                else
                {
                    // Zero mode pads with '\0' up to maxLen. For example, "AB" with maxLen 4
                    // becomes "AB\0\0", and "ABC" (after the cut above) becomes "ABC\0".
                    for (int i = val.Length; i < maxLen; i++)
                    {
                        val += '\0';
                    }
                }
            }
            return val;
        }
        /// <summary>
        /// Copies count bytes from prg starting at index and moves index past them. No check is
        /// made, so an overrun throws IndexOutOfRangeException.
        /// </summary>
        public static byte[] GetPrgPortion(byte[] prg, ref uint index, int count)
        {
            byte[] buffer = new byte[count];
            for (uint i = 0; i < count; i++)
            {
                buffer[i] = prg[index++];
            }
            return buffer;
        }
        /// <summary>
        /// Tests one bit by building the mask as a power of two through double. For example, bitNum
        /// 3 gives mask 8, and value 10 (binary 1010) returns true.
        /// </summary>
        public static bool BitState(ulong value, int bitNum)
        {
            return (value & (ulong)Math.Pow(2, bitNum)) != 0;
        }
        /// <summary>
        /// Sets or clears one bit in value in place. For example, value 10 with bitNum 1 cleared
        /// becomes 8, and setting bit 0 gives 11.
        /// </summary>
        public static void BitOnOff(ref ulong value, int bitNum, bool enable)
        {
            ulong bit = (ulong)Math.Pow(2, bitNum);
            if (!enable)
            {
                // XOR would toggle the bit, so it runs only when the bit is already set, which
                // makes it a clear.
                if ((value & bit) != 0)
                {
                    value ^= bit;
                }
            }
            else
            {
                value |= bit;
            }
        }
        public static string GetIpString(uint address)
        {
            var raw = UInt32ToBytes(address, TypeEndian.BIG_ENDIAN);
            return $"{raw[0]}.{raw[1]}.{raw[2]}.{raw[3]}";
        }
        public static uint GetIpUint(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return 0;
            }
            var parts = ip.Split('.');
            // Needs exactly four dot-separated parts, and each must parse as a byte (0 to 255).
            if (parts.Length != 4)
            {
                return 0;
            }
            var raw = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                if (!byte.TryParse(parts[i], out raw[i]))
                {
                    return 0;
                }
            }
            // Big-endian read, so the first octet becomes the most significant byte.
            return BytesToUInt32(raw, 0, TypeEndian.BIG_ENDIAN);
        }
        /// <summary>
        /// Byte-order choice used by every helper; LITTLE_ENDIAN (0) is the default parameter value
        /// throughout.
        /// </summary>
        public enum TypeEndian
        {
            LITTLE_ENDIAN = 0,
            BIG_ENDIAN = 1
        }
    }
}
