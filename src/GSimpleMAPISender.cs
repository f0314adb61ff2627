/*
 * Sends a message built by GMimeBuilder through a Simple MAPI session. SendMimeMail wraps the
 * internal send, journals success or failure, and rethrows errors. The internal send connects on
 * demand and refuses signed or over-length messages. It then sets the sender, To, Cc and Bcc
 * recipients and attachments on GSimpleMAPIApi, and calls Send, showing the client dialog when
 * UseDialog is non-zero. A session opened just for the send is closed once the send returns
 * normally, while one that was already open stays open.
 */
using System;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
	/// <summary>
	/// Klientská třída pro odeslání zprávy pres rozhranní SimpleMAPI
	/// </summary>
	sealed class GSimpleMAPISender : GAbstractSender, IGSender
    {
		#region ----------   Constructor/destructor   ----------

        private Boolean mbConnected;
        private GSimpleMAPIApi GMAPI;

        override public String ToString()
        {
            return this.GetType().Name;
        }

        internal GSimpleMAPISender(IGSessionInfo sessionInfo) : base(sessionInfo)
        {
        }

        #endregion
        #region ----------   Connect/Disconnect   ----------

        private readonly static IGLogger LOG = GLogManager.CurrentClassLogger();

        /// <summary>
        /// Values are normalized by GMailSupportClass.PrepareProfile before being stored; reads
        /// come from the base property.
        /// </summary>
        public override String MailProfile
        {
            set { base.MailProfile = GMailSupportClass.PrepareProfile(value); }
        }

        /// <summary>
        /// The setter ignores its value.
        /// </summary>
        public override Boolean AddBracketsToRecipAddress { set { } }


        /// <summary>
        /// Unlike the receiver, Logon always receives true as its last argument. The password is
        /// logged only as "***" or "NULL".
        /// </summary>
        public void Connect()
        {
			LOG.Debug("Connect - START");
            if (this.mbConnected)
            {
                this.Disconnect();
            }
            this.GMAPI = new GSimpleMAPIApi();
            LOG.Debug("Connect GMAPI - msMailProfile:" + (this.MailProfile == null? "NULL" : this.MailProfile));
            LOG.Debug("Connect GMAPI - msPass:" + (this.Pass == null? "NULL" : "***"));
            if (this.GMAPI.Logon(this.ParentWndHandle, this.MailProfile, this.Pass, true))
            {
                this.mbConnected = true;
                this.GMAPI.Reset();
            }
			LOG.Debug("Connect - END");
        }

        public void Disconnect()
        {
            if (this.GMAPI != null && this.mbConnected)
            {
                this.GMAPI.Logoff();
            }
            this.GMAPI = null;
            this.mbConnected = false;
        }

        #endregion

        #region ----------   SendMimeMail   ----------

        public void SendMimeMail(String MailData)
        {
            throw new Exception("Method is not supported, use this : [void SendMimeMail(GMimeBuilder builder)]");
		}

		/// <summary>
		/// Journals success with an empty text or failure with code 0, then rethrows so the caller
		/// still sees the exception.
		/// </summary>
		public void SendMimeMail(GMimeBuilder builder)
		{
			try
			{
                this.SendMimeMail_Internal(builder);
                this.JournalOk("");
            }
            catch(Exception eX)
            {
                this.JournalError(eX, 0);
                throw;
            }
        }
        
		void SendMimeMail_Internal(GMimeBuilder builder)
        {
            // Receive the temporary files made by PrepareAttacheAndBodyForMAPI. Only the CID list
            // is deleted in this method.
            System.Collections.ArrayList oAlTmpFilesToDelete = new System.Collections.ArrayList();
            System.Collections.ArrayList oAlTmpCidAttachs = new System.Collections.ArrayList();
            String[] sAttachs = null;
            String body = "";
            // Records that this call opened the session, so the session is closed again at the
            // end.
            Boolean bWasNOTConnected = false;
			LOG.Debug("SendMimeMail START");
            if(!this.mbConnected)
            {
				LOG.Debug("SendMimeMail Connect");
				Connect();
                bWasNOTConnected = true;
            }
			if (this.mbConnected)
			{
				LOG.Debug("SendMimeMail Connected");
				if (builder.IsSigned)
				{
					throw new NotSupportedException("Simple MAPI not supports signed messages");
				}
				if (GCommon.IsMailLenOK(MaxMailLength, builder) == false)
				{
					// The limit is the base's MaxMailLength, as checked by GCommon.IsMailLenOK.
					throw new GException(24201026);
				}
				try
				{
					this.GMAPI.SetSender(
						FromAddress,
						FromName);
					this.DefineAddress(ToAddress, ToNamess, GSimpleMAPIApi.AdrTypeEnum.MapiTO);
					this.DefineAddress(CcAddress, CcNamess, GSimpleMAPIApi.AdrTypeEnum.MapiCC);
					this.DefineAddress(BCcAddress, BCcNamess, GSimpleMAPIApi.AdrTypeEnum.MapiBCC);
					// Fills body by reference and returns the attachment paths handed to
					// GMAPI.Attach; null means no attachments.
					sAttachs = GCommon.PrepareAttacheAndBodyForMAPI(builder, ref body, ref oAlTmpFilesToDelete, ref oAlTmpCidAttachs);
					if (sAttachs != null)
					{
						foreach (String sOneAttach in sAttachs)
						{
							this.GMAPI.Attach(sOneAttach);
						}
					}
					this.GMAPI.Send(builder.MailHeaders.Subject, body, this.UseDialog != 0);

				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					// Runs whether Send succeeds or throws, removing the CID temporary files.
					GCommon.DeleteTemporaryFiles(oAlTmpCidAttachs);
				}
			}
			else
            {
				LOG.Debug("SendMimeMail Not Connected MAPI client");
                throw new Exception("Nepodařilo se připojit pomocí rozhraní MAPI na výchozího mailového klienta");
            }
            if(this.mbConnected)
            {
                if(bWasNOTConnected)
                {
                    this.Disconnect();
                }
            }
		}

        /// <summary>
        /// Adds recipients only when both arrays are non-null, non-empty and of equal length,
        /// pairing Names[i] with Address[i]; otherwise that recipient type is skipped without
        /// error.
        /// </summary>
        private void DefineAddress(String[] Address, String[] Names, GSimpleMAPIApi.AdrTypeEnum adrtype)
        {
            if (Address != null && Names != null && Address.Length != 0 && Names.Length != 0 && Address.Length == Names.Length)
            {
                for (Int32 i = 0; i < Address.Length; i++)
                {
                    this.GMAPI.AddRecip(Names[i], Address[i], adrtype);
                }
            }
        }

		#endregion
		#region ----------   Disposable interface implemenatation   ----------

		/// <summary>
		/// Logs off through Disconnect if a session is open.
		/// </summary>
		public void Dispose()
		{
		    this.Disconnect();
		}

		#endregion
    }
}
