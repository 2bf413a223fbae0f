// Stand-in for the host engine's CEActFileConverter library: turns a file that is neither an image
// nor a PDF into a PDF (plain text here, through PdfPig). Only the members that the zone selection
// activity calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CEActFileConverter.Settings;
using CECommon.Structures;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

namespace CEActFileConverter
{
    public enum SupportedFileFormats
    {
        Txt
    }

    public enum ConversionFormats
    {
        SinglePdf,
        SeparatePages
    }

    public class FileConverter
    {
        private const int LinesPerPage = 50;

        private readonly IProgress<ProgressMessage> progress;
        private readonly int processId;
        private readonly CancellationToken ct;

        public FileConverter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>Item1 lists the PDF files made; the PDF is written beside the file.</summary>
        public Tuple<List<string>> ConvertFile(string fileName, ConvertSettings settings, WorkflowDocument doc)
        {
            if (!Enum.TryParse(Path.GetExtension(fileName).TrimStart('.'), true, out SupportedFileFormats format) || !settings.SelectedFileFormats.Contains(format))
            {
                throw new NotSupportedException("File format cannot be converted: " + Path.GetFileName(fileName));
            }

            progress.Report(new ProgressMessage("Converting " + Path.GetFileName(fileName) + " to PDF", processId));
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var lines = File.ReadAllLines(fileName);
            for (int first = 0; first == 0 || first < lines.Length; first += LinesPerPage)
            {
                ct.ThrowIfCancellationRequested();
                var page = builder.AddPage(PageSize.A4);
                int y = (int)page.PageSize.Height - 50;
                foreach (var line in lines.Skip(first).Take(LinesPerPage))
                {
                    page.AddText(line, 11, new PdfPoint(50, y), font);
                    y -= 15;
                }
            }

            string pdfFile = fileName + ".pdf";
            File.WriteAllBytes(pdfFile, builder.Build());
            return Tuple.Create(new List<string>() { pdfFile });
        }
    }
}

namespace CEActFileConverter.Settings
{
    public class GeneralSettings
    {
        public ConversionFormats ConversionFormat { get; set; }
    }

    public class ConvertSettings
    {
        public List<SupportedFileFormats> SelectedFileFormats { get; set; } = new List<SupportedFileFormats>();
        public GeneralSettings GeneralSettings { get; set; } = new GeneralSettings();
    }
}
