using System;
using System.Text;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Helpers over byte arrays that hold mail text. Text and bytes are converted one byte to one
    /// character (Latin-1), so no byte is lost on the way.
    /// </summary>
    public static class GArrays
    {
        private static bool IsWhite(byte b) => b == ' ' || b == '\t' || b == '\r' || b == '\n';

        private static byte[] Slice(byte[] data, int start, int end) => data.AsSpan(start, end - start).ToArray();

        /// <summary>Without trailing white space (space, tab, CR, LF).</summary>
        public static byte[] RTrim(byte[] data)
        {
            if (data == null) return null;
            int end = data.Length;
            while (end > 0 && IsWhite(data[end - 1])) end--;
            return Slice(data, 0, end);
        }

        /// <summary>Without the trailing bytes equal to b.</summary>
        public static byte[] RTrim(byte[] data, byte b)
        {
            if (data == null) return null;
            int end = data.Length;
            while (end > 0 && data[end - 1] == b) end--;
            return Slice(data, 0, end);
        }

        /// <summary>Without leading and trailing white space.</summary>
        public static byte[] Trim(byte[] data)
        {
            if (data == null) return null;
            int start = 0;
            while (start < data.Length && IsWhite(data[start])) start++;
            return RTrim(Slice(data, start, data.Length));
        }

        public static void TrimArr(ref byte[] data)
        {
            data = Trim(data);
        }

        public static bool NullOrEmpty(byte[] data) => data == null || data.Length == 0;

        /// <summary>Decodes Base64 text; line breaks and white space in it are skipped.</summary>
        public static byte[] AsciiB64ToBytes(byte[] data) => Convert.FromBase64String(BytesToAscii(data));

        public static string BytesToAscii(byte[] data) => data == null ? string.Empty : Encoding.Latin1.GetString(data);

        /// <summary>
        /// Splits at the first separator. Without one, before is the whole data, after is null and
        /// the result is false.
        /// </summary>
        public static bool Split(byte[] data, string separator, out byte[] before, out byte[] after)
        {
            int pos = data == null ? -1 : data.AsSpan().IndexOf(Encoding.Latin1.GetBytes(separator));
            if (pos < 0)
            {
                before = data;
                after = null;
                return false;
            }
            before = Slice(data, 0, pos);
            after = Slice(data, pos + separator.Length, data.Length);
            return true;
        }

        public static byte[] CopyOf(byte[] data) => (byte[])data?.Clone();

        /// <summary>The data after the first separator, or defaultData without one.</summary>
        public static byte[] DataAfterSeparator(byte[] data, string separator, byte[] defaultData)
        {
            return Split(data, separator, out _, out byte[] after) ? after : defaultData;
        }

        public static bool Equal(byte[] data, string text) => data != null && data.AsSpan().SequenceEqual(Encoding.Latin1.GetBytes(text));
    }
}
