/*
 * Builds a three-page PDF once with iTextSharp and keeps it as Base64. Request wraps it in a PDF
 * message with the signing fields, and each fact sends it with Browser.Send. The facts then check
 * the reply, the files left in the temp folder, or pdfsig's report on the signature. The signing
 * facts rely on a certificate whose common name is Certificate being present with a private key in
 * the personal store.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace eDriver.Tests
{
    public class PdfTests
    {
        const string Certificate = "eDriver Test Signer";
        static readonly string Temp = Path.Combine(Browser.ExeFolder, "temp");
        /// <summary>
        /// Set once when the type initializes, so every fact sends the same bytes, and the unsigned
        /// fact can compare the saved file with them.
        /// </summary>
        static readonly string Document = Pdf();

        /// <summary>Three pages; the sign text on the first two.</summary>
        static string Pdf()
        {
            using (var stream = new MemoryStream())
            {
                var document = new Document();
                PdfWriter.GetInstance(document, stream);
                document.Open();
                // The sign text sits on pages 1 and 2 only, so the signed page tells a first-page
                // setting from a last-page one.
                foreach (var text in new[] { "Invoice 1 @Digital Sign@", "Invoice 2 @Digital Sign@", "Terms" })
                {
                    document.Add(new Paragraph(text));
                    document.NewPage();
                }
                document.Close();
                // MemoryStream.ToArray still works after closing the document has closed the
                // stream.
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Recreating the folder empty lets the later Single calls see only the files this fact
        /// produced.
        /// </summary>
        static void EmptyTemp()
        {
            if (Directory.Exists(Temp))
                Directory.Delete(Temp, true);
            Directory.CreateDirectory(Temp);
        }

        /// <summary>
        /// DocumentName holds a space, a cedilla, a slash and a dot; the unsigned fact expects the
        /// slash and dot turned into underscores in the saved name.
        /// </summary>
        static object Request(int withDigitalSign, string certificateName, string signType) => new
        {
            PrintType = "PDF",
            DocumentName = "Reçu INV/7.a",
            Data = Document,
            Port = "",
            WithDigitalSign = withDigitalSign,
            CertificateName = certificateName,
            CompanyName = "Valdaza Test",
            Location = "Pune",
            SignType = signType
        };

        [Fact]
        public void SignedPdfIsReturnedValidOnThePageTheSettingPicks()
        {
            // Sign type "pdf" asks for the signed bytes back in the reply's data field rather than
            // for printing.
            var reply = Browser.Send(Request(1, Certificate, "pdf"));
            Assert.Equal("#DONE#", (string)reply["msg"]);
            string signed = Path.Combine(Temp, "returned.pdf");
            File.WriteAllBytes(signed, Convert.FromBase64String((string)reply["data"]));

            string report = Browser.Run("pdfsig", signed);
            Assert.Contains("Signer Certificate Common Name: " + Certificate, report);
            Assert.Contains("Signature Validation: Signature is Valid.", report);
            var config = ConfigurationManager.OpenExeConfiguration(Path.Combine(Browser.ExeFolder, "eDriver.exe"));
            // A true setting expects the signature on page 2, the last page with the sign text;
            // false expects page 1.
            int page = Convert.ToBoolean(config.AppSettings.Settings["DigitalSignLastPage"].Value) ? 2 : 1;
            var fields = new PdfReader(signed).AcroFields;
            // The first element of GetFieldPositions is the page number of the field's first
            // widget.
            Assert.Equal(page, fields.GetFieldPositions(fields.GetSignatureNames()[0])[0]);
        }

        [Fact]
        public void UnknownCertificateRepliesWithTheSignersMessage()
        {
            var reply = Browser.Send(Request(1, "Nobody \"Such\"", "pdf"));
            Assert.Equal("Certificate 'Nobody \"Such\"' with a private key is not in the personal certificate store.", (string)reply["msg"]);
        }

        [Fact]
        public void SignedPdfForPrintIsSignedBeforePrinting()
        {
            EmptyTemp();
            Browser.Send(Request(1, Certificate, "print"));
            // Single fails if the signing step left no matching file or more than one.
            string signed = Directory.GetFiles(Temp, "*INV_7_a_*_Sign.pdf").Single();
            // The path is quoted because the cleaned name keeps the space from the document name.
            Assert.Contains("Signature is Valid.", Browser.Run("pdfsig", "\"" + signed + "\""));
        }

        [Fact]
        public void UnsignedPdfIsSavedUnderTheCleanedNameAndOldPdfsGo()
        {
            EmptyTemp();
            string old = Path.Combine(Temp, "old.pdf");
            File.WriteAllText(old, "%PDF-");
            // Both times are set six minutes back so the file counts as old whichever timestamp
            // the host checks.
            File.SetCreationTime(old, DateTime.Now.AddMinutes(-6));
            File.SetLastWriteTime(old, DateTime.Now.AddMinutes(-6));
            Browser.Send(Request(0, "", ""));
            Assert.False(File.Exists(old));
            string saved = Directory.GetFiles(Temp).Single();
            // Expects three digits before the cleaned name, and the bytes written unchanged, as
            // the next line checks.
            Assert.Matches(@"/[0-9]{3}Reçu INV_7_a-valdaZa\.pdf$", saved);
            Assert.Equal(Convert.FromBase64String(Document), File.ReadAllBytes(saved));
        }
    }
}
