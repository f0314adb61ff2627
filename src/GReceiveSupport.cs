/*
 * Creates mail receivers for POP3, POP3 with OAuth, Simple MAPI, Extended MAPI and Graph API, and
 * gives receivers a shared base with credentials, server settings and OAuth helpers.
 * CreateReceiver picks the concrete class through NewReceiverByType, then copies the connection
 * settings onto it and logs the class it chose.
 */
using System;
using System.Runtime.CompilerServices;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
    /// <summary>
    ///   <para>Factory pro pomocnou logiku nad objekty <see cref="IGReceiver" />.</para>
    /// </summary>
    public static class GReceiveSupport
    {
        /// <summary>
        /// Používat v logu jen takhle
        /// </summary>
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();
        public enum ReceverTypeEnum
        {
            POP3,
            POP3_OAuth,
            MAPI,
            ExMapi,
            GraphAPI,
        }


      /// <summary>
      /// The ixp_oap value is used only by the POP3_OAuth and GraphAPI types and is ignored by the
      /// rest. The settings are assigned after construction, so a receiver's constructor cannot see
      /// them.
      /// </summary>
      public static IGReceiver CreateReceiver(ReceverTypeEnum receiverType, string ServerName, int ServerPort, string UserName, string UserPass, string MapiProfile, bool UnreadedOnly, bool UsePOP3S, string ixp_oap = null)
      {
         IGReceiver receiver = NewReceiverByType(receiverType, ixp_oap);
         receiver.ServerName = ServerName;
         receiver.ServerPort = ServerPort;
         receiver.User = UserName;
         receiver.Pass = UserPass;
         receiver.MailProfile = MapiProfile;
         receiver.UsePOP3S = UsePOP3S;
         receiver.UnreadedOnly = UnreadedOnly;
         // The cast makes the interpolated string bind to an overload taking FormattableString
         // instead of being formatted into a plain string first.
         LOG.Info((FormattableString)$"{receiver.GetType().Name} created by: {receiverType}");
         return receiver;
      }
      private static IGReceiver NewReceiverByType(ReceverTypeEnum receiverType, string ixp_oap)
        {
            switch (receiverType)
            {
                case ReceverTypeEnum.POP3:
                    return new GPOP3Receiver(true);
               case ReceverTypeEnum.POP3_OAuth:
                  return new GPOP3Receiver(true, ixp_oap);
               case ReceverTypeEnum.MAPI:
                    return new GSimpleMAPIReceiver();
                case ReceverTypeEnum.ExMapi:
                    return new GEMapiReceiver();
                case ReceverTypeEnum.GraphAPI:
                    return new GGraphApiReceiver((GString)ixp_oap);

                // Reached only for values outside the declared members, for example an integer
                // cast to the enum.
                default:
                    throw new Exception(string.Format("Unknown receiverType={0}", receiverType));
            }
        }
    }

    /// <include file="GIXortDoc.xml" path="GIX/GIXDoc/Class/Doc[@type = 'abstract']/node()" />
    public abstract class GAbstractReceiver
    {
      public string User { get; set; } = string.Empty;
        public string Pass { get; set; } = string.Empty;

      public string ServerName { get; set; } = string.Empty;
      public int ServerPort { get; set; } = -1;
      protected GString IxpOap;

        /// <summary>
        /// Resolved from the component catalog on every access rather than cached; the same holds
        /// for OAuthRuntime.
        /// </summary>
        protected IGOAuthTokenProviderFactory TokenProviderFactory => GComponentCatalog.Mediate<IGOAuthTokenProviderFactory>(false);

        /// <summary>
        /// OAuth counts as enabled when IxpOap converts to a non-empty string.
        /// </summary>
        protected bool IsOAuth => !string.IsNullOrEmpty((string)IxpOap);

        protected IGOAuthRuntime OAuthRuntime => GComponentCatalog.Mediate<IGOAuthRuntime>(false);
    }
}
