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
