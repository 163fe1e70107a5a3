using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PatentWaiter.Tests
{
    public class PdfExtensionsTests
    {
        [Fact]
        public void ExtractText_YieldsTheStringsOfTjAndTjArraysInOrder()
        {
            var document = new PdfDocument();
            PdfPage page = document.AddPage();
            page.Contents.AppendContent().CreateStream(
                Encoding.ASCII.GetBytes("BT /F1 12 Tf 72 720 Td (EP1000000) Tj [(A) -120 (1)] TJ 0 -14 Td 4 w ET"));
            var stream = new MemoryStream();
            document.Save(stream, false);

            // Read back the way ExtractWindow opens a PDF file.
            using (PdfDocument read = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(new[] { "EP1000000", "A", "1" }, read.Pages[0].ExtractText().ToArray());
            }
        }
    }
}
