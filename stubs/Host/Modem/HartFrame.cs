// Stand-in for the HART data link layer inside a modem, a gateway and a field device: a simulated
// framing of HART messages (preambles, delimiter, address, command, byte count, data, XOR checksum),
// with the packed ASCII and big-endian IEEE floats the commands carry.
using System;
using System.Collections.Generic;
using System.Text;

namespace Host
{
    /// <summary>
    /// A master's request as a field device reads it off the loop
    /// </summary>
    public class HartRequest
    {
        /// <summary>
        /// 0x02 (short frame, polling address) or 0x82 (long frame, unique address)
        /// </summary>
        public byte Delimiter;

        /// <summary>
        /// One byte (short frame) or five bytes (long frame), master bit included
        /// </summary>
        public byte[] Address;
        public byte Command;
        public byte[] Data;

        public bool IsLong => (Delimiter & 0x80) != 0;
    }

    public static class HartFrame
    {
        public const byte ShortRequest = 0x02;
        public const byte LongRequest = 0x82;
        public const byte ShortReply = 0x06;
        public const byte LongReply = 0x86;

        public static byte Checksum(IList<byte> bytes, int start, int count)
        {
            byte sum = 0;
            for (int i = start; i < start + count; i++)
                sum ^= bytes[i];
            return sum;
        }

        /// <summary>
        /// Reads a request that begins at start after any number of 0xFF preambles. Returns null
        /// for anything a field device would not take as a request to it: no request delimiter,
        /// too few bytes, or a wrong checksum.
        /// </summary>
        public static HartRequest Parse(byte[] bytes, int start)
        {
            int i = start;
            while (i < bytes.Length && bytes[i] == 0xFF)
                i++;
            if (i >= bytes.Length)
                return null;

            byte delimiter = bytes[i];
            if (delimiter != ShortRequest && delimiter != LongRequest)
                return null;

            int addressLength = delimiter == LongRequest ? 5 : 1;
            int header = 1 + addressLength + 2;
            if (bytes.Length < i + header)
                return null;
            int count = bytes[i + header - 1];
            if (bytes.Length < i + header + count + 1)
                return null;
            if (Checksum(bytes, i, header + count) != bytes[i + header + count])
                return null;

            var request = new HartRequest
            {
                Delimiter = delimiter,
                Address = new byte[addressLength],
                Command = bytes[i + 1 + addressLength],
                Data = new byte[count]
            };
            Array.Copy(bytes, i + 1, request.Address, 0, addressLength);
            Array.Copy(bytes, i + header, request.Data, 0, count);
            return request;
        }

        /// <summary>
        /// A whole frame from the delimiter through the checksum, no preambles
        /// </summary>
        public static byte[] Build(byte delimiter, byte[] address, byte command, byte[] data)
        {
            var frame = new List<byte> { delimiter };
            frame.AddRange(address);
            frame.Add(command);
            frame.Add((byte)data.Length);
            frame.AddRange(data);
            frame.Add(Checksum(frame, 0, frame.Count));
            return frame.ToArray();
        }

        /// <summary>
        /// HART packed ASCII: four 6-bit characters in three bytes. Lower case is sent as upper
        /// case, characters outside 0x20..0x5F as '?', and the text is padded with spaces.
        /// </summary>
        public static byte[] Pack(string text, int byteCount)
        {
            int chars = byteCount / 3 * 4;
            string s = (text ?? string.Empty).ToUpperInvariant().PadRight(chars).Substring(0, chars);
            var packed = new byte[byteCount];
            for (int k = 0; k < byteCount / 3; k++)
            {
                int word = 0;
                for (int j = 0; j < 4; j++)
                {
                    int c = s[k * 4 + j];
                    if (c < 0x20 || c > 0x5F)
                        c = '?';
                    word = (word << 6) | (c & 0x3F);
                }
                packed[k * 3] = (byte)(word >> 16);
                packed[k * 3 + 1] = (byte)(word >> 8);
                packed[k * 3 + 2] = (byte)word;
            }
            return packed;
        }

        public static string Unpack(byte[] bytes, int offset, int byteCount)
        {
            var text = new StringBuilder();
            for (int k = 0; k < byteCount / 3; k++)
            {
                int word = (bytes[offset + k * 3] << 16) | (bytes[offset + k * 3 + 1] << 8) | bytes[offset + k * 3 + 2];
                for (int j = 3; j >= 0; j--)
                {
                    int c = (word >> (j * 6)) & 0x3F;
                    if ((c & 0x20) == 0)
                        c |= 0x40;
                    text.Append((char)c);
                }
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// ISO Latin-1 text padded with NUL to byteCount bytes (HART 6+ long tag)
        /// </summary>
        public static byte[] Latin1(string text, int byteCount)
        {
            var bytes = new byte[byteCount];
            byte[] source = Encoding.Latin1.GetBytes(text ?? string.Empty);
            Array.Copy(source, bytes, Math.Min(source.Length, byteCount));
            return bytes;
        }

        public static string FromLatin1(byte[] bytes, int offset, int byteCount)
        {
            return Encoding.Latin1.GetString(bytes, offset, byteCount).TrimEnd('\0', ' ');
        }

        public static void PutFloat(List<byte> bytes, float value)
        {
            byte[] b = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(b);
            bytes.AddRange(b);
        }

        public static float GetFloat(byte[] bytes, int offset)
        {
            var b = new byte[4];
            Array.Copy(bytes, offset, b, 0, 4);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(b);
            return BitConverter.ToSingle(b, 0);
        }
    }
}
