/*
 * Runs the zone selection activity end to end on small synthetic batches, then checks which zones
 * land in each field and how the batch is routed. Each test builds a process from positioned words
 * and alternatives with the static W and Alt helpers, writes any lists into the batch folder, and
 * configures Field entries with upper and lower confidence bounds. It then calls batches.Run and
 * reads the results back through Values. Some tests touch global state, such as the dictionary
 * collection and the executing assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CEActExtraction.Settings;
using CEActZoneSelection.Settings;
using CECommon;
using CECommon.Structures;
using Xunit;
using static CEActZoneSelection.Tests.Batches;

namespace CEActZoneSelection.Tests
{
    public class ZoneSelectorTests : IDisposable
    {
        private readonly Batches batches = new Batches();

        public void Dispose() => batches.Dispose();

        [Fact]
        public void ExecuteListsValidatesAndExportsTheBatchForCorrection()
        {
            Word john = W("John", 10, 50), smith = W("Smith", 60, 50);
            // The ghost alternative has an empty Line, and Invoice at confidence 30 is also
            // blacklisted. Neither reaches the final values, so only John Smith remains in the
            // container field.
            var process = batches.Process(new[] { W("Invoice", 10, 10), john, smith, W("Jane", 10, 90), W("Doe", 60, 90) },
                Alt(95, john, smith), Alt(30, W("Invoice", 10, 10)), new Alternative() { Value = "ghost", Line = new Line() });
            // The whitelist file's name without its extension, WL_Clients, is the field that later
            // receives the matched "Jane Doe".
            batches.List("WL_Clients.txt", "Jane Doe");
            batches.List("BL_Words.txt", "Invoice");
            var settings = batches.Settings(Field("ZoneSelection", 80, 50, "Personal"));
            settings.ConfirmType = ValidationConfirmTypes.ZoneSelectionPage;
            // The placeholder is filled from the process, and the tag is expected to read "Dossier
            // D1".
            settings.ProfileTag = "Dossier {ProcessIdExternal}";

            Assert.True(batches.Run(process, settings));

            Assert.Equal(new[] { "John Smith" }, Values(process));
            Assert.Equal(new[] { "Jane Doe" }, Values(process, "WL_Clients"));
            var results = process.Documents[0].ExtractionResults.Results;
            // The container field takes lower 50 and upper 80 from its Field settings, while the
            // whitelist field is expected to get 50 for both.
            Assert.Equal(("Personal", 50, 80), (results[0].Alternatives[0].DescriptionValue, results[0].ValidationMinConfidenceLower, results[0].ValidationMinConfidenceUpper));
            Assert.Equal(("Personal", 50, 50), (results[1].Alternatives[0].DescriptionValue, results[1].ValidationMinConfidenceLower, results[1].ValidationMinConfidenceUpper));
            Assert.Equal("Dossier D1", process.ProcessTag1);
            Assert.Equal((ActivityStates.ReturnZoneCorrection, ProcessStates.SendToCorrectionUI), (process.Process.ActivityState, process.Process.ProcessState));
            Assert.Equal(Path.Combine(batches.Folder, "7.json"), process.Process.ExternalProcessObjectPath);
            Assert.True(File.Exists(process.Process.ExternalProcessObjectPath));
            var media = process.Documents[0].Media[0];
            // After export, the medium no longer holds OCR results, and they read back from the
            // export file. Words[1] is John because Invoice is the first word.
            Assert.Null(media.OcrResults);
            Assert.Equal("John", Crypto.DeserializeOcrResults(media.OcrResultsExportFile, false, 7)[0].Words[1].Text);
            Assert.True(File.Exists(Assert.Single(media.ValidationPages).FileName));
        }

        [Theory]
        [InlineData(MergeZonesLogic.NoMerging, "Inc.|Ltd")]
        [InlineData(MergeZonesLogic.MergeWithBlacklistAfter, "Acme Inc. Ltd")]
        [InlineData(MergeZonesLogic.MergeWithBlackListBeforeAfter, "")]
        public void BlacklistsRunBeforeAndAfterMergingAsTheLogicSays(MergeZonesLogic logic, string expected)
        {
            Word acme = W("Acme", 10, 10), inc = W("Inc.", 50, 10), ltd = W("Ltd", 90, 10);
            var process = batches.Process(new[] { acme, inc, ltd }, Alt(60, acme), Alt(60, inc), Alt(60, ltd));
            // Worked example: with NoMerging, only the exact word Acme is removed, leaving Inc.
            // and Ltd apart. Merging with the blacklist only afterwards yields "Acme Inc. Ltd",
            // which matches no entry. Before and after removes Acme first, then the merged "Inc.
            // Ltd" matches "Inc Ltd" despite the period, leaving nothing.
            batches.List("BL_Names.txt", "Acme", "Inc Ltd");
            var settings = batches.Settings(Field("ZoneSelection", 80, 50));
            settings.MergeZonesLogic = logic;

            batches.Run(process, settings);

            Assert.Equal(expected, string.Join("|", Values(process)));
        }

        [Fact]
        public void ConfidentValuesAreExtrapolatedInFullAndInParts()
        {
            Word acme = W("Acme,", 10, 10), inc = W("Inc.", 70, 10), beta = W("Beta", 10, 50), john = W("John", 10, 90), smith = W("Smith", 60, 90);
            // "Acme, Inc." at 90 is above the upper bound, so full extrapolation also finds "Acme
            // Inc" despite the punctuation. Beta at 40 is below the lower bound, so its second
            // occurrence is not added.
            var process = batches.Process(new[] { acme, inc, beta, john, smith, W("Acme", 10, 130), W("Inc", 60, 130), W("Beta", 10, 170), W("J.", 10, 210), W("Smith", 40, 210) },
                Alt(90, acme, inc), Alt(40, beta));
            process.Documents[0].ExtractionResults.Results.Add(new ExtractionResult() { ExtractionField = new ExtractionField() { Name = "Names" }, Alternatives = { Alt(90, john, smith) } });
            var full = Field("ZoneSelection", 80, 50);
            full.IsExtrapolateFull = true;
            var parts = Field("Names", 80, 50);
            // Part extrapolation takes John Smith at 90 and also picks up the line "J. Smith",
            // which shares only part of the value.
            parts.IsExtrapolateParts = true;

            batches.Run(process, batches.Settings(full, parts));

            Assert.Equal(new[] { "Acme, Inc.", "Beta", "Acme Inc" }, Values(process));
            Assert.Equal(new[] { "John Smith", "J. Smith" }, Values(process, "Names"));
        }

        [Theory]
        [InlineData(ValidationConfirmTypes.InvalidField, ActivityStates.NoActionNeeded, "False False")]
        [InlineData(ValidationConfirmTypes.ZoneSelectionDocument, ActivityStates.ReturnZoneCorrection, "False False")]
        [InlineData(ValidationConfirmTypes.ZoneSelectionFieldUnconfidentUpper, ActivityStates.ReturnZoneCorrection, "True False")]
        [InlineData(ValidationConfirmTypes.ZoneSelectionFieldUnconfidentLower, ActivityStates.ReturnZoneCorrection, "True True")]
        public void EachConfirmTypeConfirmsAndRoutesTheBatch(ValidationConfirmTypes confirmType, ActivityStates state, string confirmed)
        {
            // With bounds 80 and 50, Alpha at 90 clears both bounds and Bravo at 60 clears only
            // the lower one. UnconfidentUpper confirms just Alpha, UnconfidentLower confirms both,
            // and the other two types confirm neither. Every type but InvalidField routes the
            // batch to correction.
            var process = batches.Process(new Word[0], Alt(90, W("Alpha", 10, 10)), Alt(60, W("Bravo", 10, 50)));
            var settings = batches.Settings(Field("ZoneSelection", 80, 50));
            settings.ConfirmType = confirmType;

            batches.Run(process, settings);

            var field = process.Documents[0].ExtractionResults.Results[0];
            Assert.Equal(state, process.Process.ActivityState);
            Assert.Equal(confirmed, string.Join(" ", field.Alternatives.Select(a => a.IsValidationConfirmed)));
            Assert.Equal(field.Alternatives.All(a => !a.IsValidationConfirmed), field.IsValidationConfirmed);
            // An export path is recorded exactly when the batch goes back for correction.
            Assert.Equal(state == ActivityStates.ReturnZoneCorrection, process.Process.ExternalProcessObjectPath != null);
        }

        [Fact]
        public void AnInvalidFieldSendsTheBatchToCorrection()
        {
            var alt = Alt(90, W("Alpha", 10, 10));
            // An error description makes the field invalid. That routes the batch to correction
            // and logs the field name together with the description.
            alt.ErrDescription = "Not a date";
            var process = batches.Process(new Word[0], alt);

            batches.Run(process, batches.Settings(Field("ZoneSelection", 80, 50)));

            Assert.Equal(ActivityStates.ReturnZoneCorrection, process.Process.ActivityState);
            Assert.Contains(batches.Messages, m => m.Text == "Batch marked for manual validation. Invalid field 'ZoneSelection' : Not a date");
        }

        [Theory]
        [InlineData(ZoneOverlapRestrictionLevels.None, "000000")]
        [InlineData(ZoneOverlapRestrictionLevels.High, "110000")]
        [InlineData(ZoneOverlapRestrictionLevels.Medium, "111100")]
        [InlineData(ZoneOverlapRestrictionLevels.Low, "111111")]
        public void OverlappingZonesAreInvalidatedFromTheRestrictionLevel(ZoneOverlapRestrictionLevels level, string invalid)
        {
            // The pairs on each row have confidences 90/95, 60/60 and 30/30. High invalidates only
            // the pair above the upper bound 80, Medium also the pair above the lower bound 50,
            // Low every pair, and None none.
            var process = batches.Process(new Word[0], Alt(90, W("Alpha", 10, 10)), Alt(95, W("Bravo", 50, 10)), Alt(60, W("Delta", 10, 100)),
                Alt(60, W("Gamma", 50, 100)), Alt(30, W("Kappa", 10, 200)), Alt(30, W("Omega", 50, 200)));
            var settings = batches.Settings(Field("ZoneSelection", 80, 50));
            settings.ZoneOverlapRestrictionLevel = level;

            batches.Run(process, settings);

            Assert.Equal(invalid, string.Concat(process.Documents[0].ExtractionResults.Results[0].Alternatives.Select(a => a.IsValidationZoneInvalid ? 1 : 0)));
        }

        [Theory]
        [InlineData(true, "HasZones")]
        [InlineData(false, "NoZones")]
        public void DocumentsAreTaggedFromTheTagDictionary(bool hasZones, string tag)
        {
            var dictionary = new Dictionary() { Id = Guid.NewGuid(), ConnectionString = Path.Combine(batches.Folder, "tags.txt") };
            File.WriteAllLines(dictionary.ConnectionString, new[] { "NoZones", "HasZones" });
            // The dictionary goes into the global collection, so the finally block removes it even
            // if the run throws.
            DatabasesCollection.Dictionaries.Add(dictionary);
            var process = hasZones ? batches.Process(new Word[0], Alt(90, W("Alpha", 10, 10))) : batches.Process(new Word[0]);
            var settings = batches.Settings(Field("ZoneSelection", 80, 50));
            settings.IsDocumentTaggingAutomated = true;
            settings.DocumentTagValueDictionaryId = dictionary.Id;

            try
            {
                batches.Run(process, settings);
            }
            finally
            {
                DatabasesCollection.Dictionaries.Remove(dictionary);
            }

            // A document with a zone is tagged HasZones and an empty one NoZones, both values
            // listed in the dictionary file.
            Assert.Equal(new[] { tag }, process.Documents[0].DocumentTags);
        }

        [Fact]
        public async Task TheSchedulerSendsTheBatchToCorrectionWithoutExport()
        {
            // When running as the scheduler, the batch is still routed to correction, but no JSON
            // export is written and no path is recorded.
            Global.ExecutingAssembly = ExecutingAssembly.Schedule;
            await CEScripting.Scripting.GetCompilationAssembly(default);
            var process = batches.Process(new Word[0], Alt(90, W("Alpha", 10, 10)));
            var settings = batches.Settings(Field("ZoneSelection", 80, 50));
            settings.ConfirmType = ValidationConfirmTypes.ZoneSelectionPage;

            batches.Run(process, settings);

            Assert.Equal(ActivityStates.ReturnZoneCorrection, process.Process.ActivityState);
            Assert.Null(process.Process.ExternalProcessObjectPath);
            Assert.False(File.Exists(Path.Combine(batches.Folder, "7.json")));
        }

        [Fact]
        public void ExecuteRefusesADocumentWithTwoMediaOrWithoutTheContainerField()
        {
            var process = batches.Process(new Word[0]);
            process.Documents[0].Media.Add(new WorkflowMedia());
            // A document with two media is refused with this exact message.
            Assert.Equal("Zone selection activity requires each document to have exactly 1 medium", Assert.Throws<Exception>(() => batches.Run(process, batches.Settings())).Message);

            process = batches.Process(new Word[0]);
            var settings = batches.Settings();
            settings.ZoneSelectionContainerFieldName = "Missing";
            // The missing container field is reported with the document's one-based number, here
            // document 1.
            Assert.Equal("Zone selection container field 'Missing' does not exist for document 1", Assert.Throws<Exception>(() => batches.Run(process, settings)).Message);
        }
    }
}
