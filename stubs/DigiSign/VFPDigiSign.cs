// Stand-in for the signing component that eDriver uses (DigiSign.VFPDigiSign): only the members
// that Program.cs calls. It signs for real with PdfPig (finding the text) and iTextSharp.LGPLv2.Core
// (PKCS#7 detached, SHA-256), with a certificate from the current user's personal store.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;
using UglyToad.PdfPig.Core;

namespace DigiSign
{
    public class VFPDigiSign
    {
        const float Width = 150, Height = 50;

        public string KEY { get; set; }
        public string CertificateName { get; set; }
        public string SearchString { get; set; }
        public string Contact { get; set; }
        public string Location { get; set; }
        public float PosX { get; set; }
        public float PosY { get; set; }
        public string ImageFilePath { get; set; }
        public bool IsSignVisible { get; set; }
        public bool IsFirstPageOnly { get; set; }
        public bool StampAllPages { get; set; }
        public bool IsOpenAfterSinged { get; set; }

        /// <summary>
        /// Signs source into destination at SearchString: on the first page that holds it when
        /// IsFirstPageOnly, else on the last; when StampAllPages, every such page shows the
        /// appearance.
        /// </summary>
        public void Sign(string source, string destination)
        {
            X509Certificate2 certificate = FindCertificate();
            Dictionary<int, PdfPoint> found = FindText(source);

            var reader = new PdfReader(source);
            int page = IsFirstPageOnly ? 1 : reader.NumberOfPages;
            PdfPoint at = new PdfPoint(0, 0);
            if (found.Count > 0)
            {
                page = IsFirstPageOnly ? found.Keys.Min() : found.Keys.Max();
                at = found[page];
            }

            using (var output = new FileStream(destination, FileMode.Create))
            {
                PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0');
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                var chain = new[] { DotNetUtilities.FromX509Certificate(certificate) };
                appearance.SetCrypto(null, chain, null, null);
                appearance.Contact = Contact;
                appearance.Location = Location;
                appearance.SignDate = DateTime.Now;
                if (IsSignVisible)
                {
                    if (!string.IsNullOrEmpty(ImageFilePath))
                    {
                        appearance.SignatureGraphic = iTextSharp.text.Image.GetInstance(ImageFilePath);
                        appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    }
                    appearance.SetVisibleSignature(RectangleAt(at), page, null);
                    if (StampAllPages)
                    {
                        PdfTemplate stamp = appearance.GetAppearance();
                        foreach (var other in found.Where(f => f.Key != page))
                        {
                            var rectangle = RectangleAt(other.Value);
                            stamper.GetOverContent(other.Key).AddTemplate(stamp, rectangle.Left, rectangle.Bottom);
                        }
                    }
                }

                var signature = new X509Certificate2Signature(certificate, "SHA-256");
                MakeSignature.SignDetached(appearance, signature, chain, null, null, null, 0, CryptoStandard.Cms);
            }

            if (IsOpenAfterSinged)
                Process.Start(destination);
        }

        iTextSharp.text.Rectangle RectangleAt(PdfPoint text)
        {
            float x = (float)text.X + PosX, y = (float)text.Y + PosY;
            return new iTextSharp.text.Rectangle(x, y, x + Width, y + Height);
        }

        X509Certificate2 FindCertificate()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2 certificate = store.Certificates.Cast<X509Certificate2>()
                    .FirstOrDefault(c => c.HasPrivateKey && c.Subject.IndexOf(CertificateName ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
                if (certificate == null)
                    throw new InvalidOperationException("Certificate '" + CertificateName + "' with a private key is not in the personal certificate store.");
                return certificate;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Page number to the base line start of SearchString on that page. Letters are matched
        /// with whitespace dropped, as a PDF may split the text into several words.
        /// </summary>
        Dictionary<int, PdfPoint> FindText(string source)
        {
            var found = new Dictionary<int, PdfPoint>();
            string wanted = new string((SearchString ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (wanted.Length == 0)
                return found;
            using (var document = UglyToad.PdfPig.PdfDocument.Open(source))
            {
                foreach (var page in document.GetPages())
                {
                    var letters = page.Letters.Where(l => !string.IsNullOrWhiteSpace(l.Value)).ToList();
                    int index = string.Concat(letters.Select(l => l.Value)).IndexOf(wanted, StringComparison.Ordinal);
                    if (index >= 0)
                        found[page.Number] = letters[index].StartBaseLine;
                }
            }
            return found;
        }
    }
}
