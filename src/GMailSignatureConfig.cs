/*
 * Holds the settings for signing outgoing mail: whether to sign, the certificate id and
 * fingerprint, store access, store and hash algorithm. The values are either set directly through
 * properties or read from a GDnpParamsClass parameter set. The reading constructor parses the text
 * parameters into enums through three helpers that fall back to their defaults on any parse
 * failure. GetDebugString formats all values for logging, and SendMail reads DoSignMail, the
 * certificate fields, HashAlg and UseNetCriptography from an instance.
 */
using System;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using Telvovio.Security.Service;

namespace Telvovio.Support.Mail
{
   public class GMailSignatureConfig
   {
      /// <summary>
      /// Leaves every property at its initializer value: no signing, empty certificate strings,
      /// Read access, MyStore and Sha256.
      /// </summary>
      public GMailSignatureConfig()
      {
      }

      /// <summary>
      /// konstruktor pro aktualni sablony se strukturou dnp_param
      /// </summary>
      /// <param name="DnpParamsClass">trida dnp_params</param>
      public GMailSignatureConfig(GDnpParamsClass DnpParamsClass)
      {
         // Only an integer value of exactly 1 turns signing on; a missing parameter defaults to 0,
         // and a value such as 2 also leaves signing off.
         DoSignMail = DnpParamsClass.GetParameterInt("C_SND_ADDSIGNATURE", 0) == 1;

         // UseNetCriptography and CertificateInfo are not read from parameters, so they keep their
         // initializer values.
         CertId = DnpParamsClass.GetParameter("C_SND_CERT_ID", "");
         CertFingerPrint = DnpParamsClass.GetParameter("C_SND_CERT_TPRINT", "");
         StorageAccess = GetStAcc(DnpParamsClass.GetParameter("C_SND_CERT_STOREACCESS", ""));
         StoreId = GetStId(DnpParamsClass.GetParameter("C_SND_CERT_STOREID", ""));
         HashAlg = GetHash(DnpParamsClass.GetParameter("C_SND_SGNHASH", ""));
      }

      /// <summary>
      /// vraci popis nastaveni pro ladeni
      /// </summary>
      /// <returns></returns>
      public string GetDebugString()
      {
         // Each line ends in CRLF, and null strings are shown as <NULL> instead of failing.
         return
            "DoSignMail = " + DoSignMail + "\r\n" +
            "CertId = " + (CertId == null ? "<NULL>" : CertId) + "\r\n" +
            "CertFingerPrint = " + (CertFingerPrint == null ? "<NULL>" : CertFingerPrint) + "\r\n" +
            "StorageAccess = " + StorageAccess + "\r\n" +
            "StoreId = " + StoreId + "\r\n" +
            "HashAlg = " + HashAlg + "\r\n" +
            "UseNetCriptography = " + UseNetCriptography + "\r\n" +
            "CertificateInfo = " + (CertificateInfo == null ? "<NULL>" : CertificateInfo) + "\r\n";
      }


      /// <summary>
      /// bere hodnotu z param nastaveni, pouzivane jednak v serveru tak v klientu modulu.
      /// </summary>
      private Telvovio.Security.Service.GCertStore.StorageAccessType GetStAcc(string strvalue)
      {
         // Any value that Enum.Parse rejects, including the empty default from the parameter
         // lookup, lands in the catch and yields Read.
         GCertStore.StorageAccessType accessType = GCertStore.StorageAccessType.Read;
         try
         {
            accessType = (GCertStore.StorageAccessType)Enum.Parse(typeof(GCertStoreStorageAccessType), strvalue);
         }
         catch
         {
            accessType = GCertStore.StorageAccessType.Read;
         }
         return accessType;
      }
      private Telvovio.Security.Service.GCertStore.StoreIdEnum GetStId (string strvalue)
      {
         // Same fallback scheme as GetStAcc, with MyStore as the default.
         GCertStore.StoreIdEnum storeId = GCertStore.StoreIdEnum.MyStore;
         try
         {
            storeId = (GCertStore.StoreIdEnum)Enum.Parse(typeof(GCertStoreIdEnum), strvalue);
         }
         catch
         {
            storeId = GCertStore.StoreIdEnum.MyStore;
         }
         return storeId;
      }
      private Telvovio.Security.Service.GSecServiceCommon.HashAlgEnum GetHash (string strvalue)
      {
         // Same fallback scheme as GetStAcc, with Sha256 as the default.
         GSecServiceCommon.HashAlgEnum signatureType = GSecServiceCommon.HashAlgEnum.Sha256;
         try
         {
            signatureType = (GSecServiceCommon.HashAlgEnum)Enum.Parse(typeof(GHashAlgEnum), strvalue);
         }
         catch
         {
            signatureType = GSecServiceCommon.HashAlgEnum.Sha256;
         }
         return signatureType;
      }


      /// <summary>
      /// These initializers run before either constructor body, so they are the values seen by the
      /// parameterless constructor and by any property the reading constructor does not assign.
      /// </summary>
      public string CertId { get; set; } = string.Empty;
      public GCertStore.StorageAccessType StorageAccess { get; set; } = GCertStore.StorageAccessType.Read;
      public GCertStore.StoreIdEnum StoreId { get; set; } = GCertStore.StoreIdEnum.MyStore;
      public string CertFingerPrint { get; set; } = string.Empty;
      public GSecServiceCommon.HashAlgEnum HashAlg { get; set; } = GSecServiceCommon.HashAlgEnum.Sha256;
      public bool UseNetCriptography { get; set; } = false;
      public string CertificateInfo { get; set; } = string.Empty;
      public bool DoSignMail { get; set; } = false;
   }
}
