/*
 * Exercises BwListingService's black and white lists against files in the fixture's lists folder.
 * The files are named "[Global]_" or "[D1]_" (the process's external id), then BL or WL, then All
 * or Invalid. Process makes one document per value; each page holds the value's words plus an
 * unrelated "Other" word, one 60-confidence alternative over the value, and a confirmed validation
 * page. DeleteFieldDossier and ExtrapolateDossier only compute results, and ApplyTempBwListChanges
 * writes them into the documents. Summary flattens results to "Action:SourceList:values" strings
 * for comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CEActZoneSelection.BwListing;
using CEActZoneSelection.Settings;
using CECommon;
using CECommon.Structures;
using Xunit;
using static CEActZoneSelection.BwListing.BwListResultItem;
using static CEActZoneSelection.Tests.Batches;

namespace CEActZoneSelection.Tests
{
    public class BwListingTests : IDisposable
    {
        private readonly Batches batches = new Batches();
        private readonly BwListingService service = new BwListingService(new FieldPopulator());
        private readonly ZoneSelectionSettings settings;

        public BwListingTests()
        {
            // Upper 80, lower 50. The "Personal" description is what the service writes for list
            // entries that lack one (see the UTF-8 test).
            settings = batches.Settings(Field("ZoneSelection", 80, 50, "Personal"));
        }

        public void Dispose() => batches.Dispose();

        /// <summary>One document a value: each page holds the value's words and a zone on them.</summary>
        private DocumentProcess Process(params string[] values)
        {
            // The helper always adds one document, so it is cleared to leave only the documents
            // built from values.
            var process = batches.Process(new Word[0]);
            process.Documents.Clear();
            foreach (var value in values)
            {
                // Words sit on row 10, 100 units apart. For example, "Acme Inc" gives Acme at 10
                // and Inc at 110.
                var words = value.Split(' ').Select((w, i) => W(w, 10 + 100 * i, 10)).ToArray();
                // "Other" lies outside the alternative, so only whitelist matching against page
                // words can pick it up.
                var doc = batches.Document("page" + process.Documents.Count + ".png", words.Append(W("Other", 10, 50)).ToArray(), Alt(60, words));
                doc.Media[0].ValidationPages.Add(new ValidationPage("page.jpg", 0) { IsZoneSelectionConfirmed = true });
                process.Documents.Add(doc);
            }
            return process;
        }

        private BwListingParameters Parameters(DocumentProcess process, bool isOrigin = false)
        {
            return new BwListingParameters() { Settings = settings, DocProcess = process, Documents = process.Documents, IsOriginDossierManager = isOrigin, CancellationToken = CancellationToken.None };
        }

        private static string Summary(BwListingResult result)
        {
            // Results without alternatives end in a bare colon, as in "PageUnconfirmed:Global:".
            return string.Join(" ", result.Results.Select(r => $"{r.Action}:{r.SourceList}:{string.Join("+", r.Alternatives?.Select(a => a.Value) ?? new string[0])}"));
        }

        [Fact]
        public void DeleteFieldDossierRemovesGlobalBlacklistValuesFromEveryDocument()
        {
            // The list entry "Acme, Inc." still matches the alternative "Acme Inc". Documents 0
            // and 2 lose their alternative and their confirmation, while document 1 keeps both.
            // The six files are the one written here plus the five other global and D1 lists,
            // which the service creates. The global blacklist file's write time is then stored on
            // the affected document.
            var process = Process("Acme Inc", "Beta", "Acme Inc");
            batches.List("[Global]_BL_All.txt", "Acme, Inc.");

            var result = service.DeleteFieldDossier(Parameters(process));
            // false applies the changes even to documents whose process is valid. Compare the next
            // test, which passes true.
            service.ApplyTempBwListChanges(false, result.Results);

            Assert.Equal("Removed:Global:Acme Inc PageUnconfirmed:Global: Removed:Global:Acme Inc PageUnconfirmed:Global:", Summary(result));
            Assert.Equal(new[] { 0, 1, 0 }, process.Documents.Select(d => d.ExtractionResults.Results[0].Alternatives.Count));
            Assert.Equal(new[] { false, true, false }, process.Documents.Select(d => d.Media[0].ValidationPages[0].IsZoneSelectionConfirmed));
            Assert.Equal(6, Directory.GetFiles(Path.Combine(batches.Folder, "lists")).Length);
            Assert.Equal(File.GetLastWriteTime(Path.Combine(batches.Folder, "lists", "[Global]_BL_All.txt")), process.Documents[0].DossierBlackListGlobalLastUpdate);
        }

        [Fact]
        public void ExtrapolateDossierAddsWhitelistValuesAndChangesRefusalGrounds()
        {
            var process = Process("John Smith");
            process.Documents[0].Media[0].OcrResults[0].Words.AddRange(new[] { W("Jane", 10, 90), W("Doe", 110, 90) });
            // Dossier entries read "timestamp;value;description". Origin mode is needed for D1
            // lists to count, as the theory below shows.
            batches.List("[D1]_WL_All.txt", "2026-01-01 10:00:00;John Smith;Dossier person", "2026-01-01 10:00:00;Jane Doe;Client");

            var result = service.ExtrapolateDossier(Parameters(process, isOrigin: true));
            service.ApplyTempBwListChanges(false, result.Results);

            // "John Smith" is already an alternative, so only its refusal ground changes:
            // confidence 100, description "Dossier person", marked modified. "Jane Doe" is found
            // among the page words added above and added at 100 with "Client".
            Assert.Equal("RefusalGroundChanged:All:John Smith PageUnconfirmed:All: Added:All:Jane Doe PageUnconfirmed:All:", Summary(result));
            var alternatives = process.Documents[0].ExtractionResults.Results[0].Alternatives;
            Assert.Equal(new[] { ("John Smith", 100d, "Dossier person", true), ("Jane Doe", 100d, "Client", false) }, alternatives.Select(a => (a.Value, a.Confidence, a.DescriptionValue, a.IsValidationModified)));
            Assert.True(((Alternative)alternatives[1])._isDossierWhitelistFound);
            Assert.False(process.Documents[0].Media[0].ValidationPages[0].IsZoneSelectionConfirmed);
        }

        [Fact]
        public void ApplyTempBwListChangesCanSpareDocumentsWhoseProcessIsValid()
        {
            var process = Process("Acme", "Acme");
            process.Documents[1].IsExternalProcessValid = true;
            batches.List("[Global]_BL_All.txt", "Acme");

            // With true, document 1 (IsExternalProcessValid) is spared and keeps its one
            // alternative.
            service.ApplyTempBwListChanges(true, service.DeleteFieldDossier(Parameters(process)).Results);

            Assert.Equal(new[] { 0, 1 }, process.Documents.Select(d => d.ExtractionResults.Results[0].Alternatives.Count));
        }

        [Theory]
        [InlineData(false, false, "Removed:Global:Alpha")]
        [InlineData(true, false, "Removed:All:Bravo Removed:Invalid:Delta")]
        [InlineData(true, true, "Removed:All:Bravo")]
        public void DossierListsCountForTheDossierManagerAndInvalidListsForInvalidDocuments(bool isOrigin, bool isValid, string expected)
        {
            // Not origin: only global lists count, so Alpha goes. Origin: the D1 whitelist keeps
            // Alpha, and D1 BL_All removes Bravo. Delta on BL_Invalid is removed only while the
            // document is not valid.
            var process = Process("Alpha Bravo Delta");
            var alternatives = process.Documents[0].ExtractionResults.Results[0].Alternatives;
            alternatives.Clear();
            alternatives.AddRange("Alpha Bravo Delta".Split(' ').Select((w, i) => Alt(60, W(w, 10 + 100 * i, 10))));
            // The page starts unconfirmed, so no PageUnconfirmed results appear in the expected
            // strings.
            process.Documents[0].Media[0].ValidationPages[0].IsZoneSelectionConfirmed = false;
            process.Documents[0].IsExternalProcessValid = isValid;
            batches.List("[Global]_BL_All.txt", "Alpha");
            batches.List("[D1]_WL_All.txt", "2026-01-01 10:00:00;Alpha;");
            batches.List("[D1]_BL_All.txt", "Bravo");
            batches.List("[D1]_BL_Invalid.txt", "Delta");

            Assert.Equal(expected, Summary(service.DeleteFieldDossier(Parameters(process, isOrigin))));
        }

        [Fact]
        public void EntriesStampedBeforeTheDocumentsAreSkippedUnlessTimestampsAreIgnored()
        {
            var process = Process("Alpha", "Bravo");
            batches.List("[Global]_BL_All.txt", "2026-03-01 10:00:00;Alpha", "2026-03-01 10:00:01;Bravo");
            // Entries stamped at or before the documents' last global update are skipped. Alpha at
            // 10:00:00 is skipped, while Bravo at 10:00:01 applies.
            process.Documents.ForEach(d => d.DossierBlackListGlobalLastUpdate = new DateTime(2026, 3, 1, 10, 0, 0));

            Assert.Equal("Removed:Global:Bravo PageUnconfirmed:Global:", Summary(service.DeleteFieldDossier(Parameters(process))));

            // The previous call stored the file's write time on the documents (see the first
            // test), so the stamp is set back before the second call.
            process.Documents.ForEach(d => d.DossierBlackListGlobalLastUpdate = new DateTime(2026, 3, 1, 10, 0, 0));
            service.IsIgnoreTimeStamps = true;
            Assert.Equal(2, service.DeleteFieldDossier(Parameters(process)).Results.Count(r => r.Action == Actions.Removed));
        }

        [Fact]
        public void ListFilesGetTimestampsAndDescriptionsAndAreRewrittenAsUtf8()
        {
            var process = Process("Café");
            string file = Path.Combine(batches.Folder, "lists", "[Global]_WL_All.txt");
            // The Latin-1 file has a blank line and two entries without timestamps.
            File.WriteAllText(file, "Café\n\nOther\n2026-01-01 10:00:00;Third\n", Encoding.Latin1);

            var result = service.ExtrapolateDossier(Parameters(process));

            var lines = File.ReadAllLines(file, Encoding.UTF8);
            Assert.Equal(3, lines.Length);
            // The blank line is dropped (3 lines remain). Unstamped entries get the current time,
            // and a missing description becomes the field's "Personal".
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d;Café;Personal$", lines[0]);
            Assert.Equal("2026-01-01 10:00:00;Third;Personal", lines[2]);
            // "Café" already matches the alternative, while "Other" is found on the page and
            // added.
            Assert.Equal("RefusalGroundChanged:Global:Café PageUnconfirmed:Global: Added:Global:Other PageUnconfirmed:Global:", Summary(result));
        }

        [Fact]
        public void TheListCacheIsReusedUntilAListFileChangesOrIsCleared()
        {
            var process = Process("Alpha", "Bravo");
            // The other five lists exist but are empty, so the cache reports 1 BL and 0 WL
            // entries.
            foreach (var name in new[] { "[Global]_WL_All", "[D1]_BL_All", "[D1]_BL_Invalid", "[D1]_WL_All", "[D1]_WL_Invalid" })
                batches.List(name + ".txt");
            batches.List("[Global]_BL_All.txt", "2026-01-01 10:00:00;Alpha");
            Assert.Equal("Cache: Empty", service.GetCacheStatus());

            Assert.Equal("Removed:Global:Alpha PageUnconfirmed:Global:", Summary(service.DeleteFieldDossier(Parameters(process))));
            Assert.StartsWith($"Cache: 1 BL entries, 0 WL entries, Age: ", service.GetCacheStatus());
            // The pause gives the appended file a later write time than the cached load, which
            // makes the service reload it.
            Thread.Sleep(20);
            File.AppendAllLines(Path.Combine(batches.Folder, "lists", "[Global]_BL_All.txt"), new[] { "2099-01-01 10:00:00;Bravo" });
            // Alpha (2026) is now older than the documents' stored stamp, while Bravo (2099) is
            // newer, so only Bravo is removed. The results were not applied, so a repeat call
            // gives the same output.
            Assert.Equal("Removed:Global:Bravo PageUnconfirmed:Global:", Summary(service.DeleteFieldDossier(Parameters(process))));
            Assert.Equal("Removed:Global:Bravo PageUnconfirmed:Global:", Summary(service.DeleteFieldDossier(Parameters(process))));
            Assert.StartsWith("Performance: 1 total entries loaded in ", service.GetPerformanceStats());

            service.ClearCache();
            Assert.Equal("", Summary(service.DeleteFieldDossier(Parameters(process))));
            // Fresh documents carry no stamp, so both entries apply.
            Assert.Equal("Removed:Global:Alpha PageUnconfirmed:Global: Removed:Global:Bravo PageUnconfirmed:Global:", Summary(service.DeleteFieldDossier(Parameters(Process("Alpha", "Bravo")))));
            // A service that has loaded nothing has no performance data.
            Assert.Equal("Performance: No data available (cache empty)", new BwListingService(null).GetPerformanceStats());
        }
    }
}
