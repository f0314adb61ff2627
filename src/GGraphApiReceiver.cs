using System;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Reads the user's mailbox through the Graph API of the cloud connector.
    /// </summary>
    public class GGraphApiReceiver : GPOP3Receiver
    {
        public GGraphApiReceiver(GString ixpOap) : base(true, (string)ixpOap) => throw new NotImplementedException("issue 6");
    }
}
