using System;
using System.Net;

namespace Telvovio.Support.Mail
{
    public static class GMailSupportClass
    {
        public static EndPoint CreateEndPoint(string host, int port) => throw new NotImplementedException("issue 4");

        public static string PrepareProfile(string profile) => throw new NotImplementedException("issue 7");
    }
}
