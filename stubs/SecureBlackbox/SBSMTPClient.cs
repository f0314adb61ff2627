// Replacement of SecureBlackbox (third-party, not served): the members of its SMTP client that the
// mail library calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SBStringList;
using SBX509;

namespace SBStringList
{
    public sealed class TElStringList : IEnumerable
    {
        private readonly List<string> items = new List<string>();

        public int Count => items.Count;

        public void Add(string text) => items.Add(text);

        public string this[int index] => items[index];

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace SBX509
{
    public enum TSBCertificateValidity
    {
        cvOk,
        cvInvalid
    }

    public sealed class TElX509Certificate
    {
    }

    public delegate void TSBCertificateValidateEvent(object Sender, TElX509Certificate X509Certificate, ref TSBCertificateValidity Validity, ref int Reason);
}

namespace SBCertValidator
{
    public sealed class TElX509CertificateValidatorLogger
    {
        public TElStringList Log { get; } = new TElStringList();
    }

    public sealed class TElX509CertificateValidator
    {
        public TElX509CertificateValidatorLogger Logger { get; set; }

        public void Validate(TElX509Certificate certificate, ref TSBCertificateValidity validity, ref int reason) => throw new NotImplementedException("issue 5");
    }
}

namespace SBHTTPSClient
{
    public sealed class TElHTTPSClient
    {
        public string RemoteHost { get; set; }
    }
}

namespace SBSSLCommon
{
    public enum TSBSSLMode
    {
        sbsmSSL,
        sbsmTLSExplicit
    }
}

namespace SBSocketClient
{
    public class EElSocketClientError : Exception
    {
        public EElSocketClientError(int errorCode, string message, Exception inner) : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}

namespace SBSMTPClient
{
    public class EElSMTPError : Exception
    {
        public EElSMTPError(string message) : base(message)
        {
        }
    }

    public delegate void TSBTLSEstablishedEvent(object Sender);

    public sealed class TElSMTPClient : IDisposable
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public bool UseSSL { get; set; }
        public int Versions { get; set; }
        public bool AllowAuthentication { get; set; }
        public SBSSLCommon.TSBSSLMode SSLMode { get; set; }
        public string LastReply { get; private set; }
        public bool IsDisposed { get; private set; }

        public event TSBCertificateValidateEvent OnCertificateValidate;
        public event TSBTLSEstablishedEvent OnTLSEstablished;

        public void Open() => throw new NotImplementedException("issue 5");
        public void StartTLS() => throw new NotImplementedException("issue 5");
        public void Login() => throw new NotImplementedException("issue 5");
        public void set_SASLMechanism(string mechanism, bool enabled) => throw new NotImplementedException("issue 5");
        public void set_SASLMechanismPriorities(string mechanism, int priority) => throw new NotImplementedException("issue 5");
        public void Send(string from, TElStringList recipients, Stream data) => throw new NotImplementedException("issue 5");
        public void Close(bool silent) => throw new NotImplementedException("issue 5");

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}

namespace SBBaseClasses { internal static class NamespaceMarker { } }
namespace SBCmdSSLClient { internal static class NamespaceMarker { } }
namespace SBConstants { internal static class NamespaceMarker { } }
namespace SBSimpleSSL { internal static class NamespaceMarker { } }
namespace SBSSLClient { internal static class NamespaceMarker { } }
namespace SBUtils { internal static class NamespaceMarker { } }
