// Stand-ins of the host's services that the mail library asks for through GComponentCatalog: the
// journal of sent mails and the system configuration. The host (the example, a test) registers them.
using System.Collections.Concurrent;

namespace Telvovio.General
{
    /// <summary>Writes the journal of sent mails to the log.</summary>
    public sealed class GJournalStandIn : IGExternalLogicJournalWriter
    {
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

        private sealed class JournalID : IGExternalLogicJournalID
        {
        }

        public IGExternalLogicJournalID CreateMailJournalID(IGSessionInfo sessionInfo) => new JournalID();

        public void Error(IGExternalLogicJournalID id, int result, string text) => Logger.Warn("Mail journal: error {Result} {Text}", result, text);

        public void OK(IGExternalLogicJournalID id, int result, string text) => Logger.Info("Mail journal: ok {Result} {Text}", result, text);
    }

    /// <summary>System parameters kept in memory; an unset parameter gives its default.</summary>
    public sealed class GSystemConfigurationStandIn : IGSystemConfiguration
    {
        private readonly ConcurrentDictionary<string, string> parameters = new ConcurrentDictionary<string, string>();

        public void SetSystemParameter(string name, string value) => parameters[name] = value;

        public string GetSystemParameter(string name, string defaultValue)
        {
            return parameters.TryGetValue(name, out string value) ? value : defaultValue;
        }
    }
}

namespace Telvovio.General
{
    /// <summary>
    /// Stand-in of the sign-in service (OAuth): every profile is a Microsoft profile; a token is
    /// issued for a profile and kept until it is invalidated, after which the next negotiation
    /// issues a new one.
    /// </summary>
    public sealed class GOAuthStandIn : IGOAuthRuntime, IGOAuthTokenProviderFactory, IGOAuthTokenStorage
    {
        private readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        private int issued;

        private sealed class Profile : IGOAuthProfile
        {
            public OAuthServiceProvider ServiceProvider => OAuthServiceProvider.Microsoft;
        }

        private sealed class Provider : IGOAuthTokenProvider
        {
            private readonly GOAuthStandIn service;
            private readonly string profile;

            public Provider(GOAuthStandIn service, string profile)
            {
                this.service = service;
                this.profile = profile;
            }

            public OAuthTokenSecret NegotiateAccessToken() => new OAuthTokenSecret(service.Token(profile));
        }

        /// <summary>The token of the profile, issued now when it has none.</summary>
        public string Token(string profile) =>
            tokens.GetOrAdd(profile ?? "", p => p + "-token-" + System.Threading.Interlocked.Increment(ref issued));

        public IGOAuthProfile LoadProfile(GString profile) => new Profile();

        public IGOAuthTokenStorage TokenStorage => this;

        public IGOAuthTokenProvider CreateByProfile(OAuthService service, GString profile) => new Provider(this, (string)profile);

        public void InvalidateToken(OAuthTokenSecret token)
        {
            foreach (var entry in tokens)
            {
                if (entry.Value == token.Secret)
                    tokens.TryRemove(entry.Key, out _);
            }
        }
    }
}
