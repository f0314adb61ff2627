/*
 * Signs, envelopes, verifies and decrypts mail data through the Telvovio security service.
 * Overloads that take an ID or a fingerprint look up a certificate chain in a GCertStore. They
 * then pass it to the overloads that take a certificate array, which call GSignature with the
 * current time and return only the produced bytes. Envelope verification first runs
 * GSignature.Verify. On error code 8203 it gathers certificates with private keys that match the
 * mail address from two stores and tries each one for decryption. Detached signature verification
 * retries once on RTrim'd data. No state is kept between calls, and every call creates its own
 * service objects.
 */
using System;
using System.IO;

namespace Telvovio.Support.Mail
{
    public class GMailSign
    {
		/// <summary>String is not Null</summary>
		private static Boolean StrIsNotNull(String s)
		{
			//String neni null, neni prazdny + otrimovat
			if (s == null)
				return false;
			// A string of only whitespace counts as empty, so an ID of "  " falls through to the
			// fingerprint lookup.
			if (s.Trim().Length == 0)
				return false;
			else
				return true;
		}


		/// <summary>Vytoriceni S/MIME Podpisu</summary>
		public static byte[] CreateSMIMESignature(byte[] data, String certID, String certfingerprint, Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum HashAlg)
		{
			byte[] ret = null;
			Telvovio.Security.Service.GCertificate[] c = null;

			//Vyhledam zda pozadovany cert existuje
			if (StrIsNotNull(certID))
			{
				// The ID takes precedence. The fingerprint is used only when the ID is null or
				// blank, and both are never combined.
				c = new Telvovio.Security.Service.GCertStore().GetCertChainById(certID, true);
			}
			else if(StrIsNotNull(certfingerprint))
			{
				c = new Telvovio.Security.Service.GCertStore().GetCertChainByTPrint(certfingerprint, true);
			}

			// When both identifiers are blank, or the lookup returns null, no signing happens and
			// the method returns null.
			if (c != null)
			{	//Vytvorim podpis
				ret = CreateSMIMESignature(data, c, HashAlg);
			}

			return ret;
		}

		/// <summary>Vytoriceni S/MIME Obalky</summary>
		public static byte[] CreateSMIMEEnvelope(byte[] data, String certID, String certfingerprint, Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum HashAlg)
		{
			byte[] ret = null;
			Telvovio.Security.Service.GCertificate[] c = null;

			//Vyhledam zda pozadovany cert existuje
			if (StrIsNotNull(certID))
			{
				c = new Telvovio.Security.Service.GCertStore().GetCertChainById(certID, true);
			}
			else if (StrIsNotNull(certfingerprint))
			{
				c = new Telvovio.Security.Service.GCertStore().GetCertChainByTPrint(certfingerprint, true);
			}

			if (c != null)
			{	//Vytvorim podpis
				// This is the same lookup as in the ID/fingerprint signature overload, but the
				// chain goes to the envelope overload.
				ret = CreateSMIMEEnvelope(data, c, HashAlg);
			}
			return ret;
		}

		/// <summary>Vytoriceni S/MIME Obalky</summary>
		public static byte[] CreateSMIMEEnvelope(byte[] data, String certfingerprint, Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum HashAlg)
		{
			byte[] ret = null;

			//Vyhledam zda pozadovany cert existuje
			if (StrIsNotNull(certfingerprint))
			{
				// With a blank fingerprint there is no lookup, and null is returned.
				Telvovio.Security.Service.GCertificate[] c = new Telvovio.Security.Service.GCertStore().GetCertChainByTPrint(certfingerprint, true);
				if (c != null)
				{	//Vytvorim podpis
					ret = CreateSMIMEEnvelope(data, c, HashAlg);
				}
			}
			return ret;
		}

		/// <summary>Vytoriceni S/MIME Podpisu</summary>
		public static byte[] CreateSMIMESignature(byte[] data, Telvovio.Security.Service.GCertificate[] certificate, Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum HashAlg)
		{
			//SIGN
			byte[] signeddata;
			Int32 error;
			String status;
			Telvovio.Security.Service.GSignature sign = new Telvovio.Security.Service.GSignature();
			// The false flag after the timestamp is the only difference from CreateSMIMEEnvelope,
			// which passes true. The error and status outputs stay local and are not returned.
			sign.SignSMIMEData(data, certificate, System.DateTime.Now, false, (Telvovio.General.ApplicationInterface.GHashAlgEnum)HashAlg, null, out signeddata, out error, out status);
			return signeddata;
		}

		/// <summary>Vytoriceni S/MIME Obalky</summary>
		public static byte[] CreateSMIMEEnvelope(byte[] data, Telvovio.Security.Service.GCertificate[] certificate, Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum HashAlg)
		{
			//SIGN
			byte[] signeddata;
			Int32 error;
			String status;
			Telvovio.Security.Service.GSignature sign = new Telvovio.Security.Service.GSignature();
			sign.SignSMIMEData(data, certificate, System.DateTime.Now, true, (Telvovio.General.ApplicationInterface.GHashAlgEnum)HashAlg, null, out signeddata, out error, out status);
			return signeddata;
		}

		/// <summary>Vytoriceni envelope</summary>
		public static byte[] CreateEnvelope(byte[] data, Telvovio.Security.Service.GCertificate[] certificate, Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum HashAlg)
		{
			//SIGN
			byte[] signeddata;
			Int32 error;
			String status;
			Telvovio.Security.Service.GSignature sign = new Telvovio.Security.Service.GSignature();
			// This calls Sign instead of SignSMIMEData, with the same true flag as the S/MIME
			// envelope overload.
			sign.Sign(data, certificate, System.DateTime.Now, true, (Telvovio.General.ApplicationInterface.GHashAlgEnum)HashAlg, null, out signeddata, out error, out status);
			return signeddata;
		}


		/// <summary>Vytoriceni NETPodpisu</summary>
		public static byte[] CreateNetSignature(byte[] data, String certID, String certfingerprint, Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum SbbHashAlg)
		{
			//Vytvoreni certifikatu
			Telvovio.Security.Service.GNetCertificate cert = new Telvovio.Security.Service.GNetCertificate(null, null, certfingerprint, certID, null);
			// The hash value is cast to GHashAlgEnum and then mapped by GetAlgFomSbb to the hash
			// type that GNetSign expects.
			Telvovio.Security.Service.GNetCommon.HashAlg HashAlg = Telvovio.Security.Service.GNetCommon.GetAlgFomSbb((Telvovio.General.ApplicationInterface.GHashAlgEnum)SbbHashAlg);
			return CreateNetSignature(data, cert, HashAlg);
		}

		/// <summary>Vytoriceni NETPodpisu</summary>
		public static byte[] CreateNetSignature(byte[] data, Telvovio.Security.Service.GNetCertificate certificate, Telvovio.Security.Service.GNetCommon.HashAlg HashAlg)
		{
			return Telvovio.Security.Service.GNetSign.CreateSignature(certificate, data, System.DateTime.Now, HashAlg, true, true);
		}


		/// <summary>Verify or Descript envelope</summary>
		public static Boolean VerifyOrEncryptEnvelope(byte[] SignAndData, Boolean ReturnAllCerts,
			String MailAddress,
			out DateTime SigningTime, out Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum HashAlgorithm, out Telvovio.Security.Service.GCertificate[] certificates, out Byte[] data,
			out Int32 ErrorNum, out String status,
			//Jestly dsou hodnoty naplneny pak byla data dechriptovana pokud se nepodari uvede se false
			ref bool isDecripted, ref Telvovio.Security.Service.GCertificate DecriptCert)
		{
			// ErrorNum is assigned before the try because the catch block does not assign it, and
			// every out parameter must be set on each return path.
			ErrorNum = 0;
			//Timestamps are not returned
			Telvovio.Security.Service.GTimeStampInfo[] TimeStamps = null;

			try
			{
				HashAlgorithm = 0;
				ErrorNum = 0;
				//Opovedi jsou nejprve vraceny certifikaty
				if (new Telvovio.Security.Service.GSignature().Verify(SignAndData, null, true, ReturnAllCerts, out data, out certificates, out TimeStamps, out HashAlgorithm, out SigningTime, out ErrorNum))
				{
					status = String.Empty;
					return true;
				}
				else
				{
					// Only error 8203 leads to the decryption attempt. Any other code returns
					// false with the number in status, for example "Verify envelope error [5]".
					if (ErrorNum == 8203)
					{
						//Je pokud neni cert pro dechript v ceshtore nacitam ho z PFX pokud exixtuje
						Telvovio.Security.Service.GCertificate[] certs = SearchCertByMail(MailAddress);
						if (certs != null && certs.Length > 0)
						{
							String ErrorText = "";
							// On success data holds the decrypted bytes and DecriptCert the
							// certificate that worked. DecriptEnvelope sets DecriptCert to null
							// when it fails, while isDecripted is left as the caller passed it.
							if (DecriptEnvelope(SignAndData, certs, out data, out ErrorText, out DecriptCert))
							{
								isDecripted = true;
								status = String.Empty;
								return true;
							}
							else
							{
								status = "Decript envelope error [" + ErrorText + "]";
								return false;
							}
						}
						else
						{
							status = "Cannot decript envelope [ certificate not found ]";
							return false;
						}
					}
					else
					{
						status = "Verify envelope error [" + ErrorNum.ToString() + "]";
						return false;
					}
				}
			}
			catch (Exception Exc)
			{
				// The catch resets the out values that the try may have left unassigned. ErrorNum
				// keeps whatever value it had when the exception was thrown.
				status = "Exception by veriy mail envelope [" + Exc.Message + "]";

				certificates = null;
				data = null;
				HashAlgorithm = 0;
				SigningTime = DateTime.MinValue;
				return false;
			}
		}

		/// <summary>
		/// Collects the certificates whose subject e-mail matches the address and which have a
		/// private key. The current user's personal store is searched first and Temporaries second,
		/// so Windows store matches come first in the result. A certificate present in both stores
		/// appears twice. When nothing matches, an empty array is returned, not null.
		/// </summary>
		private static Telvovio.Security.Service.GCertificate[] SearchCertByMail(String MailAddress)
		{
			//Cert for decript
			Telvovio.Security.Service.GCertificate[] certS = new Telvovio.Security.Service.GCertificate[0];
			Telvovio.Security.Service.GCertStore store = new Telvovio.Security.Service.GCertStore();
			Telvovio.Security.Service.GCertificate[] certsWin = null;
			Telvovio.Security.Service.GCertificate[] certsFile = null;
			//Search cert from Windows cert store
			try
			{
				certsWin = store.GetAllCertFromStore(Telvovio.General.ApplicationInterface.GCertStoreStorageAccessType.msCurrentUser_My, Telvovio.General.ApplicationInterface.GCertStoreIdEnum.Unknown);
			}
			catch
			{
				// A failing store read counts as an empty store, so the other store is still
				// searched.
				certsWin = null;
			}
			//Search cert from file cert store
			try
			{
				certsFile = store.GetAllCertFromStore(Telvovio.General.ApplicationInterface.GCertStoreStorageAccessType.Temporaries, Telvovio.General.ApplicationInterface.GCertStoreIdEnum.Unknown);
			}
			catch
			{
				certsFile = null;
			}
			//Add findet certs - Windows cert store storage
			if (certsWin != null)
			{
				for (int i = 0; i < certsWin.Length; i++)
				{
					if ((certsWin[i].SubjectEMail.Trim().ToUpper() == MailAddress.Trim().ToUpper()) && certsWin[i].HasPrivateKey)
					{
						// The array grows by one slot for each match, which keeps certS exactly as
						// long as the number of matches.
						Array.Resize<Telvovio.Security.Service.GCertificate>(ref certS, certS.Length + 1);
						certS[certS.Length - 1] = certsWin[i];
					}
				}
			}
			//Add findet certs - File cert store storage
			if (certsFile != null)
			{
				for (int i = 0; i < certsFile.Length; i++)
				{
					if ((certsFile[i].SubjectEMail.Trim().ToUpper() == MailAddress.Trim().ToUpper()) && certsFile[i].HasPrivateKey)
					{
						Array.Resize<Telvovio.Security.Service.GCertificate>(ref certS, certS.Length + 1);
						certS[certS.Length - 1] = certsFile[i];
					}
				}
			}

			return certS;
		}

		/// <summary>
		/// Tries each certificate in array order and stops at the first one that decrypts. With an
		/// empty array it returns false with empty ErrorText. If every attempt fails, ErrorText and
		/// DecryptedData come from the last attempt.
		/// </summary>
		public static Boolean DecriptEnvelope(byte[] EncriptedData, Telvovio.Security.Service.GCertificate[] certS,
			out Byte[] DecryptedData, out String ErrorText, out Telvovio.Security.Service.GCertificate DecriptCert)
		{
			DecryptedData = null;
			Int32 ErrorNum = 0;
			ErrorText = "";
			bool ret = false;
			DecriptCert = null;
			Telvovio.Security.Service.GCrypSupport Cryp = new Telvovio.Security.Service.GCrypSupport(null);
			for (int i = 0; i < certS.Length; i++)
			{
				DecryptedData = null;
				ErrorNum = 0;
				ErrorText = "";
				if (Cryp.Decrypt(EncriptedData, certS[i], out DecryptedData, out ErrorNum, out ErrorText))
				{
					DecriptCert = certS[i];
					ret = true;
					break;
				}
			}
			return ret;
		}

		///<summary>Verify of mail signature</summary>
		public static Boolean VerifySignature(byte[] signeddata, byte[] signature, Boolean ReturnAllCerts,
			out DateTime SigningDate, out Telvovio.Security.Service.GCertificate[] certificates, out Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum HashAlgorithm, out String ErrorText)
		{
			HashAlgorithm = 0;
			certificates = null;

			try
			{
				Byte[] UnSignedData;
				Telvovio.Security.Service.GTimeStampInfo[] TimeStamps;
				Int32 ErrorNum;
				Telvovio.Security.Service.GSignature sign = new Telvovio.Security.Service.GSignature();
				// The separate signature with a false flag checks a detached signature over
				// signeddata. UnSignedData and TimeStamps are filled but not returned.
				if (sign.Verify(signeddata, signature, false, ReturnAllCerts,
					out UnSignedData, out certificates, out TimeStamps, out HashAlgorithm, out SigningDate, out ErrorNum))
				{
					//Uspesne overem podpis odchozi zpravy	
					ErrorText = "";
					return true;
				}
				else
				{
					//Try trimm 
					Byte[] newData = GArrays.RTrim(signeddata);
					Boolean ret = (sign.Verify(newData, signature, false, ReturnAllCerts, out UnSignedData, out certificates, out TimeStamps, out HashAlgorithm, out SigningDate, out ErrorNum));
					if (ret)
					{
						//Uspesne overem podpis odchozi zpravy	
						ErrorText = "";
						return true;
					}
					else
					{
						ErrorText = "Veriy mail signature error [" + ErrorNum.ToString() + "]";
						return false;
					}
				}

			}
			catch (Exception Exc)
			{
				// SigningDate is set only here because Verify assigns it on the normal paths.
				// certificates keeps the value Verify set before the exception, or the null from
				// the start.
				SigningDate = DateTime.MinValue;
				ErrorText = "Exception by veriy mail signature [" + Exc.Message + "]";
				HashAlgorithm = 0;
				return false;
			}
		}
    }
}
