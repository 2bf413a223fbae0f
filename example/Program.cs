/*
 * Runs the zone selection activity or the dossier list service from the command line and prints
 * the batch state that results. The batch folder becomes the current directory first, because
 * every later relative path (settings.xml, the process file, dictionaries, out, the script)
 * resolves against it. Run fills static host state that the activity reads during Execute. Exit
 * codes: 2 for bad arguments, 1 when Run or Dossier throws, 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using CEActExtraction.Settings;
using CEActZoneSelection;
using CEActZoneSelection.BwListing;
using CEActZoneSelection.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEScripting;

namespace CEActZoneSelection.Example
{
    /// <summary>
    /// The host's part, and no more: reads a batch folder, runs the zone selection activity or the
    /// dossier list service on it and prints what came back.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: run <batch folder> [--schedule] [--designer]\n       dossier <batch folder> [process json] [--origin] [--unconfident-only]";

        public static int Main(string[] args)
        {
            // The mode must be exactly run or dossier and a folder must follow; otherwise the
            // usage is printed before any file is touched.
            if (args.Length < 2 || (args[0] != "run" && args[0] != "dossier"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            Directory.SetCurrentDirectory(Path.GetFullPath(args[1]));
            var settings = LoadSettings("settings.xml");
            // Flags are later arguments starting with --, matched exactly, so an unknown one is
            // ignored; the first other argument names the process file. For example, dossier b
            // my.json --origin reads my.json with isOrigin true.
            var options = args.Skip(2).Where(a => a.StartsWith("--")).ToList();
            string processFile = args.Skip(2).FirstOrDefault(a => !a.StartsWith("--")) ?? "batch.json";
            var process = Crypto.DeserializeDocProcess(processFile);

            try
            {
                if (args[0] == "run")
                    Run(settings, process, options.Contains("--schedule"), options.Contains("--designer"));
                else
                    Dossier(settings, process, options.Contains("--origin"), options.Contains("--unconfident-only"));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
            return 0;
        }

        private static ZoneSelectionSettings LoadSettings(string fileName)
        {
            var xml = new XmlDocument();
            xml.Load(fileName);
            // The result of LoadFromXml is cast back, so it must be a ZoneSelectionSettings or the
            // cast throws InvalidCastException.
            return (ZoneSelectionSettings)new ZoneSelectionSettings().LoadFromXml(xml.DocumentElement, true);
        }

        private static void Run(ZoneSelectionSettings settings, DocumentProcess process, bool isSchedule, bool isDesigner)
        {
            // what the host hands in: its dictionaries, its export profiles (none here) and its mode
            if (Directory.Exists("dictionaries"))
            {
                // Each file's name is parsed as the dictionary's GUID, so a name that is not a
                // GUID throws and the run exits with 1; the full path goes into ConnectionString,
                // the file the dictionary reads its entries from.
                foreach (var file in Directory.GetFiles("dictionaries", "*.txt"))
                    DatabasesCollection.Dictionaries.Add(new Dictionary() { Id = Guid.Parse(Path.GetFileNameWithoutExtension(file)), Name = Path.GetFileName(file), ConnectionString = Path.GetFullPath(file) });
            }
            ZoneSelectionSettings.GetXlsExportSettings += id => null;
            Global.ExecutingAssembly = isSchedule ? ExecutingAssembly.Schedule : ExecutingAssembly.Stand_Alone;
            Global.IsDesignerModeAdvanced = isDesigner;
            // CreateDirectory returns an existing out folder unchanged, so repeated runs share it.
            process.ZoneSelectionWorkingFolder = Directory.CreateDirectory("out").FullName;
            process.MsgWorkingFolder = Directory.GetCurrentDirectory();

            Scripting.ProjectId = settings.ProjectId;
            // The script file is named after the settings profile, so a profile named Invoices
            // reads Invoices.cs from the batch folder; without that file the settings stay as
            // loaded.
            if (File.Exists(settings.Name + ".cs"))
            {
                settings.StoredScript = File.ReadAllText(settings.Name + ".cs");
                settings.UpdateFromStored(RulePasteLogic.AddRule);
            }
            // Wait blocks until compilation ends; a failure surfaces as an AggregateException,
            // which Main catches before the activity starts.
            if (isSchedule)
            {
                // the scheduler finds the project's scripts compiled and loaded already
                Scripting.GetCompilationAssembly(default).Wait();
            }

            IActivity activity = new ZoneSelector(new ConsoleProgress(), process.ProcessId, CancellationToken.None);
            // The bool that Execute returns is dropped; the outcome is read back from the process
            // object the activity changed.
            activity.Execute(process, settings, new FieldPopulator());

            Console.WriteLine($"Activity state: {process.Process.ActivityState}");
            Console.WriteLine($"Process state: {process.Process.ProcessState}");
            Console.WriteLine($"Process tags: '{process.ProcessTag1}' '{process.ProcessTag2}'");
            Console.WriteLine($"Exported process: {process.Process.ExternalProcessObjectPath ?? "(none)"}");
            PrintDocuments(process);
        }

        private static void Dossier(ZoneSelectionSettings settings, DocumentProcess process, bool isOrigin, bool isUnconfidentOnly)
        {
            var service = new BwListingService(new FieldPopulator());
            // Both queries below get this same parameter object; ProgressCallback prints each
            // document number the service reports.
            var parameters = new BwListingParameters()
            {
                Settings = settings,
                DocProcess = process,
                Documents = process.CurrentExportDocuments,
                IsOriginDossierManager = isOrigin,
                CancellationToken = CancellationToken.None,
                ProgressCallback = i => Console.WriteLine($"Document {i}")
            };

            Console.WriteLine("DeleteFieldDossier:");
            var deleted = service.DeleteFieldDossier(parameters);
            PrintItems(process, deleted);
            Console.WriteLine("ExtrapolateDossier:");
            var extrapolated = service.ExtrapolateDossier(parameters);
            PrintItems(process, extrapolated);

            // Deletions are applied before extrapolations, and both only after the two queries
            // have returned.
            service.ApplyTempBwListChanges(isUnconfidentOnly, deleted.Results);
            service.ApplyTempBwListChanges(isUnconfidentOnly, extrapolated.Results);
            Console.WriteLine("After the changes:");
            PrintDocuments(process);
            foreach (var doc in process.CurrentExportDocuments)
            {
                Console.WriteLine($"List stamps of {Path.GetFileName(doc.Media[0].FileName)}: global BL {doc.DossierBlackListGlobalLastUpdate}, global WL {doc.DossierWhiteListGlobalLastUpdate}, "
                    + $"BL all {doc.DossierBlackListAllLastUpdate}, BL invalid {doc.DossierBlackListInvalidLastUpdate}, WL all {doc.DossierWhiteListAllLastUpdate}, WL invalid {doc.DossierWhiteListInvalidLastUpdate}");
            }

            // Status and statistics are printed before and after ClearCache, so the two pairs show
            // what clearing resets.
            Console.WriteLine(service.GetCacheStatus());
            Console.WriteLine(service.GetPerformanceStats());
            service.ClearCache();
            Console.WriteLine(service.GetCacheStatus());
            Console.WriteLine(service.GetPerformanceStats());
        }

        private static void PrintItems(DocumentProcess process, BwListingResult result)
        {
            foreach (var item in result.Results)
            {
                // Null Alternatives print an empty value list.
                string values = item.Alternatives == null ? "" : string.Join(", ", item.Alternatives.Select(a => $"'{a.Value}'"));
                // The document number is one-based; a document absent from CurrentExportDocuments
                // gives IndexOf -1 and prints as 0, and a null ExtractionResult prints no field
                // name.
                Console.WriteLine($"  {item.Action} ({item.SourceList}) document {process.CurrentExportDocuments.IndexOf(item.Document) + 1}, field {item.ExtractionResult?.ExtractionField.Name}, "
                    + $"values {values}, page {item.PageIndex}, description '{item.ExistingDescriptionValue}' -> '{item.NewDescriptionValue}'");
            }
        }

        private static void PrintDocuments(DocumentProcess process)
        {
            foreach (var doc in process.CurrentExportDocuments)
            {
                var media = doc.Media[0];
                Console.WriteLine($"Document {media.FileName} tags [{string.Join(", ", doc.DocumentTags ?? new())}]");
                foreach (var page in media.ValidationPages)
                    Console.WriteLine($"  page {page.PageIndex}: {page.FileName} confirmed {page.IsZoneSelectionConfirmed}");
                foreach (var field in doc.ExtractionResults?.Results ?? new())
                {
                    Console.WriteLine($"  field {field.ExtractionField.Name} bounds {field.ValidationMinConfidenceLower}/{field.ValidationMinConfidenceUpper} confirmed {field.IsValidationConfirmed}");
                    // Typing the loop variable as Alternative casts each element, which reaches
                    // the whitelist flags printed below; an element of another type throws
                    // InvalidCastException.
                    foreach (Alternative alt in field.Alternatives)
                    {
                        // A missing zone prints no zone instead of the corners (left, top)-(right,
                        // bottom).
                        string box = alt.Line == null ? "no zone" : $"({alt.Line.Left},{alt.Line.Top})-({alt.Line.Right},{alt.Line.Bottom})";
                        Console.WriteLine($"    '{alt.Value}' {alt.Confidence} description '{alt.DescriptionValue}' page {alt.PageIndex} {box}"
                            + $" confirmed {alt.IsValidationConfirmed} zone invalid {alt.IsValidationZoneInvalid} whitelist found dossier {alt._isDossierWhitelistFound} global {alt._isGlobalWhitelistFound}");
                    }
                }
            }
        }

        /// <summary>
        /// Progress sink for the activity: each message prints as its type in brackets followed by
        /// its text.
        /// </summary>
        private class ConsoleProgress : IProgress<ProgressMessage>
        {
            public void Report(ProgressMessage value)
            {
                Console.WriteLine($"[{value.Type}] {value.Text}");
            }
        }
    }
}
