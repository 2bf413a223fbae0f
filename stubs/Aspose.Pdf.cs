// Stand-in for Aspose.Pdf (a paid library that is not served): the members that the zone selection
// activity calls, handed on to PdfPig (pages, text, embedded images) and PDFtoImage (rendering).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ImageMagick;
using PDFtoImage;
using SkiaSharp;
using UglyToad.PdfPig.Content;

namespace Aspose.Pdf
{
    public class Document : IDisposable
    {
        internal readonly byte[] bytes;
        internal readonly UglyToad.PdfPig.PdfDocument pdf;

        public Document(string fileName)
        {
            bytes = File.ReadAllBytes(fileName);
            pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
            Pages = new PageCollection(this);
        }

        public PageCollection Pages { get; }

        public void Dispose()
        {
            pdf.Dispose();
        }
    }

    /// <summary>The pages of a document, numbered from 1.</summary>
    public class PageCollection : IEnumerable<Page>
    {
        private readonly Document document;

        internal PageCollection(Document document)
        {
            this.document = document;
        }

        public int Count => document.pdf.NumberOfPages;

        public Page this[int number] => new Page(document, number);

        public IEnumerator<Page> GetEnumerator()
        {
            for (int number = 1; number <= Count; number++)
                yield return this[number];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Page : IDisposable
    {
        internal readonly Document document;
        internal readonly int number;
        private readonly UglyToad.PdfPig.Content.Page page;
        private Resources resources;

        internal Page(Document document, int number)
        {
            this.document = document;
            this.number = number;
            page = document.pdf.GetPage(number);
        }

        /// <summary>Read when first asked for, so that a page that is only rendered never lists its images.</summary>
        public Resources Resources => resources ??= new Resources(page.GetImages().ToList());

        public void Accept(Text.TextFragmentAbsorber absorber)
        {
            absorber.Visit(string.Join(" ", page.GetWords().Select(w => w.Text)));
        }

        public void Dispose()
        {
        }
    }

    public class Resources
    {
        internal Resources(List<IPdfImage> images)
        {
            Images = new XImageCollection(images);
        }

        public XImageCollection Images { get; }
    }

    /// <summary>The images of a page, numbered from 1.</summary>
    public class XImageCollection
    {
        private readonly List<IPdfImage> images;

        internal XImageCollection(List<IPdfImage> images)
        {
            this.images = images;
        }

        public int Count => images.Count;

        public XImage this[int number] => new XImage(images[number - 1]);
    }

    public class XImage
    {
        private readonly IPdfImage image;

        internal XImage(IPdfImage image)
        {
            this.image = image;
        }

        /// <summary>Saves the image at its own resolution as a JPEG.</summary>
        public void Save(Stream stream)
        {
            byte[] data = image.TryGetPng(out byte[] png) ? png : image.RawBytes.ToArray();
            using var magickImage = new MagickImage(data);
            magickImage.Write(stream, MagickFormat.Jpeg);
        }
    }
}

namespace Aspose.Pdf.Text
{
    public class TextSearchOptions
    {
        public TextSearchOptions(bool isRegularExpressionUsed)
        {
            IsRegularExpressionUsed = isRegularExpressionUsed;
        }

        public bool IsRegularExpressionUsed { get; }
    }

    /// <summary>
    /// Keeps only the number of matches in this stub; in Aspose.Pdf the collection holds the found
    /// text fragments themselves, each with its text and position.
    /// </summary>
    public class TextFragmentCollection
    {
        public int Count { get; internal set; }
    }

    /// <summary>Finds the text of a page that matches the phrase.</summary>
    public class TextFragmentAbsorber
    {
        private readonly Regex regex;

        public TextFragmentAbsorber(string phrase, TextSearchOptions options)
        {
            regex = new Regex(options.IsRegularExpressionUsed ? phrase : Regex.Escape(phrase));
        }

        public TextFragmentCollection TextFragments { get; } = new TextFragmentCollection();

        internal void Visit(string pageText)
        {
            TextFragments.Count = regex.Matches(pageText).Count;
        }
    }
}

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public Resolution(int dpi)
        {
            Dpi = dpi;
        }

        public int Dpi { get; }
    }

    /// <summary>Renders a page to a JPEG file at the resolution and quality given.</summary>
    public class JpegDevice
    {
        private readonly Resolution resolution;
        private readonly int quality;

        public JpegDevice(Resolution resolution, int quality)
        {
            this.resolution = resolution;
            this.quality = quality;
        }

        public void Process(Page page, string fileName)
        {
            using SKBitmap bitmap = Conversion.ToImage(page.document.bytes, page.number - 1, null, new RenderOptions(Dpi: resolution.Dpi));
            using SKData data = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
            using FileStream stream = File.Create(fileName);
            data.SaveTo(stream);
        }
    }
}
