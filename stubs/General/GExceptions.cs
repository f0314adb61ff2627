// Replacement of the maker's library Telvovio.General: exceptions whose message is built from the
// resource table (GResources) and their arguments.
using System;
using System.Collections.Generic;
using System.IO;

namespace Telvovio.General
{
    public class GException : Exception
    {
        public GException(int code) : this(code, code, null)
        {
        }

        public GException(int code, int resId) : this(code, resId, null)
        {
        }

        public GException(int code, int resId, object[] args)
            : base(args == null ? GResources.GetResourceText(resId) : string.Format(GResources.GetResourceText(resId), args))
        {
            Code = code;
        }

        protected GException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }

    public class GArgumentException : GException
    {
        public GArgumentException(int code, string message) : base(code, message)
        {
        }
    }

    public class GArgumentNullException : GException
    {
        public GArgumentNullException(int code, int resId) : base(code, resId)
        {
        }
    }

    public class GDataInvalidException : GException
    {
        public GDataInvalidException(int code, string message) : base(code, message)
        {
        }
    }

    /// <summary>
    /// Texts by number, read from the table GResources.txt (lines "id=text") embedded in this
    /// assembly. An id without a text gives the id itself.
    /// </summary>
    public static class GResources
    {
        private static readonly Lazy<Dictionary<int, string>> Texts = new Lazy<Dictionary<int, string>>(Load);

        public static string GetResourceText(int id)
        {
            return Texts.Value.TryGetValue(id, out string text) ? text : id.ToString();
        }

        private static Dictionary<int, string> Load()
        {
            var texts = new Dictionary<int, string>();
            using (var stream = typeof(GResources).Assembly.GetManifestResourceStream("GResources.txt"))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && int.TryParse(line.Substring(0, eq), out int id))
                    {
                        texts[id] = line.Substring(eq + 1);
                    }
                }
            }
            return texts;
        }
    }
}
