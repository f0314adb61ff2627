// Replacement of the maker's library Telvovio.General: the service catalog, the host's services that
// the mail library asks for (journal, system configuration, sign-in), and the application interface
// types.
using System;
using System.Collections.Concurrent;
using System.Net.Mail;

namespace Telvovio.General
{
    /// <summary>Keeps the services that the host registers.</summary>
    public static class GComponentCatalog
    {
        private static readonly ConcurrentDictionary<Type, object> Services = new ConcurrentDictionary<Type, object>();

        /// <summary>Registers the service of type T; null removes it.</summary>
        public static void Register<T>(T service) where T : class
        {
            if (service == null)
                Services.TryRemove(typeof(T), out _);
            else
                Services[typeof(T)] = service;
        }

        /// <summary>The registered service, or null when none is registered and none is required.</summary>
        public static T Mediate<T>(bool required) where T : class
        {
            if (Services.TryGetValue(typeof(T), out object service))
                return (T)service;
            if (required)
                throw new InvalidOperationException("No service " + typeof(T).Name + " is registered");
            return null;
        }
    }

    public interface IGExternalLogicJournalID
    {
    }

    public interface IGExternalLogicJournalWriter
    {
        IGExternalLogicJournalID CreateMailJournalID(IGSessionInfo sessionInfo);
        void Error(IGExternalLogicJournalID id, int result, string text);
        void OK(IGExternalLogicJournalID id, int result, string text);
    }

    public interface IGSystemConfiguration
    {
        /// <summary>The value of the system parameter, or defaultValue when it is not set.</summary>
        string GetSystemParameter(string name, string defaultValue);
    }
}

namespace Telvovio.General.ApplicationInterface
{
    /// <summary>Values line up with GSecServiceCommon.HashAlgEnum and GNetCommon.HashAlg.</summary>
    public enum GHashAlgEnum
    {
        undefined = 0,
        Sha1 = 1,
        Sha256 = 2,
        Sha384 = 3,
        Sha512 = 4
    }

    /// <summary>Values line up with GCertStore.StorageAccessType.</summary>
    public enum GCertStoreStorageAccessType
    {
        msCurrentUser_My = 0,
        Temporaries = 1
    }

    /// <summary>Values line up with GCertStore.StoreIdEnum.</summary>
    public enum GCertStoreIdEnum
    {
        Unknown = 0,
        MyStore = 1
    }

    public interface IGMailInfo
    {
        Telvovio.General.GCommon.SendMailMethod Method { get; }
        string Server { get; }
        int Port { get; }
        string Profile { get; }
        string Client { get; }
        MailAddress From { get; }
        MailAddressCollection To { get; }
        MailAddressCollection Cc { get; }
        MailAddressCollection Bcc { get; }
        string User { get; }
        string Password { get; }
        bool UseDialog { get; }
        int MaxSize { get; }
    }
}
