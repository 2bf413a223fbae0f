// Stand-in for the host engine's CEActExtraction library: its databases (a dictionary is a text
// file, one entry a line), projects, locators, and the format locator that searches the recognised
// words of documents. Only the members that the zone selection activity calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings;

namespace CEActExtraction
{
    public static class LocatorsCollection
    {
        public static List<ILocator> DatabaseLocators { get; } = new List<ILocator>();
    }
}

namespace CEActExtraction.Settings
{
    public class Project
    {
        public Guid ProjectId { get; set; }
        public string Name { get; set; }
    }

    public static class ProjectsCollection
    {
        public static List<Project> Projects { get; } = new List<Project>();
    }

    public class BaseDataset
    {
        public Guid Id { get; set; }

        public virtual void UnloadDatabase()
        {
        }
    }

    public class DictionaryItem
    {
        public string Key { get; set; }
    }

    /// <summary>A dictionary whose entries are the lines of the text file named by ConnectionString.</summary>
    public class Dictionary : BaseDataset
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public string IgnoreChars { get; set; }
        public bool IsIgnoreSpaces { get; set; }
        public bool IsFuzzySearch { get; set; }
        public bool IsReplaceValues { get; set; }
        public bool IsIgnoreCase { get; set; }
        public List<DictionaryItem> DictionaryDataList { get; private set; } = new List<DictionaryItem>();

        public void LoadDataList()
        {
            DictionaryDataList = File.ReadAllLines(ConnectionString)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => new DictionaryItem() { Key = l.Trim() })
                .ToList();
        }

        public override void UnloadDatabase()
        {
            DictionaryDataList = new List<DictionaryItem>();
        }
    }

    public static class DatabasesCollection
    {
        public static List<Dictionary> Dictionaries { get; } = new List<Dictionary>();

        public static List<BaseDataset> AllItems => Dictionaries.Cast<BaseDataset>().ToList();

        public static BaseDataset GetItem(Guid id)
        {
            return AllItems.FirstOrDefault(p => p.Id == id);
        }
    }
}

namespace CEActExtraction.Settings.ExtractionTypes
{
    public enum LocatorOcrTypes
    {
        StructuredResult,
        AlwaysFirst
    }

    public class Pattern
    {
        /// <summary>The engine's flag is not needed by the stand-in's search.</summary>
        public Pattern(bool isEnabled)
        {
        }

        public string SearchPattern { get; set; }
        public bool IsFixedText { get; set; }
        public bool IgnoreCase { get; set; }
        public string IgnoreChars { get; set; }
        public bool IgnoreSpaces { get; set; }
        public bool WholeWord { get; set; }
        public bool IsFuzzySearch { get; set; }
        public Guid DictionaryId { get; set; }
    }

    /// <summary>
    /// Finds the pattern in the recognised words of each document: fixed text, a regular
    /// expression (IsFixedText false), or each entry of the dictionary named by DictionaryId. A hit
    /// is a run of whole words on one page whose text, less the ignored characters, is the value;
    /// the longest run wins and the search goes on after it.
    /// </summary>
    public class FormatLocator : ILocator
    {
        private const int MaxWordsInHit = 12;

        public List<Pattern> Patterns { get; } = new List<Pattern>() { new Pattern(true) };
        public bool UseFirstAvailableOcrResult { get; set; }
        public LocatorOcrTypes LocatorOcrType { get; set; }
        public Guid OcrSettingsId { get; set; }

        public List<IAlternative> Execute(IDocumentProcess docProcess, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool isReportProgress = true)
        {
            Pattern pattern = Patterns[0];
            var fixedValues = new HashSet<string>(pattern.IgnoreCase ? StringComparer.InvariantCultureIgnoreCase : StringComparer.InvariantCulture);
            var regexes = new List<Regex>();
            foreach (var value in GetSearchValues(pattern).Where(v => !string.IsNullOrWhiteSpace(v)))
            {
                if (pattern.IsFixedText)
                    fixedValues.Add(Clean(pattern, value));
                else
                    regexes.Add(new Regex("^(?:" + value + ")$", pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
            }
            fixedValues.Remove("");
            Func<string, bool> isMatch = text => fixedValues.Contains(text) || regexes.Any(r => r.IsMatch(text));
            var results = new List<IAlternative>();

            foreach (var doc in docs)
            {
                for (int iMedia = 0; iMedia < doc.Media.Count; iMedia++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (isReportProgress)
                        progress?.Report(new ProgressMessage($"Locating '{pattern.SearchPattern}' in {Path.GetFileName(doc.Media[iMedia].FileName)}", processId));

                    OcrResult ocr = SelectOcrResult(doc.Media[iMedia].OcrResults);
                    if (ocr == null)
                        continue;

                    foreach (var page in ocr.Words.GroupBy(w => w.PageIndex))
                    {
                        var words = page.ToList();
                        for (int i = 0; i < words.Count; i++)
                        {
                            int end = LongestMatchEnd(pattern, words, i, isMatch);
                            if (end >= i)
                            {
                                var hit = words.GetRange(i, end - i + 1);
                                results.Add(new Alternative()
                                {
                                    Line = new Line(hit),
                                    Value = string.Join(" ", hit.Select(w => w.Text)),
                                    Confidence = 100,
                                    MediaIndex = iMedia,
                                    PageIndex = page.Key
                                });
                                i = end;
                            }
                        }
                    }
                }
            }
            return results;
        }

        private OcrResult SelectOcrResult(List<OcrResult> ocrResults)
        {
            if (ocrResults == null || !ocrResults.Any())
                return null;
            if (UseFirstAvailableOcrResult || LocatorOcrType == LocatorOcrTypes.AlwaysFirst)
                return ocrResults[0];
            return ocrResults.FirstOrDefault(p => p.ProfileId == OcrSettingsId) ?? ocrResults[0];
        }

        private static IEnumerable<string> GetSearchValues(Pattern pattern)
        {
            if (pattern.DictionaryId == Guid.Empty)
                return new[] { pattern.SearchPattern };

            var dictionary = (Dictionary)DatabasesCollection.GetItem(pattern.DictionaryId);
            dictionary.LoadDataList();
            return dictionary.DictionaryDataList.Select(p => p.Key);
        }

        private static string Clean(Pattern pattern, string text)
        {
            var chars = (pattern.IgnoreChars ?? "").ToCharArray();
            text = string.Join("", text.Split(chars));
            return (pattern.IgnoreSpaces ? Regex.Replace(text, @"\s+", "") : Regex.Replace(text, @"\s+", " ")).Trim();
        }

        private static int LongestMatchEnd(Pattern pattern, List<Word> words, int start, Func<string, bool> isMatch)
        {
            for (int end = Math.Min(words.Count, start + MaxWordsInHit) - 1; end >= start; end--)
            {
                string text = Clean(pattern, string.Join(" ", words.Skip(start).Take(end - start + 1).Select(w => w.Text)));
                if (text.Length > 0 && isMatch(text))
                    return end;
            }
            return -1;
        }
    }
}
