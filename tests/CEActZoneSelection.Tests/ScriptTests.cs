/*
 * Runs the zone selection activity with a profile script compiled through Scripting, and checks
 * which events the script receives and logs. SettingsWithScript gives each test a new project id
 * and no list path, then registers the script text as the "Profile" document through
 * UpdateFromStored. Dispose removes that document so later tests don't compile it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CEActZoneSelection.Settings;
using CECommon;
using CECommon.Settings;
using CECommon.Structures;
using CEScripting;
using Xunit;
using static CEActZoneSelection.Tests.Batches;

namespace CEActZoneSelection.Tests
{
    public class ScriptTests : IDisposable
    {
        /// <summary>
        /// Each handler logs something countable. Document_Validated logs through LogInfo, which
        /// the test checks arrives as an Info message, and returns true.
        /// </summary>
        private const string Script = @"using CECommon.Structures; using CEScriptObjects;
public class Profile : ZoneSelectionScriptBase
{
    public override void Batch_Loaded(SCProcess batch) { LogMsg(""loaded "" + batch.Process.CurrentExportDocuments.Count); }
    public override void Document_Loaded(SCDocument document) { LogMsg(""document "" + document.Document.Media.Count); }
    public override bool Document_Validated(SCDocument document) { LogInfo(""validated""); return true; }
    public override void Batch_Closed(SCProcess batch, ActivityStates state) { LogMsg(""closed "" + state); }
}";

        private readonly Batches batches = new Batches();

        public void Dispose()
        {
            Scripting.DocumentRemove("Profile");
            batches.Dispose();
        }

        private ZoneSelectionSettings SettingsWithScript(string script)
        {
            var settings = batches.Settings(Field("ZoneSelection", 80, 50));
            // A new id per test resets Scripting's cached compilation through the ProjectId
            // setter.
            settings.ProjectId = Scripting.ProjectId = Guid.NewGuid();
            // With no list path, the run needs no list files.
            settings.BWListsPath = null;
            settings.StoredScript = script;
            settings.UpdateFromStored(RulePasteLogic.AddRule);
            return settings;
        }

        [Theory]
        [InlineData(ExecutingAssembly.Stand_Alone, false)]
        [InlineData(ExecutingAssembly.Stand_Alone, true)]
        [InlineData(ExecutingAssembly.Schedule, false)]
        public async Task TheProfileScriptGetsEachEventAndCanSendTheBatchToCorrection(ExecutingAssembly host, bool isDesigner)
        {
            var settings = SettingsWithScript(Script);
            Global.ExecutingAssembly = host;
            Global.IsDesignerModeAdvanced = isDesigner;
            if (host == ExecutingAssembly.Schedule)
            {
                // In this host the test compiles the scripts first and requires that a loaded
                // assembly comes back.
                Assert.NotNull(await Scripting.GetCompilationAssembly(default));
            }
            var process = batches.Process(new Word[0], Alt(90, W("Alpha", 10, 10)));

            batches.Run(process, settings);

            // Lines starting with "--" or "Cleaning" are left out. The remaining four show each
            // event once, in order: 1 export document, 1 media, then the state passed to
            // Batch_Closed.
            Assert.Equal(new[] { "loaded 1", "document 1", "validated", "closed ReturnZoneCorrection" },
                batches.Messages.Where(m => !m.Text.StartsWith("--") && !m.Text.StartsWith("Cleaning")).Select(m => m.Text));
            Assert.Equal(ProgressTypes.Info, batches.Messages.Single(m => m.Text == "validated").Type);
            Assert.Equal(ActivityStates.ReturnZoneCorrection, process.Process.ActivityState);
        }

        [Fact]
        public void AScriptWithErrorsStopsTheRunInDesignerMode()
        {
            // The source can't compile, so in designer mode Run throws with the message below.
            var settings = SettingsWithScript("public class Profile : Missing {");
            Global.IsDesignerModeAdvanced = true;

            var error = Assert.Throws<Exception>(() => batches.Run(batches.Process(new Word[0]), settings));

            Assert.Equal("Script contains compilation errors and cannot be executed", error.Message);
        }

        [Fact]
        public void AProfileWithoutAScriptClassIsReportedAndTheRunGoesOn()
        {
            // An empty script has no Profile class. The run logs this as an error and still
            // finishes with NoActionNeeded.
            var settings = SettingsWithScript("");
            var process = batches.Process(new Word[0]);

            batches.Run(process, settings);

            Assert.Contains(batches.Messages, m => m.Type == ProgressTypes.Error && m.Text == "ZoneSelection activity script Profile has no corresponding class in scripting solution");
            Assert.Equal(ActivityStates.NoActionNeeded, process.Process.ActivityState);
        }
    }
}
