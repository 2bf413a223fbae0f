/*
 * Checks how the zone selector turns scanned images, PDFs and text documents into JPEG validation
 * pages at each export quality. Fixture files are written into the batch folder, which Batches
 * provides and deletes on Dispose. Every output is named from a prefix such as "scan_vc_",
 * followed by the page index and ".jpg". Most tests call the shared selector directly, while the
 * last one drives the whole activity through batches.Run and counts the pages written for each
 * medium.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CEActZoneSelection.Settings;
using CECommon.Structures;
using ImageMagick;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace CEActZoneSelection.Tests
{
    public class ValidationPageTests : IDisposable
    {
        private readonly Batches batches = new Batches();
        /// <summary>
        /// The selector is built with a progress sink the tests never read and a token that never
        /// cancels, so every conversion runs to completion.
        /// </summary>
        private readonly ZoneSelector selector = new ZoneSelector(new Progress<ProgressMessage>(), 7, CancellationToken.None);

        public void Dispose() => batches.Dispose();

        /// <summary>
        /// Every path a test writes or expects lies in the per-test batch folder. Expected file
        /// names are built with the same Out call so they compare equal to the returned ones.
        /// </summary>
        private string Out(string name) => Path.Combine(batches.Folder, name);

        /// <summary>A PDF of A4 pages, each with the text given, or with one embedded image when the text is null.</summary>
        private string Pdf(string name, params string[] pages)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var text in pages)
            {
                var page = builder.AddPage(PageSize.A4);
                if (text != null)
                {
                    page.AddText(text, 12, new PdfPoint(50, 700), font);
                }
                else
                {
                    using var image = new MagickImage(MagickColors.Red, 320, 240);
                    // The rectangle spans 320 by 240 points, the same as the image's pixel size.
                    // GenerateHighQualityImage is later expected to keep that size.
                    page.AddPng(image.ToByteArray(MagickFormat.Png), new PdfRectangle(50, 400, 370, 640));
                }
            }
            File.WriteAllBytes(Out(name), builder.Build());
            return Out(name);
        }

        [Fact]
        public void ConvertImageToJpgGivesAPageForEachFrameOfATiff()
        {
            using (var frames = new MagickImageCollection())
            {
                frames.Add(new MagickImage(MagickColors.White, 100, 150));
                frames.Add(new MagickImage(MagickColors.Black, 100, 150));
                frames.Write(Out("scan.tif"));
            }

            var pages = selector.ConvertImageToJpg(ValidationExportQuality.High, Out("scan.tif"), Out("scan_vc_"));

            // Each page file is named prefix plus zero-based frame index plus ".jpg", and
            // PageIndex matches the frame. The two-frame TIFF therefore gives scan_vc_0.jpg and
            // scan_vc_1.jpg.
            Assert.Equal(new[] { (Out("scan_vc_0.jpg"), 0), (Out("scan_vc_1.jpg"), 1) }, pages.Select(p => (p.FileName, p.PageIndex)));
            Assert.Equal(MagickFormat.Jpeg, MagickImageInfo.ReadCollection(Out("scan_vc_1.jpg")).Single().Format);
        }

        [Theory]
        [InlineData(ValidationExportQuality.High, 100, 80)]
        [InlineData(ValidationExportQuality.Normal, 200, 50)]
        [InlineData(ValidationExportQuality.Low, 200, 10)]
        public void ConvertImageToJpgUsesTheQualitySettings(ValidationExportQuality quality, int width, int jpegQuality)
        {
            // The source is 100 pixels square at 100 dpi. High keeps it at 100 pixels with JPEG
            // quality 80, while Normal and Low come out 200 pixels wide with qualities 50 and 10.
            using (var image = new MagickImage(MagickColors.Gray, 100, 100) { Density = new Density(100, 100, DensityUnit.PixelsPerInch) })
            {
                image.Write(Out("page.tif"));
            }

            selector.ConvertImageToJpg(quality, Out("page.tif"), Out("page_vc_"));

            using var result = new MagickImage(Out("page_vc_0.jpg"));
            Assert.Equal(((uint)width, (uint)jpegQuality), (result.Width, result.Quality));
        }

        [Fact]
        public void ConvertImageToJpgWrapsAnUnreadableFile()
        {
            File.WriteAllText(Out("broken.png"), "not an image");

            // An unreadable image surfaces as a plain Exception whose message names the file and
            // adds the underlying error after " : ".
            var error = Assert.Throws<Exception>(() => selector.ConvertImageToJpg(ValidationExportQuality.High, Out("broken.png"), Out("broken_vc_")));

            Assert.StartsWith("Error generating validation export file for 'broken.png' : ", error.Message);
        }

        [Theory]
        [InlineData(ValidationExportQuality.High, 2480)]
        [InlineData(ValidationExportQuality.Normal, 1654)]
        [InlineData(ValidationExportQuality.Low, 1240)]
        public void ConvertPdfToJpgRendersEachPageAtTheQualityResolution(ValidationExportQuality quality, int width)
        {
            var pages = selector.ConvertPdfToJpg(quality, Pdf("two.pdf", "first", "second"), Out("two_vc_"));

            Assert.Equal(new[] { 0, 1 }, pages.Select(p => p.PageIndex));
            using var image = new MagickImage(pages[1].FileName);
            Assert.Equal(MagickFormat.Jpeg, image.Format);
            // A4 is 595 points, about 8.26 inches, wide, so 2480, 1654 and 1240 pixels are roughly
            // 300, 200 and 150 dpi. The range allows two pixels either way for rounding.
            Assert.InRange((int)image.Width, width - 2, width + 2);
        }

        [Fact]
        public void ConvertPdfToJpgGivesUpOnABrokenFile()
        {
            File.WriteAllText(Out("broken.pdf"), "%PDF-1.4 nothing more");

            var error = Assert.Throws<Exception>(() => selector.ConvertPdfToJpg(ValidationExportQuality.Normal, Out("broken.pdf"), Out("broken_vc_")));

            // A broken PDF fails with exactly this message and no underlying error appended,
            // unlike the image path.
            Assert.Equal("Error generating validation export file for 'broken.pdf'", error.Message);
        }

        [Fact]
        public void GenerateHighQualityImageSavesALoneImageAndRendersOtherPages()
        {
            // Page 0 holds only an embedded image and page 1 only text.
            string pdf = Pdf("mixed.pdf", null, "text");

            string imageFile = selector.GenerateHighQualityImage(pdf, Out("mixed_vc_"), 0);
            string textFile = selector.GenerateHighQualityImage(pdf, Out("mixed_vc_"), 1);

            // The lone image is saved at its own 320 by 240 pixels. The text page is rendered at
            // the Normal width of about 1654 pixels.
            Assert.Equal(Out("mixed_vc_0.jpg"), imageFile);
            using (var image = new MagickImage(imageFile))
            {
                Assert.Equal((MagickFormat.Jpeg, 320u, 240u), (image.Format, image.Width, image.Height));
            }
            using (var page = new MagickImage(textFile))
            {
                Assert.Equal(MagickFormat.Jpeg, page.Format);
                Assert.InRange(page.Width, 1652u, 1656u);
            }
        }

        [Fact]
        public void ExportMakesValidationPagesOfPdfTiffAndTextDocuments()
        {
            // The documents the process comes with are dropped, so only the three added below are
            // exported.
            var process = batches.Process(new Word[0]);
            process.Documents.Clear();
            Pdf("letter.pdf", "one", "two");
            using (var frames = new MagickImageCollection { new MagickImage(MagickColors.White, 50, 50), new MagickImage(MagickColors.White, 50, 50) })
            {
                frames.Write(Out("scan.tiff"));
            }
            File.WriteAllText(Out("notes.txt"), "a note");
            foreach (var name in new[] { "letter.pdf", "scan.tiff", "notes.txt" })
            {
                process.Documents.Add(new WorkflowDocument() { Media = { new WorkflowMedia() { FileName = Out(name) } }, ExtractionResults = new ExtractionResults() });
            }
            var settings = batches.Settings();
            settings.ConfirmType = ValidationConfirmTypes.ZoneSelectionDocument;
            settings.ZoneSelectionContainerFieldName = null;
            settings.BWListsPath = null;

            batches.Run(process, settings);

            // The PDF and the two-frame TIFF each give two pages that exist on disk. The text file
            // gives one, rendered through a PDF written beside it as notes.txt.pdf.
            Assert.Equal(new[] { 2, 2, 1 }, process.Documents.Select(d => d.Media[0].ValidationPages.Count(p => File.Exists(p.FileName))));
            Assert.True(File.Exists(Out("notes.txt.pdf")));
        }
    }
}
