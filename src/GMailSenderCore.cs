/*
 * Builds and configures mail sender objects from a sender configuration, optionally signs the
 * message, and then either sends it or writes it to a file. SendMail drives the flow. It logs its
 * inputs, then obtains a sender through CreateSender, which picks the concrete class in
 * CreateSenderInstance. CreateSender copies the connection settings and then runs a callback that
 * copies From, To, CC and BCC from the MIME builder. When signing is requested, the MIME content
 * is signed and wrapped into a new builder in an SMTP or MAPI layout before it goes out.
 * CreateClientSender is a separate path that fills a sender from an IGMailInfo instead of a config
 * and MIME builder.
 */
using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using Telvovio.Security.Service;
using System;
using System.Net.Mail;
using System.Text;

namespace Telvovio.Support.Mail
{
   /// <summary>
   /// Zabaluje ostatni tridy do snadnejsi obsluhy.
   /// </summary>
   internal static class GMailSenderCore
   {
      private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

      /// <summary>
      /// Packs the MIME builder into the configure callback, so the address headers are copied onto
      /// the sender only after the general settings from config have been applied.
      /// </summary>
      internal static IGSender CreateSender(GMailSenderConfig config, GMimeBuilder mimeBuilder, IGSessionInfo sessionInfo)
      {
         return CreateSender(config, senderConfig => ApplyMimeConfiguration(senderConfig, mimeBuilder), sessionInfo);
      }

      /// <summary>
      /// Maps config.SenderType to a concrete sender. The three XOAuth types have no case of their
      /// own, so they reach default with null, and the IsXOAuthType check then replaces that null
      /// with a GBlackBoxSMTPSender. Any other unmatched type stays null and ends in
      /// NotImplementedException.
      /// </summary>
      private static IGSender CreateSenderInstance(GMailSenderConfig config, IGSessionInfo sessionInfo)
      {
         IGSender sender;
         switch (config.SenderType)
         {
            // Smtp => nativné
            case GMailSenderConfig.SenderTypeEnum.SMTP:
               sender = new GSMTPSender(sessionInfo);
               break;
            // ExMapi => nativné
            case GMailSenderConfig.SenderTypeEnum.ExMapi:
               sender = new GMAPIExSender(sessionInfo);
               break;
            // SimpleMAPI => nativné
            case GMailSenderConfig.SenderTypeEnum.SimpleMapi:
               sender = new GSimpleMAPISender(sessionInfo);
               break;
            // BlackBox SMTP => nativné
            case GMailSenderConfig.SenderTypeEnum.SecureBlackBoxSMTP:
               sender = new GBlackBoxSMTPSender(config, sessionInfo);
               break;
            // Graph API
            case GMailSenderConfig.SenderTypeEnum.Microsoft_GraphApi:
               sender = new GGraphApiSender(config, sessionInfo);
               break;
            // neznamy typ
            default:
               sender = null;
               break;
         }
         // Runs after the switch, so its choice overrides whatever the switch produced; for the
         // types it accepts, the switch result is null anyway.
         if (IsXOAuthType(config))
         {
            LOG.Info("XOAuth requested - using [GBlackBoxSMTPSender]");
            sender = new GBlackBoxSMTPSender(config, sessionInfo);
         }
         // Null can only remain here for a type that is neither listed in the switch nor one of
         // the XOAuth types.
         if (sender == null)
            throw new NotImplementedException($"Sender:[{config.SenderType}] is not implemented");
         // Logs both the configured type and the class actually created, which differ for the
         // XOAuth types.
         LOG.Info("Sender: [{SenderType}] => {SenderClass}", config.SenderType, sender.GetType());

         return sender;
      }


      /// <summary>
      /// vytvori sender na zaklade zadane konfigurace
      /// </summary>
      /// <param name="config">konfigurace zakladnich udaju odesilatele</param>
      /// <param name="configure">konfigurace odesilatele specifickych zalezitosti</param>
      /// <param name="sessionInfo">informace o relaci</param>
      /// <returns>odesilatel mailu</returns>
      internal static IGSender CreateSender(GMailSenderConfig config, Action<IGSenderConfig> configure, IGSessionInfo sessionInfo)
      {
         // The general settings below are assigned first and the callback runs last, so anything
         // the callback sets overrides these values.
         IGSender sender = CreateSenderInstance(config, sessionInfo);

         //konfigurace rozhrani
         sender.ServerName = config.Server;
         // A port of 0 means unset and becomes 25; every other value, negative ones included, is
         // passed through unchanged.
         sender.ServerPort = config.Port == 0 ? 25 : config.Port;
         sender.MailProfile = config.MapiProfile;
         sender.LocalMachineName = config.Client;

         //konfigurace tridy
         sender.UseSMTPSSL = config.UseSMTPSSL;
         sender.UseSMTPTLS = config.UseSMTPTLS;
         sender.User = config.User;
         sender.Pass = config.Password;
         // True becomes 1 and false becomes 0; CreateClientSender maps false to 2 instead, so the
         // two paths hand the sender different values for the same setting.
         sender.UseDialog = (uint)(config.UseDialog ? 1 : 0);
         // For example, MaxSize -1 is stored as 0, while 5000 stays 5000.
         sender.MaxMailLength = config.MaxSize < 0 ? 0 : config.MaxSize; // TWAIN - 0 me neomezi maximalni velikost, AnyBox -1 me neomezi maximalni velikost.
         sender.ParentWndHandle = config.Handle;
         sender.SaveToSndFolder = config.SaveToSndFolder;
         sender.AddBracketsToRecipAddress = config.AddBracketsToRecipAddress;

         // custom configure - predavam vez, ktera umoznuje sender mate i nativni atributy, ktere nemaji tridy v HO.
         LOG.Info("Custom configure({Type}) - START", configure.GetType().AssemblyQualifiedName);
         // A failure in the callback is logged with the delegate's type and rethrown with its
         // original stack, and in that case no sender is returned to the caller.
         try
         {
            configure(sender);
            LOG.Info("Custom configure({Type}) - END", configure.GetType().AssemblyQualifiedName);
         }
         catch (Exception e)
         {
            LOG.Error(e, "Custom configure({Type}) - FAILED", configure.GetType().AssemblyQualifiedName);
            throw;
         }

         return sender;
      }

      /// <summary>
      /// Copies address headers from the MIME builder into the sender's parallel arrays, where
      /// index i of the address array matches index i of the name array. The CC and BCC arrays are
      /// assigned only when the list has entries, so with an empty CC the sender keeps whatever CC
      /// arrays it already had.
      /// </summary>
      private static void ApplyMimeConfiguration(IGSenderConfig senderConfig, GMimeBuilder mimeBuilder)
      {
         //kopirovani mime headru
         //stavy modulu pocitali s tim, ze settery si informace predaji prekopirovanim celeho pole.
         if (mimeBuilder.MailHeaders.CC.Count > 0)
         {
            senderConfig.CcAddress = new string[mimeBuilder.MailHeaders.CC.Count];
            senderConfig.CcNamess = new string[mimeBuilder.MailHeaders.CC.Count];
            for (int i = 0; i < mimeBuilder.MailHeaders.CC.Count; i++)
            {
               senderConfig.CcAddress[i] = mimeBuilder.MailHeaders.CC[i].Address;
               senderConfig.CcNamess[i] = mimeBuilder.MailHeaders.CC[i].Name;
            }
         }

         if (mimeBuilder.MailHeaders.BCC.Count > 0)
         {
            senderConfig.BCcAddress = new string[mimeBuilder.MailHeaders.BCC.Count];
            senderConfig.BCcNamess = new string[mimeBuilder.MailHeaders.BCC.Count];
            for (int i = 0; i < mimeBuilder.MailHeaders.BCC.Count; i++)
            {
               senderConfig.BCcAddress[i] = mimeBuilder.MailHeaders.BCC[i].Address;
               senderConfig.BCcNamess[i] = mimeBuilder.MailHeaders.BCC[i].Name;
            }
         }

         senderConfig.FromAddress = mimeBuilder.MailHeaders.From.Address;
         senderConfig.FromName = mimeBuilder.MailHeaders.From.Name;

         // To is assigned unconditionally, so an empty To list yields empty arrays rather than
         // leaving the previous ones.
         senderConfig.ToAddress = new string[mimeBuilder.MailHeaders.To.Count];
         senderConfig.ToNamess = new string[mimeBuilder.MailHeaders.To.Count];
         for (int i = 0; i < mimeBuilder.MailHeaders.To.Count; i++)
         {
            senderConfig.ToAddress[i] = mimeBuilder.MailHeaders.To[i].Address;
            senderConfig.ToNamess[i] = mimeBuilder.MailHeaders.To[i].Name;
         }

      }

      /// <summary>
      /// Vytvori a zkonstruuje mime data z builderu a odesle je, pripadne ulozi do souboru
      /// </summary>
      /// <param name="mime">obsah mailu</param>
      /// <param name="sendCfg">nastavení mailu</param>
      /// <param name="signCfg">nastavení podepisování</param>
      /// <param name="toFileConfig">nastavení pro ukládání do souboru</param>
      /// <param name="sessionInfo">informace o relaci</param>
      internal static void SendMail(GMimeBuilder mime, GMailSenderConfig sendCfg, GMailSignatureConfig signCfg, GMimeToFileConfig toFileConfig, IGSessionInfo sessionInfo)
      {
         // Logs every input field, printing NULL for missing strings and only the length of the
         // password, so the password text itself is not written to the log.
         LOG.Debug("SendMail 2 - START");

         if (sendCfg == null)
         {
            LOG.Debug("SendMail 2 - CONFIG - NULL");
         }
         else
         {
            LOG.Debug("SendMail 2 - CONFIG");
            LOG.Debug("SendMail 2 - SendCfg.SenderType:" + sendCfg.SenderType);
            LOG.Debug("SendMail 2 - SendCfg.Client:" + (sendCfg.Client == null ? "NULL" : sendCfg.Client));
            LOG.Debug("SendMail 2 - SendCfg.Server:" + (sendCfg.Server == null ? "NULL" : sendCfg.Server));
            LOG.Debug("SendMail 2 - SendCfg.Port:" + sendCfg.Port);
            LOG.Debug("SendMail 2 - SendCfg.User:" + (sendCfg.User == null ? "NULL" : sendCfg.User));
            LOG.Debug("SendMail 2 - SendCfg.Password.Length:" + (sendCfg.Password == null ? "NULL" : sendCfg.Password.Length.ToString()));
            LOG.Debug("SendMail 2 - SendCfg.MapiProfile:" + (sendCfg.MapiProfile == null ? "NULL" : sendCfg.MapiProfile));
            LOG.Debug("SendMail 2 - SendCfg.UseDialog:" + sendCfg.UseDialog);
            LOG.Debug("SendMail 2 - SendCfg.UseSMTPSSL:" + sendCfg.UseSMTPSSL);
            LOG.Debug("SendMail 2 - SendCfg.UseSMTPTLS:" + sendCfg.UseSMTPTLS);
            LOG.Debug("SendMail 2 - SendCfg.AddBracketsToRecipAddress:" + sendCfg.AddBracketsToRecipAddress);
            LOG.Debug("SendMail 2 - SendCfg.IsXOAuth:" + sendCfg.IsXOAuth);
            LOG.Debug("SendMail 2 - SendCfg.MaxSize:" + sendCfg.MaxSize);
            LOG.Debug("SendMail 2 - SendCfg.SaveToSndFolder:" + sendCfg.SaveToSndFolder);
         }
         if (mime == null)
         {
            LOG.Debug("SendMail 2 - Mime - NULL");
         }
         else
         {
            
            LOG.Debug("SendMail 2 - Mime");
            LOG.Debug("SendMail 2 - FROM:" + (mime.MailHeaders == null ||  mime.MailHeaders.From == null || mime.MailHeaders.From.Address == null ? "NULL" : mime.MailHeaders.From.Address));
            LOG.Debug("SendMail 2 - TO:" + (mime.MailHeaders == null || mime.MailHeaders.To == null ? "NULL" : mime.MailHeaders.To.GetAddressString("", "")));
            LOG.Debug("SendMail 2 - CC:" + (mime.MailHeaders == null || mime.MailHeaders.CC == null ? "NULL" : mime.MailHeaders.CC.GetAddressString("", "")));
            LOG.Debug("SendMail 2 - BCC:" + (mime.MailHeaders == null || mime.MailHeaders.BCC == null ? "NULL" : mime.MailHeaders.BCC.GetAddressString("", "")));
            LOG.Debug("SendMail 2 - Subject:" + (mime.MailHeaders == null || mime.MailHeaders.Subject == null ? "NULL" : mime.MailHeaders.Subject));
         }

         //odesilatel podle konfigurace
         using IGSender sender = CreateSender(sendCfg, mime, sessionInfo);

         //bude se podepisovat zprava?
         if (signCfg != null && signCfg.DoSignMail)
         {
            // Reached only when a signature config is given and DoSignMail is true; otherwise the
            // plain builder is used below.
            LOG.Debug("SendMail 2 - if SignCfg.DoSignMail - " + signCfg.DoSignMail);

            //sestavime zpravu pro podepisovani
            GMimeBuilder SignedMime = null;
            LOG.Debug("SendMail 2 - Create MimeBuilder");
            // Chooses the signed layout by sender type. SMTP, BlackBox, Graph and the XOAuth types
            // get a two-part signed-data/signature message, and ExMapi gets a message with only a
            // signature part. SimpleMapi is refused with an exception, and any other type only
            // logs an error, leaving SignedMime null.
            switch (sendCfg.SenderType)
            {
               case GMailSenderConfig.SenderTypeEnum.SMTP:
               case GMailSenderConfig.SenderTypeEnum.SecureBlackBoxSMTP:
               case GMailSenderConfig.SenderTypeEnum.Microsoft_GraphApi:
               case GMailSenderConfig.SenderTypeEnum.XOAuth_Microsoft_Device:
               case GMailSenderConfig.SenderTypeEnum.XOAuth_Microsoft_Default:
               case GMailSenderConfig.SenderTypeEnum.XOAuth_Microsoft_ClientCredentials:
                  SignedMime = CreateSmtpSignedMail(mime, signCfg);
                  break;
               case GMailSenderConfig.SenderTypeEnum.ExMapi:
                  SignedMime = CreateMapiSignedMail(mime, signCfg);
                  break;
               case GMailSenderConfig.SenderTypeEnum.SimpleMapi:
                  throw new NotSupportedException("Simple MAPI not suports signed messages.");
               default:
                  LOG.Error("Modul požaduje odeslání mailu přes nepodporovaný typ odesílatele: {SenderType}", sendCfg.SenderType);
                  break;
            }

            // When SignedMime is null, nothing is saved or sent and the method returns without an
            // exception.
            if (SignedMime != null)
            {
               // Saving to a file takes precedence over sending, so SendMimeMail is not called.
               // The sender has still been created and configured above, and it is disposed at the
               // end of the using scope.
               if (toFileConfig != null && toFileConfig.SaveToFile)
               {
                  LOG.Debug("SendMail 2 - DoSaveToFile(SignedMimeBuilder)");
                  GMailSenderDebug.DoSaveToFile(toFileConfig, SignedMime);
               }
               else
               {
                  LOG.Debug("SendMail 2 - SendMimeMail(SignedMimeBuilder)");
                  sender.SendMimeMail(SignedMime);
               }
            }
         }
         else
         {
            LOG.Debug("SendMail 2 - else (SignCfg.DoSignMail = false)");
            // Same precedence as in the signed branch: the file option, when set, replaces
            // sending.
            if (toFileConfig != null && toFileConfig.SaveToFile)
            {
               LOG.Debug("SendMail 2 - DoSaveToFile(Mime)");
               GMailSenderDebug.DoSaveToFile(toFileConfig, mime);
            }
            else
            {
               LOG.Debug("SendMail 2 - SendMimeMail(Mime)");
               sender.SendMimeMail(mime);
            }
         }
      }

      /// <summary>
      /// Signs the generated MIME content and builds a new message. Its first part holds the exact
      /// text that was signed and its second part holds the signature bytes. From, Subject and the
      /// recipient lists are copied from the source builder, while the source body appears only as
      /// that generated text inside the signed-data part.
      /// </summary>
      internal static GMimeBuilder CreateSmtpSignedMail(GMimeBuilder Mime, GMailSignatureConfig SignCfg)
      {
         string TextKPodepsani = Mime.GenerateContentAndContType();
         // Leading and trailing whitespace is trimmed and exactly one CRLF appended; the signature
         // is computed over this string, and the same string is stored in the signed-data part
         // below, so both must stay identical.
         TextKPodepsani = TextKPodepsani.Trim() + "\r\n";

         // The certificate is selected by CertId and CertFingerPrint; StorageAccess and StoreId
         // from the config are not passed here.
         byte[] SenderSignature = CreateSmtpSignature(TextKPodepsani, SignCfg.CertId, SignCfg.CertFingerPrint,
            SignCfg.HashAlg, SignCfg.UseNetCriptography);
         // A null or empty signature counts as failure of the signing call.
         if (SenderSignature == null || SenderSignature.Length == 0)
         {
            throw new Exception("Error creating EMail signature");
         }

         GMimeBuilder ret = new GMimeBuilder(true, (GHashAlgEnum)SignCfg.HashAlg, false)
         {
             MailHeaders = {
                         From = { Address = Mime.MailHeaders.From.Address, Name = Mime.MailHeaders.From.Name },
                         Subject = Mime.MailHeaders.Subject
                     }
         };
         //kopirovani mime headru
         //stavy modulu pocitali s tim, ze settery si informace predaji prekopirovanim celeho pole.
         ret.MailHeaders.To.LoadFrom(Mime.MailHeaders.To);
         ret.MailHeaders.CC.LoadFrom(Mime.MailHeaders.CC);

         ret.MailHeaders.BCC.LoadFrom(Mime.MailHeaders.BCC);

         GPart MyPart = new GPart(GCommon.PartType.signeddata);
         // Stored as ASCII, matching the Encoding.ASCII bytes that were signed.
         MyPart.AddString(TextKPodepsani, "ASCII");
         ret.MimePartSet.Add(MyPart);

         // The signature part is added after the signed-data part, so the message keeps the order
         // content first, signature second.
         MyPart = new GPart(GCommon.PartType.signature);
         MyPart.AddData(SenderSignature);
         ret.MimePartSet.Add(MyPart);

         return ret;
      }

      /// <summary>
      /// Calls GMailSign.CreateNetSignature when useNetSgn is true and
      /// GMailSign.CreateSMIMESignature otherwise; both receive the ASCII bytes of the text.
      /// </summary>
      private static byte[] CreateSmtpSignature(string DataKPodepasni, string SenderCertId, string SenderCertFingerprint, GSecServiceCommon.HashAlgEnum HashAlg, bool useNetSgn)
      {
         byte[] SenderSignature = null;
         if (useNetSgn)
         {
            SenderSignature = GMailSign.CreateNetSignature(Encoding.ASCII.GetBytes(DataKPodepasni), SenderCertId,
               SenderCertFingerprint, HashAlg);
         }
         else
         {
            SenderSignature = GMailSign.CreateSMIMESignature(Encoding.ASCII.GetBytes(DataKPodepasni), SenderCertId,
               SenderCertFingerprint, HashAlg);
         }
         return SenderSignature;
      }


      /// <summary>
      /// Builds the ExMapi form. Headers are copied as in the SMTP variant, but the content is
      /// signed without trimming, and the new builder receives only the signature part, added
      /// through AddPart rather than MimePartSet.
      /// </summary>
      private static GMimeBuilder CreateMapiSignedMail(GMimeBuilder Mime, GMailSignatureConfig SignCfg)
      {
         // Here the hash algorithm is passed as its enum name text, while the SMTP variant passes
         // a cast enum value.
         GMimeBuilder ret = new GMimeBuilder(false, SignCfg.HashAlg.ToString(), false)
         {
             MailHeaders = {
                         From = { Address = Mime.MailHeaders.From.Address, Name = Mime.MailHeaders.From.Name },
                         Subject = Mime.MailHeaders.Subject
                     }
         };
         //kopirovani mime headru
         //stavy modulu pocitali s tim, ze settery si informace predaji prekopirovanim celeho pole.
         ret.MailHeaders.To.LoadFrom(Mime.MailHeaders.To);
         ret.MailHeaders.CC.LoadFrom(Mime.MailHeaders.CC);
         ret.MailHeaders.BCC.LoadFrom(Mime.MailHeaders.BCC);

         byte[] SenderSignature = SignExMapi(Mime.GenerateContentAndContType(), SignCfg);
         if (SenderSignature == null)
         {
            throw new Exception("Error creating digital signature");
         }

         GPart MyPart = new GPart(GCommon.PartType.signature);
         MyPart.AddData(SenderSignature);
         ret.AddPart(MyPart);

         return ret;
      }

      private static byte[] SignExMapi(string MailContent, GMailSignatureConfig SignCfg)
      {
        // Throws on a null or empty result, so the caller only ever receives a non-empty signature
        // from this method.
        byte[] SenderSignature = CreateEnvelopeSignature(MailContent, SignCfg.CertId, SignCfg.CertFingerPrint, SignCfg.HashAlg, SignCfg.UseNetCriptography);
        if (SenderSignature == null || SenderSignature.Length == 0)
        {
           throw new Exception("Error creating MapiEx-EMail signature");
        }
        return SenderSignature;
      }

      /// <summary>
      /// Differs from CreateSmtpSignature only in the non-.NET branch, which calls
      /// CreateSMIMEEnvelope instead of CreateSMIMESignature.
      /// </summary>
      private static byte[] CreateEnvelopeSignature(string DataKPodepasni, string SenderCertId, string SenderCertFingerprint, GSecServiceCommon.HashAlgEnum HashAlg, bool useNetSgn)
      {
         byte[] SenderSignature = null;
         if (useNetSgn)
         {
            SenderSignature = GMailSign.CreateNetSignature(Encoding.ASCII.GetBytes(DataKPodepasni), SenderCertId,
               SenderCertFingerprint, HashAlg);
         }
         else
         {
            SenderSignature = GMailSign.CreateSMIMEEnvelope(Encoding.ASCII.GetBytes(DataKPodepasni), SenderCertId,
              SenderCertFingerprint, HashAlg);
         }
         return SenderSignature;
      }

      /// <summary>
      /// True for exactly the three XOAuth sender types. CreateSenderInstance uses it to route them
      /// to GBlackBoxSMTPSender, and SendMail's signing switch lists the same three.
      /// </summary>
      public static bool IsXOAuthType(GMailSenderConfig Cfg)
      {
         return Cfg.SenderType == GMailSenderConfig.SenderTypeEnum.XOAuth_Microsoft_Device
            || Cfg.SenderType == GMailSenderConfig.SenderTypeEnum.XOAuth_Microsoft_Default
            || Cfg.SenderType == GMailSenderConfig.SenderTypeEnum.XOAuth_Microsoft_ClientCredentials;
      }

      /// <summary>
      /// Vytvoření klienskýho odesílatele v1.
      /// </summary>
      /// <param name="mailInfo">informace o mailu, které poslal modul</param>
      /// <param name="handle">parent okna</param>
      /// <param name="sessionInfo">informace o relaci</param>
      /// <returns>odesílatel mailu</returns>
      internal static IGSender CreateClientSender(IGMailInfo mailInfo, IntPtr handle, IGSessionInfo sessionInfo)
      {
         // Writes an error entry on every call, before any sender is built, and then still builds
         // and returns a sender.
         LOG.Error("Volání nepodporovaného rozhraní pro mail");

         IGSender sender;

         // Only SMTP and ExMapi are handled here; every other method throws
         // NotImplementedException that points callers to the config-based CreateSender.
         switch (mailInfo.Method)
         {
            case Telvovio.General.GCommon.SendMailMethod.SMTP:
               sender = new GSMTPSender(sessionInfo);
               break;
            case Telvovio.General.GCommon.SendMailMethod.ExMapi:
               sender = new GMAPIExSender(sessionInfo);
               break;
            default:
               throw new NotImplementedException(string.Format(
                  "Pro [{0}] použijte standardní Telvovio.Support.Mail.GMailSender.CreateSender()", mailInfo.Method));
         }

         //konfigurace rozhrani
         sender.ServerName = mailInfo.Server;
         // Same port rule as CreateSender: 0 becomes 25.
         sender.ServerPort = mailInfo.Port == 0 ? 25 : mailInfo.Port;
         sender.MailProfile = mailInfo.Profile;
         sender.LocalMachineName = mailInfo.Client;

         //konfigurace tridy
         sender.FromAddress = mailInfo.From.Address;
         sender.FromName = mailInfo.From.User;

         // A null or empty collection becomes a null array, not an empty one.
         sender.ToAddress = GetAddresses(mailInfo.To);
         sender.ToNamess = GetNames(mailInfo.To);

         sender.CcAddress = GetAddresses(mailInfo.Cc);
         sender.CcNamess = GetNames(mailInfo.Cc);

         sender.BCcAddress = GetAddresses(mailInfo.Bcc);
         sender.BCcNamess = GetNames(mailInfo.Bcc);

         sender.User = mailInfo.User;
         sender.Pass = mailInfo.Password;
         // True maps to 1 and false to 2.
         sender.UseDialog = (uint)(mailInfo.UseDialog ? 1 : 2);
         sender.MaxMailLength = mailInfo.MaxSize < 0 ? 0 : mailInfo.MaxSize;
         sender.ParentWndHandle = handle;

         return sender;
      }

      /// <summary>
      /// Returns null rather than an empty array for a null or empty collection. Otherwise it
      /// returns one Address per entry in collection order, so index i lines up with GetNames.
      /// </summary>
      private static string[] GetAddresses(MailAddressCollection MailAdrCol)
      {
         string[] ret = null;
         if (MailAdrCol != null && MailAdrCol.Count > 0)
         {
            ret = new string[MailAdrCol.Count];
            for (int i = 0; i < MailAdrCol.Count; i++)
            {
               ret[i] = MailAdrCol[i].Address;
            }
         }
         return ret;
      }

      /// <summary>
      /// Walks the collection exactly as GetAddresses does but takes DisplayName, so the two arrays
      /// stay parallel.
      /// </summary>
      private static string[] GetNames(MailAddressCollection MailAdrCol)
      {
         string[] ret = null;
         if (MailAdrCol != null && MailAdrCol.Count > 0)
         {
            ret = new string[MailAdrCol.Count];
            for (int i = 0; i < MailAdrCol.Count; i++)
            {
               ret[i] = MailAdrCol[i].DisplayName;
            }
         }

         return ret;
      }
   }
}
