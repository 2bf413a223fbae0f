/*
 * Checks ZoneSelectionSettings: validation messages, list path migration, removing fields and
 * renaming, and storing the script and linked export profile for copy and paste. It also covers
 * finding and replacing ids, resolving dictionaries and export settings from host events or stored
 * items, and the action button's icon path. Each test starts from a fresh profile named "Profile".
 * Because Scripting's document list is static, Dispose removes every script document a test may
 * have added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CEActExtInfoExport.Settings;
using CEActExtraction.Settings;
using CEActZoneSelection.Settings;
using CECommon.Settings;
using CEScripting;
using Xunit;
using static CEActZoneSelection.Tests.Batches;

namespace CEActZoneSelection.Tests
{
    public class SettingsProfileTests : IDisposable
    {
        private readonly ZoneSelectionSettings settings = new ZoneSelectionSettings() { Name = "Profile" };

        public void Dispose()
        {
            foreach (var name in new[] { "Profile", "Profile1", "Taken" })
                Scripting.DocumentRemove(name);
        }

        /// <summary>
        /// The messages keep the order Validate returns them in, which the equality asserts depend
        /// on.
        /// </summary>
        private static List<string> Messages(ZoneSelectionSettings profile) => profile.Validate().Select(r => r.Message).ToList();

        [Fact]
        public void ValidateReportsEachFaultOfAProfileButNotOfTheDefaultOne()
        {
            // A has 60/40 but B has 50/50, so the bounds rule fails. Tagging is automated with no
            // dictionary, and the path is missing. A default profile reports none of these.
            settings.DocumentValFields.AddRange(new[] { Field("A", 60, 40), Field("B", 50, 50) });
            settings.IsDocumentTaggingAutomated = true;
            settings.BWListsPath = "/no/such/folder";

            Assert.Equal(new[] { "All fields must have different upper and lower confidence limit when at least 1 field has a different upper and lower limit",
                "Automatic tagging is not allowed when no tagging dictionary is selected", "BW list path does not exist: /no/such/folder" }, Messages(settings));

            settings.IsDefault = true;
            Assert.Empty(Messages(settings));
        }

        [Fact]
        public void ValidateAcceptsConsistentBoundsAndAPathWithAPlaceholder()
        {
            settings.DocumentValFields.AddRange(new[] { Field("A", 60, 40), Field("B", 70, 30) });
            // 70/30 differs like 60/40, so the bounds rule holds. The path with
            // "{ProcessIdExternal}" passes though no such folder exists.
            settings.BWListsPath = "/lists/{ProcessIdExternal}";

            Assert.Empty(Messages(settings));
        }

        [Fact]
        public void MigrateMovesTheListPathExceptForTheDefaultProfile()
        {
            var migration = new ConfigMigration(@"C:\Lists", "/srv/lists");
            settings.BWListsPath = @"C:\Lists";
            var defaultProfile = new ZoneSelectionSettings() { IsDefault = true, BWListsPath = @"C:\Lists" };

            settings.Migrate(migration);
            defaultProfile.Migrate(migration);

            // Only the non-default profile's path moves to the new root.
            Assert.Equal(("/srv/lists", @"C:\Lists"), (settings.BWListsPath, defaultProfile.BWListsPath));
        }

        [Fact]
        public void FieldsAreRemovedByTheirExactNameAndNamesChangeOnlyToFreeClassNames()
        {
            settings.DocumentValFields.AddRange(new[] { Field("Amount", 50, 50), Field("Name", 50, 50) });
            // The "Taken" class makes that name count as an existing class for renaming below.
            Scripting.AddDocument(ZoneSelectionSettings.FolderName, "Taken", "public class Taken { }", false, true);

            settings.RemoveDocumentField("Amount");
            // Matching is case-sensitive: "name" doesn't match "Name" and throws.
            Assert.Throws<InvalidOperationException>(() => settings.RemoveDocumentField("name"));
            // "1Invalid" is not a valid identifier and "Taken" is an existing class, so both are
            // ignored. Only "Renamed" is taken.
            settings.NameNoScriptUpdate = "1Invalid";
            settings.NameNoScriptUpdate = "Taken";
            Assert.Equal("Profile", settings.Name);
            settings.NameNoScriptUpdate = "Renamed";

            Assert.Equal(("Name", "Renamed"), (Assert.Single(settings.DocumentValFields).Name, settings.Name));
        }

        [Fact]
        public void StoredItemsCarryTheScriptAndTheLinkedExportProfile()
        {
            var export = new ExtInfoExportSettings() { Id = Guid.NewGuid() };
            Scripting.AddDocument(ZoneSelectionSettings.FolderName, "Profile", "class A { }", false, true);
            // With no linked profiles, storing adds none.
            settings.StoreItems();
            Assert.Empty(settings.StoredProfiles);

            settings.StoredProfiles.Add(export);
            settings.StoreItems();
            // Storing twice doesn't duplicate the export profile. StoredScript takes the text of
            // the "Profile" document.
            settings.StoreItems();
            Assert.Equal(("class A { }", 1), (settings.StoredScript, settings.StoredProfiles.Count));

            var copy = new ZoneSelectionSettings() { Name = "Profile", StoredScript = "class B { }" };
            // AddRule leaves the existing "Profile" text (A) in place.
            copy.UpdateFromStored(RulePasteLogic.AddRule);
            Assert.Equal("class A { }", Scripting.DocumentLoadAndGetText("Profile", ZoneSelectionSettings.FolderName, "", false, true));
            // AddIncrementRule adds the copy as "Profile1", numbered on from the taken name.
            copy.UpdateFromStored(RulePasteLogic.AddIncrementRule);
            Assert.Equal("class B { }", Scripting.DocumentLoadAndGetText("Profile1", ZoneSelectionSettings.FolderName, "", false, true));
            // OverwriteRule replaces the "Profile" text with B.
            copy.UpdateFromStored(RulePasteLogic.OverwriteRule);
            Assert.Equal("class B { }", Scripting.DocumentLoadAndGetText("Profile", ZoneSelectionSettings.FolderName, "", false, true));

            // After UnStoreItems, a further AddRule leaves "Profile" reading as the empty default
            // passed below.
            copy.UnStoreItems();
            copy.UpdateFromStored(RulePasteLogic.AddRule);
            Assert.Equal("", Scripting.DocumentLoadAndGetText("Profile", ZoneSelectionSettings.FolderName, "", false, true));
        }

        [Fact]
        public void LinkedProfilesAndDatabaseIdsAreFoundAndReplaced()
        {
            var export = new ExtInfoExportSettings() { Id = Guid.NewGuid() };
            var dictionary = new Dictionary() { Id = Guid.NewGuid() };
            // Only the export profile's id is asserted, though another zone selection profile is
            // linked too.
            settings.LinkStoredProfiles(new List<SettingsProfile>() { new ZoneSelectionSettings(), export });
            settings.DescriptionValueDictionary = dictionary;

            Assert.True(settings.HasProfileId(export.Id));
            Assert.True(settings.HasDatabaseId(dictionary.Id));
            Assert.False(settings.HasDatabaseId(Guid.NewGuid()));

            // Guid.Empty is ignored as a new database id, yet the profile id replacement below
            // does apply it.
            settings.ReplaceDatabaseId(dictionary.Id, Guid.Empty);
            Assert.Equal(dictionary.Id, settings.DescriptionValueDictionaryId);
            var newId = Guid.NewGuid();
            settings.ReplaceDatabaseId(dictionary.Id, newId);
            Assert.Equal(newId, settings.DescriptionValueDictionaryId);
            var exportId = export.Id;
            settings.ReplaceProfileId(exportId, Guid.Empty);
            Assert.False(settings.HasProfileId(exportId));
            Assert.True(settings.HasProfileId(Guid.Empty));
        }

        [Fact]
        public void DictionariesAndTheExportProfileComeFromTheHostHandlerOrTheStoredItems()
        {
            var tags = new Dictionary() { Id = Guid.NewGuid() };
            var stored = new ExtInfoExportSettings() { Id = Guid.NewGuid() };
            var fromHost = new ExtInfoExportSettings() { Id = Guid.NewGuid() };
            settings.DocumentTagValueDictionaryId = tags.Id;
            settings.StoredProfiles.Add(stored);
            // With no handler, dictionaries come from the static DatabasesCollection, which is
            // undone right after. The export settings come from the stored items.
            DatabasesCollection.Dictionaries.Add(tags);
            Assert.Same(tags, settings.DocumentTagValueDictionary);
            Assert.Null(settings.DescriptionValueDictionary);
            Assert.Same(stored, settings.XlsExportSettings);
            DatabasesCollection.Dictionaries.Remove(tags);

            int calls = 0;
            Func<Guid, BaseDataset> getDatabase = id => id == tags.Id ? tags : null;
            // The counter shows how many reads reach the handler: three reads below give 2 calls.
            Func<Guid, ExtInfoExportSettings> getExport = id => { calls++; return fromHost; };
            ZoneSelectionSettings.GetDatabase += getDatabase;
            ZoneSelectionSettings.GetXlsExportSettings += getExport;
            try
            {
                Assert.Same(tags, settings.DocumentTagValueDictionary);
                Assert.Equal(fromHost.Id, settings.XlsExportSettingsId);
                Assert.Equal(fromHost.Id, settings.XlsExportSettingsId);
                Assert.Same(fromHost, settings.XlsExportSettings);
                Assert.Equal(2, calls);
            }
            finally
            {
                // The events are static, so they are removed even on failure to keep later tests
                // unaffected.
                ZoneSelectionSettings.GetDatabase -= getDatabase;
                ZoneSelectionSettings.GetXlsExportSettings -= getExport;
            }
        }

        [Fact]
        public void AnActionButtonIconIsAPngBesideTheAssembly()
        {
            string folder = Path.GetDirectoryName(typeof(ZoneSelectionActionButton).Assembly.Location);

            // The default icon resolves to icons/execute.png beside the assembly, while a
            // whitespace Icon gives no path.
            Assert.Equal(Path.Combine(folder, "icons", "execute.png"), new ZoneSelectionActionButton().IconPath);
            Assert.Null(new ZoneSelectionActionButton() { Icon = " " }.IconPath);
        }
    }
}
