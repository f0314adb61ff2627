using System.Runtime.CompilerServices;
using System.Text;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Makes the code-page encodings (iso-8859-2, windows-1250 ...) known when the library is loaded.
    /// </summary>
    internal static class GEncodingRegistration
    {
        [ModuleInitializer]
        internal static void Register()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
