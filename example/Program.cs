// Example: the caller's part. Builds a mail from the command line and sends it through the named
// sender type or saves it to a file; receives through the named receiver type and prints the mails.
// Arguments are name=value pairs, see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using Telvovio.General;
using Telvovio.Support.Mail;

// Each argument is split at its first '=' only, so a value may itself hold '='. An argument
// without '=' maps to an empty value, and a name given twice makes ToDictionary throw.
var arguments = args.Select(arg => arg.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
// The default applies only when the name is missing; "subject=" yields "" rather than the default.
string Arg(string name, string def = "") => arguments.TryGetValue(name, out string v) ? v : def;

// The host's services that the library asks for.
var systemConfiguration = new GSystemConfigurationStandIn();
// Every argument starting with "sys." becomes a system parameter without the prefix; for example
// "sys.Mode=1" sets Mode to "1".
foreach (var p in arguments.Where(p => p.Key.StartsWith("sys.")))
    systemConfiguration.SetSystemParameter(p.Key.Substring(4), p.Value);
GComponentCatalog.Register<IGSystemConfiguration>(systemConfiguration);
GComponentCatalog.Register<IGExternalLogicJournalWriter>(new GJournalStandIn());
var signIn = new GOAuthStandIn();
// The same object is registered under both sign-in interfaces.
GComponentCatalog.Register<IGOAuthRuntime>(signIn);
GComponentCatalog.Register<IGOAuthTokenProviderFactory>(signIn);
var session = new GStandaloneSessionInfo();

if (arguments.ContainsKey("to"))
{
    var addresses = new GAddressList();
    addresses.AddFromAddress(Arg("fromname"), Arg("from"));
    addresses.AddToAddress(Arg("toname"), Arg("to"));
    string attach = Arg("attach");
    // An empty attach argument passes null, so the mail gets no attachment.
    var mime = GMimeBuildSupport.BuildMail(addresses, Arg("subject"), Arg("text"), Arg("html"), attach.Length > 0 ? new[] { attach } : null);
    // The sender name defaults to SMTP. A port that is not a number makes int.Parse throw, and ssl
    // or tls is switched on only by the value "1".
    var config = new GMailSenderConfig(GMailSenderConfig.GetSndTypeForDnp(Arg("sender", "SMTP")), Arg("oap"))
    {
        Server = Arg("server"),
        Port = int.Parse(Arg("port", "25")),
        User = Arg("user"),
        Password = Arg("pass"),
        MapiProfile = Arg("profile"),
        UseSMTPSSL = Arg("ssl") == "1",
        UseSMTPTLS = Arg("tls") == "1",
    };
    // With save, the mail is written to the file given by save instead of being sent.
    if (arguments.ContainsKey("save"))
    {
        var saveParams = new GDnpParamsClass();
        saveParams.AddParam(GPrm.C_SAV_SAVETOFOLE, "1");
        saveParams.AddParam(GPrm.C_SAV_DESTFILENAME, Arg("save"));
        saveParams.AddParam(GPrm.C_SAV_CANOVERWITE, "1");
        GMailSender.SendMail(mime, config, null, new GMimeToFileConfig(saveParams), session);
        Console.WriteLine("Saved to " + Arg("save"));
    }
    else
    {
        GMailSender.SendMail(mime, config, null, session);
        Console.WriteLine("Sent through " + config.SenderType);
    }
}

if (arguments.ContainsKey("receiver"))
{
    // The receiver type name is matched case-insensitively against the enum; an unknown name
    // throws.
    var type = Enum.Parse<GReceiveSupport.ReceverTypeEnum>(Arg("receiver"), true);
    using IGReceiver receiver = GReceiveSupport.CreateReceiver(type, Arg("rserver"), int.Parse(Arg("rport", "0")), Arg("ruser"), Arg("rpass"),
        Arg("rprofile"), false, Arg("pop3s") == "1", Arg("roap", null));
    // Count and the indexer are read only after Connect.
    receiver.Connect();
    Console.WriteLine("Mails: " + receiver.Count);
    for (int i = 0; i < receiver.Count; i++)
    {
        GMimeDecoder mail = receiver[i];
        Console.WriteLine($"[{i}] From: {mail.MailHeaders.From.Name} <{mail.MailHeaders.From.Address}>  Subject: {mail.MailHeaders.Subject}");
        for (int j = 0; j < mail.MailParts.Count; j++)
        {
            GPart part = mail.MailParts[j];
            Console.WriteLine($"    part {j}: {part.PartType} {part.PartHeaders.ContentString} {part.PartName} ({part.PartDataLength} bytes)");
        }
    }
    // Disconnect runs before the using declaration disposes the receiver at the end of the block.
    receiver.Disconnect();
}
