using System;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Single e-mail header
    /// </summary>
    public class GSingleHeader
    {
        /// <summary>
        /// A plain name and value pair; neither is encoded or checked here.
        /// </summary>
        private string msName = string.Empty;
        private string msValue = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        public GSingleHeader() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="NameParam">Header name</param>
        /// <param name="Value">Value</param>
        public GSingleHeader(string NameParam, string Value)
        {
            Name = NameParam;
            msValue = Value;
        }

        /// <summary>
        /// Clears header
        /// </summary>
        public void Clear()
        {
            msName = string.Empty;
            msValue = string.Empty;
        }

        /// <summary>
        /// Gets or sets header name
        /// </summary>
        public string Name
        {
            set { msName = value; }
            get { return msName; }
        }

        /// <summary>
        /// Gets or sets header value
        /// </summary>
        public string Value
        {
            set { msValue = value; }
            get { return msValue; }
        }

        /// <summary>
        /// Gets text format for header
        /// </summary>
        /// <returns>Header description</returns>
        public override string ToString()
        {
            // For diagnostics only; this is not the wire form of the header.
            return string.Format("GSingleHeader: {0} - {1}", Name, Value);
        }

    }
}
