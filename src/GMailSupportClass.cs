using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Telvovio.Support.Mail
{
    public static class GMailSupportClass
    {
        /// <summary>
        /// The IPv4 end point that the mail sockets connect to: the host given as an address, or the
        /// first IPv4 address that its name resolves to.
        /// </summary>
        public static EndPoint CreateEndPoint(string host, int port)
        {
            if (!IPAddress.TryParse(host, out IPAddress address))
            {
                address = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                    ?? throw new SocketException((int)SocketError.HostNotFound);
            }
            return new IPEndPoint(address, port);
        }

        /// <summary>A MAPI profile name without surrounding white space; no name gives an empty one.</summary>
        public static string PrepareProfile(string profile)
        {
            return profile == null ? string.Empty : profile.Trim();
        }
    }
}
