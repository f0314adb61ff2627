using System;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Rozhraní pro receiver.
    /// </summary>
    public interface IGReceiver : Telvovio.General.IGObject, IDisposable
    {
        void Connect();
        void Disconnect();
        bool Delete(int index);
        /// <summary>
        /// Messages can be addressed either by position or by message id. Both forms exist for
        /// Delete and for the indexer.
        /// </summary>
        bool Delete(string messageid);
        bool Connected { get; }
        string ServerName { get; set; }
        int ServerPort { get; set; }
        string MailProfile { get; set; }
        string User { get; set; }
        string Pass { get; set; }
        int Count { get; }
        /// <summary>
        /// MaxCount and UnreadedOnly are write-only, so callers cannot read back the value they
        /// set.
        /// </summary>
        int MaxCount { set; }
        bool UsePOP3S { get; set; }
        GMimeDecoder this[int index] { get; }
        GMimeDecoder this[string messageid] { get; }
        /// <summary>
        /// Vraci objekt s Headery adresarove struktury z dane zpravy.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        GMailHeaders MailHeaders(int index);
        bool UnreadedOnly { set; }

        /// <summary>
        /// Určuje codepage, kterým se má parsovat příchozí stream.
        /// </summary>
        string EmlSourceCodepage { get; set; }
    }
}
