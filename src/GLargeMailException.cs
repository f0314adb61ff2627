/*
 * Mail exception that carries only a numeric code for GException.
 */
using Telvovio.General;

namespace Telvovio.Support.Mail
{

    public class GLargeMailException : GException
    {
        public GLargeMailException(int code)
            : base(code)
        { }
    }
}
