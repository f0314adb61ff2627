/*
 * Exercises S/MIME signing, verification and decryption of mail that GMailSender sends and
 * GMimeDecoder parses back. The constructor issues a signing certificate and one from an unrelated
 * authority and adds both to the current user's My store, where signature configs find them by
 * thumbprint or serial number; Dispose removes them again. Each test sends through a local
 * TestSmtpServer, the ExMapi test store or a hand-built message, then decodes the captured data
 * and checks MailSignature or the parameters that ParseReceiveMail fills.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Telvovio.General;
using Telvovio.Security.Service;
using Xunit;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>S/MIME with certificates made here, kept in the current user's My store while the tests run.</summary>
    [Collection("Host services")]
    public class SigningTests : IDisposable
    {
        private static readonly IGSessionInfo Session = new GStandaloneSessionInfo();
        /// <summary>
        /// Eight hex digits of a new Guid in "N" format make the address unique, and xUnit builds a
        /// new instance for each test, so each test signs for its own address.
        /// </summary>
        private readonly string email = "signer-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.cz";
        private readonly X509Certificate2 signer, untrusted;

        public SigningTests()
        {
            signer = TestCertificates.Issue("CN=Signer, E=" + email, email, false);
            // Its authority is created right here and never added to a store, so chain validation
            // of this certificate is expected to fail later.
            untrusted = TestCertificates.Issue("CN=Stranger, E=stranger@example.cz", "stranger@example.cz", false, TestCertificates.CreateAuthority("CN=Unknown CA"));
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // Add and Remove both need the store opened for writing.
            store.Open(OpenFlags.ReadWrite);
            store.Add(signer);
            store.Add(untrusted);
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, whether it failed or not, so neither
            // certificate stays in the user's store.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(signer);
            store.Remove(untrusted);
        }

        /// <summary>
        /// The From address is the certificate's own address, and the mail carries text, HTML and
        /// one attachment, each of which is checked again after decoding.
        /// </summary>
        private GMimeBuilder Mail()
        {
            var addresses = new GAddressList();
            addresses.AddFromAddress("Podepisující", email);
            addresses.AddToAddress("", "beta@example.cz");
            return GMimeBuildSupport.BuildMail(addresses, "Podepsáno", "Text ěščř", "<p>HTML</p>", new[] { MimeBuildTests.TempFile("a.txt", "příloha") });
        }

        private static GMimeDecoder Received(TestSmtpServer server, int index) => new GMimeDecoder(server.Mails[index].Data);

        [Fact]
        public void SignedMail_IsSentOverSmtpAndVerifiedWhenReceived()
        {
            using var server = new TestSmtpServer();
            var config = new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.SMTP) { Server = "localhost", Port = server.Port, User = server.User, Password = server.Password };
            // Two lookups are compared: by thumbprint with SHA-256, and by serial number with
            // SHA-384 and UseNetCriptography set.
            var byThumbprint = new GMailSignatureConfig { DoSignMail = true, CertFingerPrint = signer.Thumbprint, HashAlg = GSecServiceCommon.HashAlgEnum.Sha256 };
            var byIdWithNet = new GMailSignatureConfig { DoSignMail = true, CertId = signer.SerialNumber, HashAlg = GSecServiceCommon.HashAlgEnum.Sha384, UseNetCriptography = true };

            GMailSender.SendMail(Mail(), config, byThumbprint, Session);
            GMailSender.SendMail(Mail(), config, byIdWithNet, Session);

            // Mail 0 came from byThumbprint and must report Sha256; mail 1 came from byIdWithNet
            // and must report Sha384.
            foreach (var (decoder, hash) in new[] { (Received(server, 0), GSecServiceCommon.HashAlgEnum.Sha256), (Received(server, 1), GSecServiceCommon.HashAlgEnum.Sha384) })
            {
                Assert.True(decoder.MailSignature.IsSignedMail);
                Assert.True(decoder.MailSignature.VerifyStatus, decoder.MailSignature.VerifyStatusText);
                Assert.Equal(hash, decoder.MailSignature.HashAlgorithm);
                // Assert.Single also proves that the signature carries exactly one certificate.
                Assert.Equal(signer.Thumbprint, Assert.Single(decoder.MailSignature.Certificates).Thumbprint);
                var parts = decoder.MailParts.Cast<GPart>().ToList();
                Assert.Equal("Text ěščř", parts.Single(p => p.PartHeaders.ContentString == "text/plain").StringData);
                Assert.Equal("příloha", Encoding.UTF8.GetString(parts.Single(p => p.PartName == "a.txt").Data));
            }
            // Built without sending, a signed mail's top-level type is multipart/signed, unlike
            // the .p7m envelope that the ExMapi test receives.
            Assert.StartsWith("multipart/signed", GMailSender.BuildMail(Mail(), byThumbprint).AllPartsHeaders.ContentString);

            // Alters one base64 character of a body in the first captured mail and leaves the
            // signature part as it was.
            string tampered = server.Mails[0].Data.Replace("Content-Transfer-Encoding: base64\r\n\r\nVGV4dCDsuej4", "Content-Transfer-Encoding: base64\r\n\r\nVGV4dCDsuej5");
            // Replace returns its input unchanged when the pattern is absent, so this check ties
            // the failed verification below to the altered character.
            Assert.NotEqual(server.Mails[0].Data, tampered);
            var forged = new GMimeDecoder(tampered);
            Assert.True(forged.MailSignature.IsSignedMail);
            Assert.False(forged.MailSignature.VerifyStatus);

            // XOAuth SMTP signs as SMTP does.
            var oauth = new GOAuthStandIn();
            var system = new GSystemConfigurationStandIn();
            GComponentCatalog.Register<IGSystemConfiguration>(system);
            // The same oauth object is registered both as the OAuth runtime and as the token
            // provider factory, next to the system configuration.
            GComponentCatalog.Register<IGOAuthRuntime>(oauth);
            GComponentCatalog.Register<IGOAuthTokenProviderFactory>(oauth);
            using (var tlsServer = new TestSmtpServer { ImplicitTls = TestCertificates.Server, Token = oauth.Token("profile1") })
            {
                // The XOAuth sender config carries no server or port, so the test supplies them
                // through these system parameters.
                system.SetSystemParameter("gin_gms_xoauth_smtp_server", "localhost");
                system.SetSystemParameter("gin_gms_xoauth_smtp_port", tlsServer.Port.ToString());
                GMailSender.SendMail(Mail(), new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.XOAuth_Microsoft_Device, "profile1") { User = tlsServer.User }, byThumbprint, Session);
                Assert.True(Received(tlsServer, 0).MailSignature.VerifyStatus);
            }

            // This is a fixed thumbprint that was not taken from either created certificate, so
            // signing fails and only the generic message surfaces.
            var missing = new GMailSignatureConfig { DoSignMail = true, CertFingerPrint = "00112233445566778899AABBCCDDEEFF00112233" };
            var ex = Assert.Throws<Exception>(() => GMailSender.SendMail(Mail(), config, missing, Session));
            Assert.Equal("Error creating EMail signature", ex.Message);
        }

        [Fact]
        public void ExMapi_SendsTheSignedEnvelopeWhichVerifiesAndDecodes()
        {
            using var store = new TestMapiStore();
            string a = store.AddProfile("secret"), b = store.AddProfile("secret");
            var addresses = new GAddressList();
            addresses.AddFromAddress("", TestMapiStore.Address(a));
            addresses.AddToAddress("", TestMapiStore.Address(b));
            // Empty HTML and a null file list, cast to pick the string[] overload, mean the body
            // text alone is expected back from the envelope.
            GMimeBuilder mime = GMimeBuildSupport.BuildMail(addresses, "Obálka", "Text obálky", "", (string[])null);
            var config = new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.ExMapi) { MapiProfile = a, Password = "secret" };

            GMailSender.SendMail(mime, config, new GMailSignatureConfig { DoSignMail = true, CertId = signer.SerialNumber }, Session);

            using IGReceiver inbox = GReceiveSupport.CreateReceiver(GReceiveSupport.ReceverTypeEnum.ExMapi, "", 0, "", "secret", b, false, false);
            inbox.Connect();
            // ExMapi delivers the signed mail with the envelope as its second part, a .p7m
            // attachment.
            GPart envelope = inbox[0].MailParts[1];
            Assert.EndsWith(".p7m", envelope.PartName);
            string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".p7m");
            envelope.SaveToFile(saved);
            // Rewraps the saved bytes as application/pkcs7-mime signed-data, with base64 broken
            // into 76-character lines, so the decoder meets the opaque-signed form.
            string smime = "To: beta@example.cz\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data; name=smime.p7m\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                + Convert.ToBase64String(File.ReadAllBytes(saved), Base64FormattingOptions.InsertLineBreaks) + "\r\n";

            var decoder = new GMimeDecoder(smime);

            // Opaque signing is reported as SignedEnvelope, verified, and unwrapped to the inner
            // text.
            Assert.Equal(GMailSignature.MailSignatureTypeEnum.SignedEnvelope, decoder.MailSignature.MailSignatureType);
            Assert.True(decoder.MailSignature.VerifyStatus);
            Assert.Equal(signer.Thumbprint, decoder.MailSignature.Certificates[0].Thumbprint);
            Assert.Equal("Text obálky", decoder.MailParts[0].StringData);
        }

        [Fact]
        public void EncryptedMail_IsDecryptedWithTheKeyOfTheStore()
        {
            byte[] inner = Encoding.ASCII.GetBytes("Content-Type: text/plain; charset=us-ascii\r\n\r\nSecret text\r\n");
            var cms = new EnvelopedCms(new ContentInfo(inner));
            // RawData carries only the certificate, so encryption uses the public key; decryption
            // needs the private key, which the decoder must find through the store.
            cms.Encrypt(new CmsRecipient(X509CertificateLoader.LoadCertificate(signer.RawData)));
            string mail = "To: " + email + "\r\nSubject: Tajné\r\nContent-Type: application/pkcs7-mime; smime-type=enveloped-data\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                + Convert.ToBase64String(cms.Encode(), Base64FormattingOptions.InsertLineBreaks) + "\r\n";

            var decoder = new GMimeDecoder(mail);

            Assert.True(decoder.MailSignature.IsCriptedMail);
            Assert.Equal(signer.Thumbprint, decoder.MailSignature.DecriptCert.Thumbprint);
            Assert.Equal("Secret text", decoder.MailParts[0].StringData);
        }

        [Fact]
        public void DefaultHash_SignsWithTheMicalgDigestAndParametersGiveTheValidatedCertificates()
        {
            using var server = new TestSmtpServer();
            var config = new GMailSenderConfig(GMailSenderConfig.SenderTypeEnum.SMTP) { Server = "localhost", Port = server.Port };
            // Signing is described by parameters, with the hash given as the string "undefined";
            // the asserts below expect SHA-1 as the result.
            var undefinedHash = new GDnpParamsClass();
            undefinedHash.AddParam(GPrm.C_SND_ADDSIGNATURE, "1");
            undefinedHash.AddParam(GPrm.C_SND_CERT_TPRINT, signer.Thumbprint);
            undefinedHash.AddParam(GPrm.C_SND_SGNHASH, "undefined");
            GMailSender.SendMail(Mail(), config, new GMailSignatureConfig(undefinedHash), Session);
            GMailSender.SendMail(Mail(), config, new GMailSignatureConfig { DoSignMail = true, CertFingerPrint = untrusted.Thumbprint }, Session);

            Assert.Contains("micalg=SHA1", server.Mails[0].Data);
            Assert.Equal(GSecServiceCommon.HashAlgEnum.Sha1, Received(server, 0).MailSignature.HashAlgorithm);

            var dnp = new GDnpParamsClass();
            // Revocation checking is off, so the chain check needs no online lookup.
            dnp.AddParam(GPrm.C_COM_DOVALIDATECERT, "1");
            dnp.AddParam(GPrm.C_COM_CERTREVOCMODE, ((int)X509RevocationMode.NoCheck).ToString());
            dnp.ParseReceiveMail(Received(server, 0));
            Assert.Equal(("1", "1", "1"), (dnp.GetParameter(GPrm.C_REC_SIGNEDMAIL, ""), dnp.GetParameter(GPrm.C_REC_VALIDSIGNATURE, ""), dnp.GetParameter(GPrm.C_REC_CERTCOUNT, "")));
            // The fields are pipe-separated: status, serial number, subject, issuer, validity
            // dates as dd.MM.yyyy, and thumbprint; the signer's status is VALID.
            Assert.Equal(string.Join("|", "VALID", signer.SerialNumber, signer.Subject, signer.Issuer, signer.NotBefore.ToString("dd.MM.yyyy"), signer.NotAfter.ToString("dd.MM.yyyy"), signer.Thumbprint),
                dnp.GetParameter(GPrm.C_REC_CERTI_INFO, 0, ""));

            dnp.ParseReceiveMail(Received(server, 1));
            // The stranger's chain fails validation, so the status starts with ERROR[ while its
            // thumbprint still follows a pipe.
            Assert.StartsWith("ERROR[", dnp.GetParameter(GPrm.C_REC_CERTI_INFO, 0, ""));
            Assert.Contains("|" + untrusted.Thumbprint, dnp.GetParameter(GPrm.C_REC_CERTI_INFO, 0, ""));

            // Parsing again with validation switched off must report UNKNOWN and the serial number
            // instead of an error.
            dnp.AddParam(GPrm.C_COM_DOVALIDATECERT, "0");
            dnp.ParseReceiveMail(Received(server, 1));
            Assert.StartsWith("UNKNOWN|" + untrusted.SerialNumber + "|", dnp.GetParameter(GPrm.C_REC_CERTI_INFO, 0, ""));
        }
    }
}
