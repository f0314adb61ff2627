using System;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Helpers over byte arrays that hold mail text.
    /// </summary>
    public static class GArrays
    {
        public static byte[] RTrim(byte[] data) => throw new NotImplementedException("issue 3");
        public static byte[] RTrim(byte[] data, byte b) => throw new NotImplementedException("issue 3");
        public static byte[] Trim(byte[] data) => throw new NotImplementedException("issue 3");
        public static void TrimArr(ref byte[] data) => throw new NotImplementedException("issue 3");
        public static bool NullOrEmpty(byte[] data) => throw new NotImplementedException("issue 3");
        public static byte[] AsciiB64ToBytes(byte[] data) => throw new NotImplementedException("issue 3");
        public static string BytesToAscii(byte[] data) => throw new NotImplementedException("issue 3");
        public static bool Split(byte[] data, string separator, out byte[] before, out byte[] after) => throw new NotImplementedException("issue 3");
        public static byte[] CopyOf(byte[] data) => throw new NotImplementedException("issue 3");
        public static byte[] DataAfterSeparator(byte[] data, string separator, byte[] defaultData) => throw new NotImplementedException("issue 3");
        public static bool Equal(byte[] data, string text) => throw new NotImplementedException("issue 3");
    }
}
