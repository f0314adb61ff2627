// Replacement of the maker's library Telvovio.General: the general types that the mail library uses.
using System;
using System.IO;
using System.Net;

namespace Telvovio.General
{
    public interface IGObject
    {
    }

    /// <summary>A text; null stays null in both conversions.</summary>
    public sealed class GString
    {
        private readonly string text;

        public GString(string text)
        {
            this.text = text ?? string.Empty;
        }

        public static implicit operator GString(string text) => text == null ? null : new GString(text);

        public static explicit operator string(GString value) => value?.text;

        public override string ToString() => text;
    }

    public interface IGSessionInfo
    {
    }

    /// <summary>The session of a program that runs without the host.</summary>
    public sealed class GStandaloneSessionInfo : IGSessionInfo
    {
    }

    public static class GCommon
    {
        public enum SendMailMethod
        {
            SMTP,
            ExMapi
        }
    }

    public static class GGlobalConstants
    {
        public const byte C_CarriageReturn_CR = 13;
        public const byte C_NewLine_LF = 10;
    }

    public static class GStringExtensions
    {
        /// <summary>The last n characters, or the whole text when it is shorter.</summary>
        public static string Right(this string text, int n)
        {
            return text.Length <= n ? text : text.Substring(text.Length - n);
        }
    }

    public static class GIOSupport
    {
        public static void BytesToFile(byte[] data, string fileName)
        {
            File.WriteAllBytes(fileName, data ?? new byte[0]);
        }

        public static byte[] FileToBytes(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }
    }

    public static class GTempFiles
    {
        /// <summary>Creates a new empty temporary file and returns its path.</summary>
        public static string CreateTempFile()
        {
            return Path.GetTempFileName();
        }
    }

    /// <summary>The process-wide security protocol of the framework.</summary>
    public static class GServicePointManager48
    {
        public static SecurityProtocolType SecurityProtocol
        {
            get => ServicePointManager.SecurityProtocol;
            set => ServicePointManager.SecurityProtocol = value;
        }
    }
}

namespace Telvovio.General.IX509Certificates
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telvovio.Security.GWin32
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telvovio.Support.Security
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telvovio.Localization
{
    internal static class NamespaceMarker
    {
    }
}
