/*
 * Test fixture that builds small one-document processes in a temporary folder and runs the zone
 * selection activity on them. Each document gets a real blank PNG page, native-text OCR words and
 * an extraction result named "ZoneSelection" holding the given alternatives. Settings point the
 * list path at the folder's "lists" subfolder. Run drives ZoneSelector with a progress sink that
 * collects every message into Messages, and Dispose deletes the whole folder. Global and Scripting
 * hold static state that tests change, so the assembly-wide attribute turns off parallel test
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CEActZoneSelection.Settings;
using CECommon;
using CECommon.Structures;
using ImageMagick;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CEActZoneSelection.Tests
{
    /// <summary>Builds small batches in a temporary folder and runs the activity on them as the host does.</summary>
    public sealed class Batches : IDisposable
    {
        /// <summary>
        /// Each instance gets its own fresh subfolder, so list files and pages never leak between
        /// tests.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("zs").FullName;
        public readonly List<ProgressMessage> Messages = new List<ProgressMessage>();

        public Batches()
        {
            // Other tests change these statics, so every fixture resets them. Setting ProjectId
            // also clears Scripting's cached build and assembly through its setter.
            Global.ExecutingAssembly = ExecutingAssembly.Stand_Alone;
            Global.IsDesignerModeAdvanced = false;
            CEScripting.Scripting.ProjectId = Guid.Empty;
            Directory.CreateDirectory(Path.Combine(Folder, "lists"));
        }

        /// <summary>
        /// The box is 10 units wide per character and 20 tall. For example, W("Alpha", 10, 10)
        /// spans 10..60 across and 10..30 down.
        /// </summary>
        public static Word W(string text, int left, int top, int page = 0)
        {
            return new Word() { Text = text, Left = left, Top = top, Right = left + 10 * text.Length, Bottom = top + 20, PageIndex = page };
        }

        public static Alternative Alt(double confidence, params Word[] words)
        {
            // Value joins the word texts with single spaces. PageIndex comes from words[0], so at
            // least one word is required, or the indexer throws.
            return new Alternative() { Value = string.Join(" ", words.Select(w => w.Text)), Confidence = confidence, Line = new Line(words.ToList()), PageIndex = words[0].PageIndex };
        }

        public static ZoneSelectionField Field(string name, int upper, int lower, string description = null)
        {
            return new ZoneSelectionField() { Name = name, ValidConfidenceUpper = upper, ValidConfidenceLower = lower, InitialDescriptionValue = description };
        }

        public ZoneSelectionSettings Settings(params ZoneSelectionField[] fields)
        {
            // The container field name must equal the extraction field name that Document creates,
            // or the activity won't find the alternatives.
            var settings = new ZoneSelectionSettings() { Name = "Profile", BWListsPath = Path.Combine(Folder, "lists"), ZoneSelectionContainerFieldName = "ZoneSelection" };
            settings.DocumentValFields.AddRange(fields);
            return settings;
        }

        public void List(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Folder, "lists", name), lines);
        }

        /// <summary>A process of one document whose page (a PNG) holds the words; the container field holds the alternatives.</summary>
        public DocumentProcess Process(Word[] words, params Alternative[] alternatives)
        {
            // The external id "D1" is what the list tests use in dossier list names such as
            // "[D1]_BL_All.txt".
            var process = new DocumentProcess() { ProcessId = 7, ProcessIdExternal = "D1", ZoneSelectionWorkingFolder = Folder, MsgWorkingFolder = Folder };
            // The count is always 0 here, so the page is "page0.png".
            process.Documents.Add(Document("page" + process.Documents.Count + ".png", words, alternatives));
            return process;
        }

        public WorkflowDocument Document(string fileName, Word[] words, params Alternative[] alternatives)
        {
            string file = Path.Combine(Folder, fileName);
            // A real 400x500 white image is written because the media refers to its page by file
            // name.
            using (var image = new MagickImage(MagickColors.White, 400, 500))
            {
                image.Write(file);
            }
            var media = new WorkflowMedia() { FileName = file };
            media.OcrResults.Add(new OcrResult() { ProfileId = Guid.NewGuid(), ResultType = RecogResultTypes.NativeText, Words = words.ToList() });
            var results = new ExtractionResults();
            // ToList<IAlternative> is needed because Alternatives is typed as a list of the
            // interface.
            results.Results.Add(new ExtractionResult() { ExtractionField = new ExtractionField() { Name = "ZoneSelection" }, Alternatives = alternatives.ToList<CECommon.Interfaces.IAlternative>() });
            return new WorkflowDocument() { Media = { media }, ExtractionResults = results };
        }

        public bool Run(DocumentProcess process, ZoneSelectionSettings settings)
        {
            var progress = new ListProgress(Messages);
            // A new FieldPopulator is made on every run. The bool that Execute returns is passed
            // on unchanged.
            return new ZoneSelector(progress, process.ProcessId, CancellationToken.None).Execute(process, settings, new FieldPopulator());
        }

        public static List<string> Values(DocumentProcess process, string field = "ZoneSelection")
        {
            // Alternatives without a Line are skipped. First throws when no result has the named
            // field.
            return process.Documents[0].ExtractionResults.Results.First(p => p.ExtractionField.Name == field).Alternatives.Where(a => a.Line != null).Select(a => a.Value).ToList();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts each report to a synchronization context, this
        /// sink appends at once. That way Messages is complete as soon as Run returns.
        /// </summary>
        private class ListProgress : IProgress<ProgressMessage>
        {
            private readonly List<ProgressMessage> messages;

            public ListProgress(List<ProgressMessage> messages)
            {
                this.messages = messages;
            }

            public void Report(ProgressMessage value)
            {
                messages.Add(value);
            }
        }
    }
}
