/*
 * Runs a zone selection step over a batch of single-medium documents and decides whether the batch
 * needs manual zone correction. Execute drives one fixed sequence over the documents' extraction
 * results: drop empty OCR zones, apply whitelist and blacklist files, extrapolate confident values
 * to other places, merge zones by confidence band, then validate, check zone overlaps and set tags
 * per document. The private helpers all change the documents' extraction results in place, so each
 * later step sees what the earlier ones did. A script helper is re-created from the profile name
 * before most script notifications. When any document needs review, ExportToModule builds JPEG
 * validation pages, moves OCR results out to separate files and serializes the whole process to a
 * JSON file whose path is stored on the process.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActFileConverter;
using CEActFileConverter.Settings;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActExtInfoExport;
using CEActExtraction;
using CEActZoneSelection.Settings;
using CEScripting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace CEActZoneSelection
{
    /// <summary>
    /// Keeps the progress sink, process id and cancellation token given to the constructor, and
    /// reuses them for every progress message, locator run and file conversion.
    /// </summary>
    public class ZoneSelector : IActivity, IDisposable
    {
        private IProgress<ProgressMessage> progress;
        private CancellationToken ct;
        private int processId;
        private WorkflowDocument currentDoc;
        /// <summary>
        /// Replaced on each InitializeScript call, so Execute must initialize it before sending any
        /// script notification or it is still null.
        /// </summary>
        private ScriptEventHelper script;

        public static event Func<List<SettingsProfile>> GetRecognitionSettings;

        public ZoneSelector(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Builds a new ScriptEventHelper every time and drops the previous one; each later
        /// notification goes to the most recently initialized helper.
        /// </summary>
        public void InitializeScript(string scriptName, IDocumentProcess docProcess, Guid projectId)
        {
            script = new ScriptEventHelper();
            script.Initialize(scriptName, progress, processId, docProcess, projectId);
        }

        /// <summary>
        /// Returns true whenever it completes, and reports failure by throwing. The outcome is
        /// written to docProcess.Process.ActivityState instead: ReturnZoneCorrection when any
        /// document was marked modified, otherwise NoActionNeeded.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            docProcess.UpdateExtInfoDbPageCountInit();
            string profileTag = "";
            string profileTagExtra = "";
            // From here on the activity reads only this typed settings object; baseSettings
            // supplies just the Name used when the script is initialized.
            var settings = ObjectCopier.Clone(baseSettings as ZoneSelectionSettings);

            //check all docs have exactly 1 medium
            if (docProcess.CurrentExportDocuments.Any(p => p.Media.Count != 1))
            {
                // The rest of the activity reads each document's only medium by position
                // (Media[0], Media.FirstOrDefault()), so a document with zero or several media is
                // rejected before anything is changed.
                throw new Exception("Zone selection activity requires each document to have exactly 1 medium");
            }

            //filter out all alternatives that have a line but OCR result shows no words
            foreach (var doc in docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults != null))
            {
                foreach (var extRes in doc.ExtractionResults.Results)
                {
                    // Only located alternatives with no OCR words are dropped; alternatives with
                    // no Line at all are kept.
                    extRes.Alternatives.RemoveAll(p => p.Line != null && !p.Line.Words.Any());
                }
            }

            //load script if any and notify start
            InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
            // Collects every reason to send the batch to manual correction: a failed field
            // validation, a script that changed a value, or a confirm type other than
            // InvalidField.
            bool hasModified = false;

            //if batch editing is required the docs must be flattened first to original level 
            //so the batch loaded can modify the batches as needed
            if (settings.AllowBatchEditing)
            {
                docProcess.FlattenDocumentStructure(0);
            }

            //notify script
            script.ProcessBatchLoaded(docProcess);

            // Makes the process tags get converted only while the first document is handled in the
            // validation loop.
            bool isFirstDocumentProcessed = true;

            //ensure all docs have an extraction result set since the recognition module does not assigns extraction
            //results to documents that had not a positive result - we need them so we can be able to assing blacklisting/whitelisting 
            //results and enable users to add manually zones on those
            foreach (var d in docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults == null))
            {
                // After this loop every document has an ExtractionResults object, so the later
                // steps read doc.ExtractionResults.Results without null checks.
                d.ExtractionResults = new ExtractionResults();
            }

            // Counts documents from 1 for progress messages only; it is advanced after each
            // document's overlap checks.
            int docIndex = 1;
            int docCount = docProcess.CurrentExportDocuments.Count();

            //execute the blacklisting/whitelisting BEFORE ANYTHING - all alternatives must bring as overlapped zones
            ExecuteBlackWhiteListing(docProcess, settings, pop, executeWhiteList: true, executeBlackList: settings.MergeZonesLogic != MergeZonesLogic.MergeWithBlacklistAfter);

            //run any needed extrapolations
            ExtrapolateFields(docProcess, settings);

            //assign initial description value
            foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments)
            {
                foreach (var field in doc.ExtractionResults.Results)
                {
                    // Settings are matched to fields by name with case ignored; the first match
                    // wins.
                    var valField = settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (valField != null && !string.IsNullOrWhiteSpace(valField.InitialDescriptionValue))
                    {
                        foreach (var alt in field.Alternatives.Where(p => p.Line != null))
                        {
                            // Only alternatives that have a zone get the description; unlocated
                            // alternatives keep theirs.
                            alt.DescriptionValue = valField.InitialDescriptionValue;
                        }
                    }
                }
            }

            //assign upper and lower confidences
            foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments)
            {
                foreach (var field in doc.ExtractionResults.Results)
                {
                    var valField = settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                    // The thresholds set here are read by MergeAllFields to normalize and band
                    // confidences before ValidateFields sets them again.
                    if (valField != null)
                    {
                        field.ValidationMinConfidenceLower = valField.ValidConfidenceLower;
                        field.ValidationMinConfidenceUpper = valField.ValidConfidenceUpper;
                    }
                    else
                    {
                        // Fields with no settings get 50 for both limits, so a single threshold of
                        // 50 splits their alternatives.
                        field.ValidationMinConfidenceLower = 50;
                        field.ValidationMinConfidenceUpper = 50;
                    }
                }
            }

            //merge multi line values following designated logic if mergelogic is different than no merging
            if (settings.MergeZonesLogic != MergeZonesLogic.NoMerging)
            {
                // MergeAllFields needs the container field on every document and throws when one
                // lacks it.
                MergeAllFields(docProcess, settings);
            }

            //execute blacklisting again AFTER merging
            ExecuteBlackWhiteListing(docProcess, settings, pop, executeWhiteList: false, executeBlackList: true);

            //run any needed data validation & document tagging confirmation
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                // The file name comes from the single medium already checked at the start.
                progress.Report(new ProgressMessage($"-- Validating document ({docIndex} of {docCount}) : {Path.GetFileName(doc.Media.FirstOrDefault().FileName)}", processId, ProgressTypes.Info));

                if (isFirstDocumentProcessed)
                {
                    // Tags are converted from the first document's state only; ProcessTag1 falls
                    // back to the profile name when it ends up empty.
                    if (!string.IsNullOrWhiteSpace(settings.ProfileTag))
                    {
                        docProcess.ProcessTag1 = pop.ConvertText(settings.ProfileTag, docProcess);
                    }

                    if (!string.IsNullOrWhiteSpace(settings.ProfileTagExtra))
                    {
                        docProcess.ProcessTag2 = pop.ConvertText(settings.ProfileTagExtra, docProcess);
                    }

                    if (string.IsNullOrWhiteSpace(docProcess.ProcessTag1))
                    {
                        docProcess.ProcessTag1 = settings.Name;
                    }
                    isFirstDocumentProcessed = false;
                }

                //send message to notify script
                InitializeScript(settings.Name, docProcess, settings.ProjectId);
                script.ProcessDocumentLoaded(doc);

                //validate fields
                if (ValidateFields(settings, doc.ExtractionResults, doc, settings.DocumentValFields, docProcess))
                {
                    hasModified = true;
                }

                //reload script and notify end of process with document validated and eventually force marking batch as modified
                //if the script modifies any value
                if (script.ProcessDocumentValidated(doc))
                {
                    hasModified = true;
                }

                //if confirm type is different than invalid field, we need to mark batch as modified as all fields
                //will require manual revision
                if (settings.ConfirmType != ValidationConfirmTypes.InvalidField)
                {
                    hasModified = true;
                }

                //run local zone overlapping invalidations if activated
                if (!string.IsNullOrWhiteSpace(settings.ZoneSelectionContainerFieldName) && settings.ZoneOverlapRestrictionLevel != ZoneOverlapRestrictionLevels.None)
                {
                    List<IAlternative> invalidAlternatives = new List<IAlternative>();

                    // Only fields that have settings take part; results with no matching settings
                    // entry are never checked for overlaps.
                    foreach (var valField in settings.DocumentValFields.ToList())
                    {
                        var fieldTarget = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase));
                        if (fieldTarget != null)
                        {
                            foreach (var alt in fieldTarget.Alternatives.Where(p => p.Line != null))
                            {
                                // The level picks which zones can clash. With upper 80 and lower
                                // 40, an alternative at 60 is skipped under High, included under
                                // Medium, and always included under Low.
                                switch (settings.ZoneOverlapRestrictionLevel)
                                {
                                    case ZoneOverlapRestrictionLevels.High:
                                        if (alt.Confidence >= valField.ValidConfidenceUpper)
                                        {
                                            invalidAlternatives.Add(alt);
                                        }
                                        break;
                                    case ZoneOverlapRestrictionLevels.Medium:
                                        if (alt.Confidence >= valField.ValidConfidenceLower)
                                        {
                                            invalidAlternatives.Add(alt);
                                        }
                                        break;
                                    case ZoneOverlapRestrictionLevels.Low:
                                        invalidAlternatives.Add(alt);
                                        break;
                                }
                            }
                        }
                    }

                    if (invalidAlternatives.Any())
                    {
                        // Each media index from 0 to the highest index present is scanned, and
                        // then each page index from 0 to the highest on that medium.
                        int maxMedia = invalidAlternatives.Max(p => p.MediaIndex);

                        for (int iMedia = 0; iMedia <= maxMedia; iMedia++)
                        {
                            int maxPage = invalidAlternatives.Where(p => p.MediaIndex == iMedia).Max(p => p.PageIndex);

                            for (int iPage = 0; iPage <= maxPage; iPage++)
                            {
                                //order alts within same media, page
                                var alts = invalidAlternatives.Where(p => p.MediaIndex == iMedia && p.PageIndex == iPage).OrderBy(p => p.Line.Top).ToList();

                                //check all alts with others to see if any overlap
                                for (int iAltSlow = 0; iAltSlow < alts.Count - 1; iAltSlow++)
                                {
                                    for (int iAltFast = iAltSlow + 1; iAltFast < alts.Count; iAltFast++)
                                    {
                                        // Inclusive rectangle test, so edges that only touch count
                                        // as overlap. For example, Left/Right 10–50 and 50–90 with
                                        // shared rows mark both zones invalid. Every pair is
                                        // compared, not only neighbours.
                                        if (alts[iAltSlow].Line.Left <= alts[iAltFast].Line.Right
                                            && alts[iAltSlow].Line.Right >= alts[iAltFast].Line.Left
                                            && alts[iAltSlow].Line.Top <= alts[iAltFast].Line.Bottom
                                            && alts[iAltSlow].Line.Bottom >= alts[iAltFast].Line.Top)
                                        {
                                            alts[iAltSlow].IsValidationZoneInvalid = true;
                                            alts[iAltFast].IsValidationZoneInvalid = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                docIndex++;

                //set document tagging as needed
                if (settings.IsDocumentTaggingAutomated)
                {
                    var hasLocatedZones = false;

                    List<ZoneSelectionField> valFields = settings.DocumentValFields.ToList();

                    //loop extraction results to find any field having located zones
                    foreach (var field in doc.ExtractionResults.Results)
                    {
                        // The loop stops at the first field with a located zone; hasLocatedZones
                        // then picks entry 1 of the dictionary, otherwise entry 0.
                        hasLocatedZones = (field != null && field.Alternatives.Any(p => p.Line != null));
                        if (hasLocatedZones)
                        {
                            break;
                        }
                    }

                    //set document tag with the correct value
                    var dict = DatabasesCollection.Dictionaries.FirstOrDefault(d => d.Id == settings.DocumentTagValueDictionaryId);
                    if (dict != null)
                    {
                        // The entries are loaded before DictionaryDataList is indexed.
                        dict.LoadDataList();
                        var ext = (Dictionary)dict;
                        if (ext.DictionaryDataList.Count > 1)
                        {
                            doc.DocumentTags = new List<string>() { ext.DictionaryDataList[hasLocatedZones ? 1 : 0].Key };
                        }
                    }
                }
            }

            //prepare profile tags for export
            profileTag = pop.ConvertText(settings.ProfileTag, docProcess);
            profileTagExtra = pop.ConvertText(settings.ProfileTagExtra, docProcess);

            if (string.IsNullOrWhiteSpace(profileTag))
            {
                profileTag = settings.Name;
            }

            if (hasModified)
            {
                // The script is told about the batch close with the final state, and the export to
                // the correction module is skipped when running under the scheduler assembly.
                docProcess.Process.ActivityState = ActivityStates.ReturnZoneCorrection;

                //load script if any and notify end of process
                InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
                script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);

                if (Global.ExecutingAssembly != ExecutingAssembly.Schedule)
                {
                    ExportToModule(docProcess, settings, profileTag, profileTagExtra);
                }
            }
            else
            {
                // No document needed review, so nothing is exported and only the batch-close
                // notification is sent.
                docProcess.Process.ActivityState = ActivityStates.NoActionNeeded;

                //load script if any and notify end of process
                InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
                script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);
            }

            return true;
        }
        /// <summary>
        /// Reads list files from a folder given by a converted path, and does nothing when the path
        /// is blank or the folder is missing. Files named WL_*.txt add located zones as new fields
        /// per document. Files named BL_*.txt remove located alternatives whose values appear in
        /// the list from every field.
        /// </summary>
        private void ExecuteBlackWhiteListing(IDocumentProcess docProcess, ZoneSelectionSettings settings, IFieldPopulator pop, bool executeWhiteList, bool executeBlackList)
        {
            var bwListsPath = pop.ConvertText(settings.BWListsPath, docProcess);

            if (!string.IsNullOrWhiteSpace(bwListsPath))
            {
                if (Directory.Exists(bwListsPath))
                {
                    //whitelists - overlap zones as needed per document
                    if (executeWhiteList)
                    {
                        //whitelist zone selection
                        FormatLocator wlLocator = new FormatLocator()
                        {
                            LocatorOcrType = LocatorOcrTypes.StructuredResult
                        };

                        //set OCR settings ID from existing recognition results
                        foreach (var doc in docProcess.CurrentExportDocuments)
                        {
                            // Uses the profile id of the first native-text OCR result found across
                            // the documents; every document is then searched with that one id. If
                            // no document has such a result, OcrSettingsId keeps its default.
                            var ocr = doc.Media[0].OcrResults.FirstOrDefault(p => p.ProfileId != default && p.ResultType == RecogResultTypes.NativeText);
                            if (ocr != null)
                            {
                                wlLocator.OcrSettingsId = ocr.ProfileId;
                                break;
                            }
                        }

                        // A dictionary is looked up by a fixed id in the global
                        // DatabasesCollection and added only when absent, so repeated runs reuse
                        // one entry.
                        var wlDatabase = DatabasesCollection.Dictionaries.FirstOrDefault(p => p.Id == new Guid("BBB01202-A4C8-4378-9001-E34EB986B352"));
                        if (wlDatabase == null)
                        {
                            wlDatabase = new Dictionary()
                            {
                                Id = new Guid("BBB01202-A4C8-4378-9001-E34EB986B352"),
                                Name = "ZSdummy",
                                IgnoreChars = string.Join("", Global.AnonIgnoreChars),
                                IsIgnoreSpaces = false,
                                IsFuzzySearch = false,
                                IsReplaceValues = false,
                                IsIgnoreCase = true
                            };

                            DatabasesCollection.Dictionaries.Add(wlDatabase);
                        }

                        // The pattern settings mirror the dictionary's own settings: case ignored,
                        // AnonIgnoreChars ignored, whole words, and no fuzzy search.
                        wlLocator.Patterns[0].DictionaryId = wlDatabase.Id;
                        wlLocator.Patterns[0].SearchPattern = "§§";
                        wlLocator.Patterns[0].IsFixedText = true;
                        wlLocator.Patterns[0].IgnoreCase = true;
                        wlLocator.Patterns[0].IgnoreChars = string.Join("", Global.AnonIgnoreChars);
                        wlLocator.Patterns[0].IgnoreSpaces = false;
                        wlLocator.Patterns[0].WholeWord = true;
                        wlLocator.Patterns[0].IsFuzzySearch = false;

                        var files = new DirectoryInfo(bwListsPath).GetFileSystemInfos(@"WL_*.txt");

                        // Fallback description for whitelist fields that have no settings of their
                        // own; it is empty when the container field has no settings.
                        var descriptionValue = settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase))?.
                            InitialDescriptionValue ?? "";

                        int docNumber = 0;
                        foreach (var doc in docProcess.CurrentExportDocuments)
                        {
                            //remove all fields but whitelisting fields as the execute method will run all fields
                            //defined in the extinfo db
                            List<IExtractionResult> spFields = new List<IExtractionResult>();
                            // Drops WL_ results that no current whitelist file backs. The name
                            // match with ".txt" is case-sensitive. Items are collected first and
                            // removed afterwards, so the collection is not changed while it is
                            // being enumerated.
                            foreach (var field in doc.ExtractionResults.Results.Where(p => p.ExtractionField.Name.StartsWith("WL_")))
                            {
                                if (!files.Any(p => p.Name.Equals(field.ExtractionField.Name + ".txt")))
                                {
                                    spFields.Add(field);
                                }
                            }
                            spFields.ForEach(p => { doc.ExtractionResults.Results.Remove(p); });

                            docNumber++;
                            progress.Report(new ProgressMessage($"Processing white listing of document {docNumber}", processId, ProgressTypes.Info));

                            var containerField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase));

                            if (containerField == null)
                            {
                                // Whitelisting requires the container field on every document; the
                                // count in the message is 1-based.
                                throw new Exception($"Zone selection container field '{settings.ZoneSelectionContainerFieldName}' does not exist for document {docNumber}");
                            }

                            foreach (var file in files)
                            {
                                var wlField = docProcess.GenerateDocumentFieldResult(doc, Path.GetFileNameWithoutExtension(file.Name));
                                // Set just before Execute, because the pattern points to this
                                // dictionary by id and the locator must read the current file's
                                // list.
                                wlDatabase.ConnectionString = file.FullName;

                                //assign initial description value
                                var valField = settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(wlField.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                                // A whitelist field with its own settings uses its own description
                                // even when that is empty; only fields without settings take the
                                // container's description.
                                string initDescrValue = valField != null ? valField.InitialDescriptionValue : descriptionValue;

                                // The locator runs on this one document, and its matches are
                                // appended to the field returned for this file.
                                wlField.Alternatives.AddRange(wlLocator.Execute(null, new List<WorkflowDocument>() { doc }, processId, progress, ct));

                                foreach (var alt in wlField.Alternatives.Where(p => p.Line != null))
                                {
                                    alt.DescriptionValue = initDescrValue;
                                }
                            }
                        }
                    }

                    if (executeBlackList)
                    {
                        //blacklists
                        foreach (var file in new DirectoryInfo(bwListsPath).GetFileSystemInfos(@"BL_*.txt"))
                        {
                            progress.Report(new ProgressMessage(@"Processing blacklist " + file.Name + " on all documents", processId, ProgressTypes.Info));

                            // Each line is compared whole, with case ignored, against alternative
                            // values; the file is read as ISO-8859-1.
                            var lines = File.ReadAllLines(file.FullName, Encoding.GetEncoding("iso-8859-1"));

                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                var blField = docProcess.GenerateDocumentFieldResult(doc, Path.GetFileNameWithoutExtension(file.Name));

                                foreach (var field in doc.ExtractionResults.Results)
                                {
                                    // The value is stripped of AnonIgnoreChars before comparing.
                                    // For example, if '-' were one of them, "12-34" would be
                                    // compared as "1234". Blank or unlocated alternatives are
                                    // never removed.
                                    field.Alternatives.RemoveAll(p => p.Line != null && !string.IsNullOrWhiteSpace(p.Value) && lines.Any(l => l.Equals(string.Join("", p.Value.Split(Global.AnonIgnoreChars)), StringComparison.InvariantCultureIgnoreCase)));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes values found with confidence at or above a field's upper limit and searches every
        /// document for more places where they occur. Each new zone is added to that field unless
        /// an existing located zone already contains it. Full values are searched as fixed text;
        /// "parts" values are turned into name-like regex alternatives first.
        /// </summary>
        private void ExtrapolateFields(IDocumentProcess docProcess, ZoneSelectionSettings settings)
        {
            // Returns at once when no field asks for extrapolation, so the locator is never built.
            if (!settings.DocumentValFields.Any(p => p.IsExtrapolateFull || p.IsExtrapolateParts))
            {
                return;
            }

            // Keys are cleaned texts mapped to the field they came from. They are gathered across
            // all documents before any search, and the first field to yield a text keeps it.
            Dictionary<string, IExtractionField> extractionFields = new Dictionary<string, IExtractionField>();
            Dictionary<string, IExtractionField> extractionParts = new Dictionary<string, IExtractionField>();

            //collect values from confident alternatives
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                //value can be extrapolated as is
                foreach (var valField in settings.DocumentValFields.Where(p => p.IsExtrapolateFull && !p.IsExtrapolateParts))
                {
                    var fieldTarget = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.OrdinalIgnoreCase));
                    if (fieldTarget != null)
                    {
                        // Dots and other punctuation are removed before matching, so "A.B. Corp"
                        // becomes the key "AB Corp".
                        foreach (var text in fieldTarget.Alternatives.Where(p => p.Line != null && p.Confidence >= valField.ValidConfidenceUpper).Select(p => string.Join("", p.Value.Split(new char[] { '.', ',', ';', ':', '?', '!', '"', '\'', '|' })).Trim()))
                        {
                            if (!extractionFields.ContainsKey(text))
                            {
                                extractionFields.Add(text, fieldTarget.ExtractionField);
                            }
                        }
                    }
                }

                //get mixed values to be split into parts to apply static pattern
                foreach (var valField in settings.DocumentValFields.Where(p => p.IsExtrapolateParts))
                {
                    var fieldTarget = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.OrdinalIgnoreCase));
                    if (fieldTarget != null)
                    {
                        // Dots are kept here, unlike full values, so GetPartType can split on
                        // them; "J. Smith" stays "J. Smith".
                        foreach (var text in fieldTarget.Alternatives.Where(p => p.Line != null && p.Confidence >= valField.ValidConfidenceUpper).Select(p => string.Join("", p.Value.Split(new char[] { ',', ';', ':', '?', '!', '"', '\'', '|' })).Trim()))
                        {
                            if (!extractionParts.ContainsKey(text))
                            {
                                extractionParts.Add(text, fieldTarget.ExtractionField);
                            }
                        }
                    }
                }
            }

            FormatLocator iterator = new FormatLocator();
            iterator.UseFirstAvailableOcrResult = true;
            iterator.LocatorOcrType = LocatorOcrTypes.StructuredResult;
            // One pattern is reused for every search, with its SearchPattern changed before each
            // Execute: fixed text, whole word, case-sensitive, ignoring the listed punctuation.
            iterator.Patterns[0] = new Pattern(true)
            {
                SearchPattern = "",
                IgnoreCase = false,
                IgnoreChars = ".,;:!-\"'",
                IsFixedText = true,
                WholeWord = true,
                IgnoreSpaces = false
            };

            //run extrapolations with static full values
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                foreach (var extraction in extractionFields)
                {
                    iterator.Patterns[0].SearchPattern = extraction.Key;

                    // Runs with process id 0, a discarded progress sink and a token that can never
                    // be cancelled, so these searches report nothing and ignore the activity's
                    // cancellation.
                    foreach (var res in iterator.Execute(null, new List<WorkflowDocument>() { doc }, 0, new Progress<ProgressMessage>(), new CancellationToken(), false))
                    {

                        //add result IF the zone does not exist (to avoid replacing the confident ones
                        bool allow = true;

                        foreach (var extRes in doc.ExtractionResults.Results)
                        {
                            // A match is refused when any located alternative of any field on the
                            // same page fully contains it. For example, an existing zone from Left
                            // 100 to Right 300 blocks a match from 120 to 200 with tops and
                            // bottoms inside.
                            if (extRes.Alternatives.Where(p => p.Line != null).Any(p => p.Line.Left <= res.Line.Left && p.Line.Right >= res.Line.Right && p.Line.Top <= res.Line.Top && p.Line.Bottom >= res.Line.Bottom && p.Line.PageIndex == res.Line.PageIndex))
                            {
                                allow = false;
                            }
                        }

                        if (allow)
                        {
                            //found extrapolation of an static, full value - add it to docProcess
                            doc.ExtractionResults.Results.First(p => p.ExtractionField == extraction.Value).Alternatives.Add(res);
                        }
                    }
                }
            }

            //extrapolate patterns parts
            iterator.Patterns[0].IsFixedText = false;

            string regexPattern = "  (?<=[A-Z])(?=[A-Z][a-z]) |" +
                                "  (?<=[^A-Z])(?=[A-Z]) |" +
                                " (?<=[A-Za-z])(?=[^A-Za-z])";
            Regex wordSplitter = new Regex(regexPattern, RegexOptions.IgnorePatternWhitespace);

            //for this version we don't allow multiline static parts
            Dictionary<string, IExtractionField> extractionCaptures = new Dictionary<string, IExtractionField>();
            // Each usable part key becomes one alternation. For example, "John Smith" is typed
            // SingleSpaceSingle and yields "John Smith|Smith John|J\s?Smith|John|Smith". Keys
            // containing '+' or '\' are skipped, as are keys that yield no values.
            foreach (var od in extractionParts)
            {
                var pType = GetPartType(od.Key);
                if (!od.Key.Contains('+') && !od.Key.Contains("\\"))
                {
                    List<string> values = new List<string>();
                    if (pType != PartType.Other)
                    {
                        GetPartValues(pType, od.Key, values);
                    }
                    if (values.Any() && !extractionCaptures.ContainsKey(string.Join("|", values)))
                    {
                        extractionCaptures.Add(string.Join("|", values), od.Value);
                    }
                }
            }

            int docNbr = 1;

            //extrapolating captures
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                foreach (var part in extractionCaptures)
                {
                    // A failing pattern is reported as an Info message and the next pattern still
                    // runs.
                    try
                    {
                        iterator.Patterns[0].SearchPattern = part.Key;

                        progress.Report(new ProgressMessage("Extrapolating doc " + docNbr.ToString() + " - pattern parts: " + part.Key, processId, ProgressTypes.Info));

                        foreach (var res in iterator.Execute(null, new List<WorkflowDocument>() { doc }, 0, new Progress<ProgressMessage>(), new CancellationToken(), false))
                        {
                            //add result IF the zone does not exist (to avoid replacing the confident ones
                            bool allow = true;

                            foreach (var extRes in doc.ExtractionResults.Results)
                            {
                                if (extRes.Alternatives.Where(p => p.Line != null).Any(p => p.Line.Left <= res.Line.Left && p.Line.Right >= res.Line.Right && p.Line.Top <= res.Line.Top && p.Line.Bottom >= res.Line.Bottom && p.Line.PageIndex == res.Line.PageIndex))
                                {
                                    allow = false;
                                }
                            }

                            if (allow)
                            {
                                //found extrapolation of an static, full value - add it to docProcess
                                doc.ExtractionResults.Results.First(p => p.ExtractionField == part.Value).Alternatives.Add(res);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        progress.Report(new ProgressMessage("Error Extrapolating: " + ex.Message, processId, ProgressTypes.Info));
                    }
                }
                docNbr++;
            }
        }
        /// <summary>
        /// Shape of a cleaned value, as found by GetPartType; GetPartValues uses it to choose which
        /// variants to search for.
        /// </summary>
        private enum PartType
        {
            Single,
            SingleSpaceSingle,
            SingleDotSingle,
            FNameCommaLName,
            FNameCommaLNameMName,
            Other
        }

        /// <summary>
        /// Classifies by comma and space/dot splits, dropping empty pieces. "Smith" gives Single,
        /// "J. Smith" gives SingleSpaceSingle, "Smith,John" gives FNameCommaLName and "Smith,John
        /// Paul" gives FNameCommaLNameMName. "A B C", an empty string and "Smith, John" give Other;
        /// the last because the space after the comma is not upper case.
        /// </summary>
        private PartType GetPartType(string s)
        {
            string[] firstSplit = s.Split(",", StringSplitOptions.RemoveEmptyEntries);
            if (firstSplit.Length == 1)
            {
                string[] basicSplit = s.Split(new string[] { " ", "." }, StringSplitOptions.RemoveEmptyEntries);
                if (basicSplit.Length == 1)
                {
                    return PartType.Single;
                }
                else if (basicSplit.Length == 2)
                {
                    return PartType.SingleSpaceSingle;
                }
            }
            else if (firstSplit.Length == 2 && char.IsUpper(firstSplit[0][0]) && char.IsUpper(firstSplit[1][0]))
            {
                if (firstSplit[1].Contains(" "))
                {
                    return PartType.FNameCommaLNameMName;
                }
                else
                {
                    return PartType.FNameCommaLName;
                }
            }
            return PartType.Other;
        }

        /// <summary>
        /// Appends search alternatives to values, and short tokens are left out to limit loose
        /// matches. For "Smith,John Paul", the text before the comma is kept, words starting upper
        /// case give "J P", and lower-case words give an empty string. The values are "Smith  J P",
        /// " J P Smith", " J P" and "Smith".
        /// </summary>
        private void GetPartValues(PartType partType, string s, List<string> values)
        {
            string[] split = null;
            string[] secondSplit = null;
            switch (partType)
            {
                case PartType.FNameCommaLNameMName:
                    split = s.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    string ln = split[0];
                    string fn = "";
                    string mn = "";
                    secondSplit = split[1].Split(" ", StringSplitOptions.RemoveEmptyEntries);
                    for (int iFN = 0; iFN < secondSplit.Length; iFN++)
                    {
                        if (char.IsUpper(secondSplit[iFN][0]))
                        {
                            fn += (!string.IsNullOrWhiteSpace(fn) ? " " : "") + secondSplit[iFN][0];
                        }
                    }
                    for (int iMN = 0; iMN < secondSplit.Length; iMN++)
                    {
                        if (char.IsLower(secondSplit[iMN][0]))
                        {
                            mn += (!string.IsNullOrWhiteSpace(mn) ? " " : "") + secondSplit[iMN][0];
                        }
                    }
                    values.Add(ln + " " + mn + " " + fn);
                    values.Add(mn + " " + fn + " " + ln);
                    values.Add(mn + " " + fn);
                    if (ln.Length >= 4)
                    {
                        values.Add(ln);
                    }
                    break;
                case PartType.Single:
                    // A single word is used only when it has at least 4 characters, so "Ann"
                    // yields nothing.
                    if (s.Length >= 4)
                    {
                        values.Add(s);
                    }
                    break;
                case PartType.SingleDotSingle:
                    break;
                case PartType.SingleSpaceSingle:
                case PartType.FNameCommaLName:
                    // Uses the first two tokens. The pair and its initial form are added only when
                    // their lengths sum to at least 5, and each token alone only when it has at
                    // least 4 characters. For example, "Al Li" adds nothing at all.
                    secondSplit = s.Split(new string[] { " ", ".", "," }, StringSplitOptions.RemoveEmptyEntries);
                    if (secondSplit[0].Length + secondSplit[1].Length >= 5)
                    {
                        values.Add(secondSplit[0] + " " + secondSplit[1]);
                        values.Add(secondSplit[1] + " " + secondSplit[0]);
                        values.Add(secondSplit[0][0] + @"\s?" + secondSplit[1]);
                    }
                    if (secondSplit[0].Length >= 4)
                    {
                        values.Add(secondSplit[0]);
                    }
                    if (secondSplit[1].Length >= 4)
                    {
                        values.Add(secondSplit[1]);
                    }
                    break;
            }
        }

        /// <summary>
        /// For each document, moves every located alternative from every field into the container
        /// field. Confidences are normalized first, the alternatives are split into three bands by
        /// the container's limits, and each band is merged back. Unlocated alternatives stay where
        /// they were. This throws when a document lacks the container field.
        /// </summary>
        private void MergeAllFields(IDocumentProcess docProcess, ZoneSelectionSettings settings)
        {
            //our source field will always be the ZoneSelection container so we can merge all zones together on a mix
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                var fieldTarget = doc.ExtractionResults.Results.First(p => p.ExtractionField.Name.Equals(settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase));

                List<int> altIndexesToDelete = new List<int>();

                //parition alternatives by confidence according to settings and remove them from source field
                List<IAlternative> altsMeetConf = new List<IAlternative>();
                List<IAlternative> altsBelowUpper = new List<IAlternative>();
                List<IAlternative> altsBelowLower = new List<IAlternative>();

                // The container's limits are captured before normalization and used for banding
                // afterwards.
                int validMinConfUpper = fieldTarget.ValidationMinConfidenceUpper;
                int validMinConfLower = fieldTarget.ValidationMinConfidenceLower;

                //we need to flatten to 100 all alternatives upper which in reality they are masked confident ones, so we don't fail
                //static confidence fields
                foreach (var field in doc.ExtractionResults.Results)
                {
                    foreach (var alt in field.Alternatives.Where(p => p.Line != null))
                    {
                        // Uses each field's own limits; alternatives already at 100 are left
                        // alone. With field limits 90/60 and container limits 80/40, the steps map
                        // 95 to 100, 70 to 40 and 50 to 0, and leave 30 unchanged. Banding then
                        // puts 100 in the confident band, 40 in the middle band, and 0 and 30 in
                        // the low band.
                        if (alt.Confidence != 100d)
                        {
                            if (alt.Confidence >= field.ValidationMinConfidenceUpper)
                            {
                                alt.Confidence = 100d;
                            }
                            else if (alt.Confidence < field.ValidationMinConfidenceUpper && alt.Confidence >= field.ValidationMinConfidenceLower)
                            {
                                alt.Confidence = fieldTarget.ValidationMinConfidenceLower;
                            }
                            else if (alt.Confidence < field.ValidationMinConfidenceLower && alt.Confidence >= validMinConfLower)
                            {
                                alt.Confidence = 0d;
                            }
                        }
                    }
                }
                foreach (var field in doc.ExtractionResults.Results)
                {
                    altIndexesToDelete.Clear();

                    var alts = field.Alternatives;
                    // Every located alternative lands in exactly one band. Indexes are removed
                    // highest first, so earlier removals do not shift the positions still to be
                    // removed.
                    for (int iAlt = 0; iAlt < alts.Count; iAlt++)
                    {
                        if (alts.ElementAt(iAlt).Line != null)
                        {
                            if (alts.ElementAt(iAlt).Confidence >= validMinConfUpper)
                            {
                                altsMeetConf.Add(alts.ElementAt(iAlt));
                                altIndexesToDelete.Add(iAlt);
                            }
                            else if (alts.ElementAt(iAlt).Confidence >= validMinConfLower)
                            {
                                altsBelowUpper.Add(alts.ElementAt(iAlt));
                                altIndexesToDelete.Add(iAlt);
                            }
                            else
                            {
                                altsBelowLower.Add(alts.ElementAt(iAlt));
                                altIndexesToDelete.Add(iAlt);
                            }
                        }
                    }
                    altIndexesToDelete.OrderByDescending(p => p).ToList().ForEach(p => { field.Alternatives.RemoveAt(p); });
                }

                //get all field descriptions
                List<string> descriptionValuesPriority = settings.DocumentValFields.Where(p => !string.IsNullOrWhiteSpace(p.InitialDescriptionValue)).Select(p => p.InitialDescriptionValue).ToList();

                //merge all table cells back as alternatives exceeding confidence
                MergeZones(docProcess, fieldTarget, altsMeetConf, descriptionValuesPriority);

                //merge all field alternative parts back as alternatives below max but over min confidence
                MergeZones(docProcess, fieldTarget, altsBelowUpper, descriptionValuesPriority);
                RemoveDuplicateUnconfident(fieldTarget, validMinConfUpper);

                //merge all table cells back as unconfident results including any non confident results
                MergeZones(docProcess, fieldTarget, altsBelowLower, descriptionValuesPriority);
                RemoveDuplicateUnconfident(fieldTarget, validMinConfLower);
            }
        }

        /// <summary>
        /// Sorts by media, page, Top and Left, then groups alternatives on the same medium and page
        /// with exactly equal Top whose Left does not pass the group's running right edge. Each
        /// group becomes one alternative via MergeAlternatives, appended to fieldTarget. For
        /// example, at Top 100, zones 10–50 and 45–80 merge, while a zone at 90–120 starts a new
        /// group.
        /// </summary>
        private void MergeZones(IDocumentProcess docProcess, IExtractionResult fieldTarget, List<IAlternative> alts, List<string> descriptionValuePriority)
        {
            //merge back regions that had the same parent table so it can be validated as we want
            if (alts.Any())
            {
                var orderedAlts = alts.OrderBy(p => p.MediaIndex).ThenBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ThenBy(p => p.Line.Left).ToList();

                List<IAlternative> currentAlt = new List<IAlternative>();

                currentAlt.Add(orderedAlts.First());
                double maxRight = orderedAlts.First().Line.Right;

                for (int iAlt = 1; iAlt < orderedAlts.Count(); iAlt++)
                {
                    if (currentAlt.Last().MediaIndex == orderedAlts[iAlt].MediaIndex &&
                        currentAlt.Last().PageIndex == orderedAlts[iAlt].PageIndex &&
                        currentAlt.Last().Line.Top == orderedAlts[iAlt].Line.Top &&
                        maxRight >= orderedAlts[iAlt].Line.Left)
                    {
                        currentAlt.Add(orderedAlts[iAlt]);
                        maxRight = Math.Max(maxRight, orderedAlts[iAlt].Line.Right);
                    }
                    else
                    {
                        fieldTarget.Alternatives.Add(docProcess.MergeAlternatives(currentAlt, descriptionValuePriority));
                        currentAlt.Clear();
                        currentAlt.Add(orderedAlts[iAlt]);
                        maxRight = orderedAlts[iAlt].Line.Right;
                    }
                }
                if (currentAlt.Any())
                {
                    fieldTarget.Alternatives.Add(docProcess.MergeAlternatives(currentAlt, descriptionValuePriority));
                }
            }
        }

        /// <summary>
        /// Walks the container's located alternatives in reading order with a reference that moves
        /// to each alternative at or above minConfidence. An alternative below minConfidence that
        /// shares the reference's medium, page and Top and lies within its Left–Right span is
        /// removed. For example, with a reference spanning 10–200, a low zone at 40–90 is dropped.
        /// The first alternative is the starting reference whatever its confidence.
        /// </summary>
        private void RemoveDuplicateUnconfident(IExtractionResult fieldTarget, int minConfidence)
        {
            //now remove merged alternatives below the minimum confidence when they are repeated (duplicated - showing again same thing separated as words) IF they are in same zone
            var orderedAlts = fieldTarget.Alternatives.Where(p => p.Line != null).OrderBy(p => p.MediaIndex).ThenBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ThenBy(p => p.Line.Left).ToList();

            if (orderedAlts.Any())
            {
                List<IAlternative> currentAltsToRemove = new List<IAlternative>();

                IAlternative reference = orderedAlts[0];

                for (int iAlt = 1; iAlt < orderedAlts.Count; iAlt++)
                {
                    if (orderedAlts[iAlt].Confidence < minConfidence && reference.MediaIndex == orderedAlts[iAlt].MediaIndex && reference.PageIndex == orderedAlts[iAlt].PageIndex &&
                        reference.Line.Top == orderedAlts[iAlt].Line.Top && reference.Line.Right >= orderedAlts[iAlt].Line.Right && reference.Line.Left <= orderedAlts[iAlt].Line.Left)
                    {
                        currentAltsToRemove.Insert(0, orderedAlts[iAlt]);
                    }
                    else if (orderedAlts[iAlt].Confidence >= minConfidence)
                    {
                        reference = orderedAlts[iAlt];
                    }
                }

                if (currentAltsToRemove.Any())
                {
                    foreach (var p in currentAltsToRemove)
                    {
                        fieldTarget.Alternatives.Remove(p);
                    }
                }
            }
        }

        /// <summary>
        /// Validates the document extraction fields according to the value validation fields assigned
        /// </summary>
        /// <param name="valFields">Zone selection fields assigned per document type</param>
        /// <param name="doc">Document to be tested against the given validation fields.</param>
        /// <returns>True if any of the fields fails to meet the validation requirements</returns>
        private bool ValidateFields(ZoneSelectionSettings settings, IExtractionResults results, WorkflowDocument doc, List<ZoneSelectionField> valFields, IDocumentProcess docProcess)
        {
            bool hasModified = false;

            foreach (var field in results.Results)
            {
                if (!field.Alternatives.Any())
                {
                    // A placeholder alternative is added to each empty field, so every field has
                    // at least one alternative to confirm and to report an error from.
                    field.Alternatives.Add(new Alternative());
                }
            }

            //set minimum lower and upper limits for each field
            foreach (var field in results.Results)
            {
                //get the correct expected value assigned to the field
                var val = valFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                if (val != null)
                {
                    field.ValidationMinConfidenceLower = val.ValidConfidenceLower;
                    field.ValidationMinConfidenceUpper = val.ValidConfidenceUpper;
                }
            }

            //confirm alternatives as needed
            foreach (var field in results.Results)
            {
                //get the correct expected value assigned to the field
                var val = valFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                if (val != null)
                {
                    switch (settings.ConfirmType)
                    {
                        case ValidationConfirmTypes.ZoneSelectionFieldUnconfidentUpper:
                            // Alternatives are confirmed one by one against the field's threshold;
                            // other confirm types mark the whole field as confirmed instead.
                            field.Alternatives.ForEach(p => p.IsValidationConfirmed = p.Confidence >= val.ValidConfidenceUpper);
                            break;
                        case ValidationConfirmTypes.ZoneSelectionFieldUnconfidentLower:
                            field.Alternatives.ForEach(p => p.IsValidationConfirmed = p.Confidence >= val.ValidConfidenceLower);
                            break;
                        default:
                            field.IsValidationConfirmed = true;
                            break;
                    }

                    //invalid fields require manual validation
                    if (!field.IsValidationValid && !field.IsValidationAlwaysValid)
                    {
                        progress.Report(new ProgressMessage($"Batch marked for manual validation. Invalid field '{field.ExtractionField.Name}' : {field.Alternatives.FirstOrDefault()?.ErrDescription}", processId, ProgressTypes.Info));
                        hasModified = true;
                    }
                }
            }

            return hasModified;
        }

        /// <summary>
        /// Prepares the process for the correction user interface. Each medium gets JPEG validation
        /// pages, confirmation flags are reset, stored collections are cleared, OCR results are
        /// written to separate files, and finally the whole process is serialized to
        /// &lt;processId&gt;.json in the zone selection working folder.
        /// </summary>
        private void ExportToModule(IDocumentProcess docProcess, ZoneSelectionSettings settings, string profileTag, string profileTagExtra)
        {
            //save docProcess object to be picked by the Zone Selection user interface
            string jsonFile = Path.Combine(docProcess.ZoneSelectionWorkingFolder, processId.ToString() + ".json");

            // Every supported format is allowed and output is split into pages; this is used only
            // for files that need converting first.
            ConvertSettings cs = new ConvertSettings()
            {
                SelectedFileFormats = Enum.GetValues(typeof(SupportedFileFormats)).Cast<SupportedFileFormats>().ToList()
            };
            cs.GeneralSettings.ConversionFormat = ConversionFormats.SeparatePages;

            //clear archived media as many times as required (primary fix when re-entering documents that
            //have failed on another attempt)
            docProcess.Attachments.ForEach(p => p.ClearArchivedMedia());

            //generate media versions suitable for validation display based on their file extensions
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                var validationPages = new List<ValidationPage>();

                foreach (var imgFile in doc.Media)
                {
                    // Pages are rebuilt when none exist, when the first page file is missing, or
                    // when its path does not contain the message working folder; otherwise
                    // existing pages are reused.
                    if (!imgFile.ValidationPages.Any() || 
                        !File.Exists(imgFile.ValidationPages[0].FileName) || 
                        !imgFile.ValidationPages[0].FileName.Contains(docProcess.MsgWorkingFolder))
                    {
                        imgFile.ValidationPages.Clear();

                        //we allow jpeg files under 200K to bypass validation version generation.
                        if (!Path.GetExtension(imgFile.FileName).StartsWith(".jpeg") || new FileInfo(imgFile.FileName).Length > 200000)
                        {
                            string ext = Path.GetExtension(imgFile.FileName);
                            // Output prefix: the converters append the page index and ".jpg", so
                            // "invoice.pdf" produces "invoice_vc_<guid>_0.jpg" and so on beside
                            // the source file.
                            string target = Path.Combine(Path.GetDirectoryName(imgFile.FileName), Path.GetFileNameWithoutExtension(imgFile.FileName) + "_vc_" + Guid.NewGuid().ToString() + "_");

                            switch (ext.ToLower())
                            {
                                case ".tif":
                                case ".jpg":
                                case ".png":
                                case ".bmp":
                                case ".tiff":
                                case ".jpeg":
                                    //here we can work with ImageMagicks to generate a full quality jpeg - but pages
                                    //must be copied in this case to dest folder from original to not be processed more than one time!
                                    validationPages = ConvertImageToJpg(settings.ExportQuality, imgFile.FileName, target);
                                    break;
                                case ".pdf":
                                    validationPages = ConvertPdfToJpg(settings.ExportQuality, imgFile.FileName, target);
                                    break;
                                default:
                                    //the file is converted to a Pdf first, then each Pdf page is rendered to a jpeg
                                    //as files like Excel or eml have no page layout except in a PDF

                                    //convert to pdf first
                                    var convertedFile = new FileConverter(progress, processId, ct).ConvertFile(imgFile.FileName, cs, doc).Item1.First();

                                    target = Path.Combine(Path.GetDirectoryName(imgFile.FileName), Path.GetFileNameWithoutExtension(convertedFile) + "_vc_" + Guid.NewGuid().ToString() + "_");
                                    validationPages = ConvertPdfToJpg(settings.ExportQuality, convertedFile, target);
                                    break;
                            }
                        }
                        else
                        {
                            //the file is a jpeg containing a single page - no need to convert, take the original file
                            validationPages.Add(new ValidationPage(imgFile.FileName, 0));
                        }

                        //assign validation pages
                        imgFile.ValidationPages = validationPages;
                    }

                    currentDoc = doc;

                    //reset confirmation of document/pages if applicable
                    switch (settings.ConfirmType)
                    {
                        case ValidationConfirmTypes.ZoneSelectionDocument:
                            imgFile.ValidationPages[0].IsZoneSelectionConfirmed = false;
                            break;
                        case ValidationConfirmTypes.ZoneSelectionPage:
                        case ValidationConfirmTypes.ZoneSelectionFieldUnconfidentUpper:
                        case ValidationConfirmTypes.ZoneSelectionFieldUnconfidentLower:
                            imgFile.ValidationPages.ForEach(p => p.IsZoneSelectionConfirmed = false);
                            break;
                        case ValidationConfirmTypes.InvalidField:
                            break;
                        default:
                            break;
                    }
                }
            }

            //clear stored locators (as they contain db so not required for this module)
            docProcess.StoredLocators.Clear();
            docProcess.StoredDatabases.Clear();
            docProcess.StoredValidationRules.Clear();
            docProcess.StoredFormatters.Clear();

            DatabasesCollection.AllItems.ForEach(p => { p.UnloadDatabase(); });

            // Only projects matching the settings' project id are added to the process for the
            // interface.
            ProjectsCollection.Projects.Where(p => p.ProjectId == settings.ProjectId).ToList().ForEach(p =>
            {
                docProcess.StoredProjects.Add(p);
            });


            //this json must be loaded by the user interface then the process-tabcloser will release the
            //process to the export module                
            docProcess.StoreProcessId();

            //point the process to the exported json
            docProcess.Process.ExternalProcessObjectPath = jsonFile;
            // Together with ExternalProcessObjectPath, this state hands the process to the
            // correction interface, which loads the JSON.
            docProcess.Process.ProcessState = ProcessStates.SendToCorrectionUI;

            docProcess.ConfigId = Global.LoadedConfigId;

            //clean the DB locator results since we cannot serialize them - we dont't need them on the zone selection module
            LocatorsCollection.DatabaseLocators.ForEach(p => { (p as IDatabaseLocator).Results?.Clear(); });

            //store settings id to be used again on the next step
            docProcess.ExternalActivitySettingsId = settings.Id;

            // Covers documents at all levels. Each medium's OCR results are written to a new file
            // named by a GUID in the working folder, the path is recorded, and the list is then
            // cleared and set to null so the JSON does not carry them.
            foreach (var doc in docProcess.AllDocumentsAllLevels)
            {
                foreach (var media in doc.Media.Where(p => p.OcrResults != null))
                {
                    var f = Path.Combine(docProcess.ZoneSelectionWorkingFolder, Guid.NewGuid().ToString());
                    Crypto.SerializeOcrResults(f, media.OcrResults, docProcess.ProcessId);
                    media.OcrResultsExportFile = f;
                    media.OcrResults.Clear();
                    media.OcrResults = null;
                }
            }


            foreach (var doc in docProcess.AllDocumentsAllLevels)
            {
                // Executed locators are replaced with empty lists before serialization.
                doc.ExecutedLocators = new List<ILocator>();
            }

            // Runs last, so the JSON reflects every change above.
            Crypto.SerializeDocProcess(jsonFile, docProcess);
        }

        /// <summary>
        /// Generates a high quality image from the given PDF page, extracting the
        /// embedded image when the page holds a single image and no text.
        /// </summary>
        /// <param name="srcFile">Full path to the document to be separated</param>
        /// <param name="destFile">Full path to the file to be generated</param>
        /// <param name="iPage">Page number to be separated</param>
        /// <returns>Name of the generated file</returns>
        public string GenerateHighQualityImage(string srcFile, string destFile, int iPage)
        {
            // Makes at most two attempts with 500 ms between them; when both fail, the loop ends
            // and the generic exception below is thrown. The output name is destFile plus the
            // zero-based page index plus ".jpg".
            int tries = 0;
            string fileName = destFile + iPage + ".jpg";
            while (tries < 2)
            {
                try
                {
                    using (Aspose.Pdf.Document inputPdf = new Aspose.Pdf.Document(srcFile))
                    {
                        // Aspose page indexes start at 1, hence iPage + 1.
                        using (Aspose.Pdf.Page pdfLocPage = inputPdf.Pages[iPage + 1])
                        {
                            //try to extract the original raw, full resolution image from the document
                            if (pdfLocPage.Resources.Images.Count == 1)
                            {
                                // Searches with a regex for any run of non-space characters;
                                // finding none means the page carries no text.
                                Aspose.Pdf.Text.TextFragmentAbsorber fa = new Aspose.Pdf.Text.TextFragmentAbsorber(@"[\S]+", new Aspose.Pdf.Text.TextSearchOptions(true));
                                pdfLocPage.Accept(fa);

                                if (fa.TextFragments.Count == 0)
                                {
                                    //extract full image to jpeg
                                    using (FileStream fileStream = new FileStream(fileName, FileMode.CreateNew))
                                    {
                                        // Image collections in Aspose.Pdf also start at index 1,
                                        // so this is the only image on the page.
                                        pdfLocPage.Resources.Images[1].Save(fileStream);
                                    }
                                }
                                else
                                {
                                    //render the page as is to disk as this is the correct way to extract a page containing text elements - because sometimes we want to
                                    //see pdf text, fonts, etc as rendered in good quality by the renderer
                                    new Aspose.Pdf.Devices.JpegDevice(new Aspose.Pdf.Devices.Resolution(200), 100).
                                        Process(inputPdf.Pages[iPage + 1], fileName);
                                    inputPdf.Pages[iPage + 1].Dispose();
                                }
                            }
                            else
                            {
                                //render the page as is to disk as an image
                                new Aspose.Pdf.Devices.JpegDevice(new Aspose.Pdf.Devices.Resolution(200), 100).
                                    Process(inputPdf.Pages[iPage + 1], fileName);
                                inputPdf.Pages[iPage + 1].Dispose();
                            }
                        }
                    }
                    return fileName;
                }
                catch (Exception)
                {
                    //no chance?
                    if (tries < 2)
                    {
                        Thread.Sleep(500);
                        tries++;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            throw new Exception("Error generating validation export file for '" + Path.GetFileName(srcFile) + "'");
        }

        /// <summary>
        /// Renders every PDF page to outFile plus a zero-based index plus ".jpg" and returns one
        /// ValidationPage per page. Quality maps as High to 300 dpi at 80, Normal to 200 dpi at 50,
        /// and Low to 150 dpi at 10. Up to four attempts are made with 2 s between them, and the
        /// fourth runs at Low quality.
        /// </summary>
        public List<ValidationPage> ConvertPdfToJpg(ValidationExportQuality quality, string inFile, string outFile)
        {
            int tries = 0;
            var validationPages = new List<ValidationPage>();

            var currentQuality = quality;

            while (tries < 4)
            {
                try
                {
                    int iPage = 0;
                    // Cleared at each attempt, so pages from a failed attempt are not returned
                    // twice.
                    validationPages.Clear();

                    using (Aspose.Pdf.Document inputPdf = new Aspose.Pdf.Document(inFile))
                    {
                        foreach (Aspose.Pdf.Page page in inputPdf.Pages)
                        {
                            Aspose.Pdf.Devices.JpegDevice jpegDevice = null;
                            var fileName = outFile + iPage + ".jpg";
                            switch (currentQuality)
                            {
                                //we respect the original resolution from the original Pdf
                                case ValidationExportQuality.High:
                                    jpegDevice = new Aspose.Pdf.Devices.JpegDevice(new Aspose.Pdf.Devices.Resolution(300), 80);
                                    break;
                                case ValidationExportQuality.Normal:
                                    jpegDevice = new Aspose.Pdf.Devices.JpegDevice(new Aspose.Pdf.Devices.Resolution(200), 50);
                                    break;
                                case ValidationExportQuality.Low:
                                    jpegDevice = new Aspose.Pdf.Devices.JpegDevice(new Aspose.Pdf.Devices.Resolution(150), 10);
                                    break;
                                default:
                                    // This throw is caught below like any rendering error, so an
                                    // unknown quality is retried and the fourth attempt runs at
                                    // Low.
                                    throw new Exception("Unhandled validation export quality: " + quality);
                            }

                            progress.Report(new ProgressMessage("Converting " + Path.GetFileName(inFile) + " to " + Path.GetFileName(fileName), processId, ProgressTypes.Info));
                            jpegDevice.Process(page, fileName);

                            //release pdf memory
                            page.Dispose();

                            validationPages.Add(new ValidationPage(fileName, iPage));

                            iPage++;
                        }
                        return validationPages;
                    }
                }
                catch (Exception ex)
                {
                    //no chance?
                    if (tries < 4)
                    {
                        Thread.Sleep(2000);
                        tries++;
                        // Trace: failures move tries to 1, 2 and then 3, which switches to Low; a
                        // fourth failure makes tries 4, ending the loop with the exception below.
                        if (tries == 3)
                        {
                            currentQuality = ValidationExportQuality.Low;
                        }
                    }
                    else
                    {
                        throw new Exception("Error generating validation export file for '" + Path.GetFileName(inFile) + "' : " + ex.Message);
                    }
                    continue;
                }
            }
            throw new Exception("Error generating validation export file for '" + Path.GetFileName(inFile) + "'");
        }

        /// <summary>
        /// Writes each frame of a possibly multi-frame image, such as a multi-page TIFF, to outFile
        /// plus a zero-based index plus ".jpg". There is no retry; any failure is rethrown with the
        /// file name.
        /// </summary>
        public List<ValidationPage> ConvertImageToJpg(ValidationExportQuality quality, string inFile, string outFile)
        {
            var validationPages = new List<ValidationPage>();
            try
            {
                // Frames are counted once and then read one at a time, so only a single frame is
                // in memory at once.
                int frameCount = ImageMagick.MagickImageInfo.ReadCollection(inFile).Count();

                for (int i = 0; i < frameCount; i++)
                {
                    var rs = new ImageMagick.MagickReadSettings()
                    {
                        FrameIndex = (uint)Math.Max(0, i),
                        FrameCount = 1
                    };

                    using (var image = new ImageMagick.MagickImage(inFile, rs))
                    {
                        progress.Report(new ProgressMessage("Cleaning page " + (i + 1) + " of " + frameCount, processId, ProgressTypes.Info));

                        // High keeps the source resolution at quality 80. Normal resamples to 200
                        // dpi at quality 50. Low resamples to 200 dpi with 1-bit depth and Group4
                        // compression at quality 10.
                        switch (quality)
                        {
                            case ValidationExportQuality.High:
                                image.Quality = 80;
                                image.Settings.Compression = ImageMagick.CompressionMethod.JPEG;
                                break;
                            case ValidationExportQuality.Normal:
                                image.Quality = 50;
                                image.Resample(200, 200);
                                image.Settings.Compression = ImageMagick.CompressionMethod.JPEG;
                                break;
                            case ValidationExportQuality.Low:
                                image.Quality = 10;
                                image.Resample(200, 200);
                                image.Depth = 1;
                                image.Settings.Compression = ImageMagick.CompressionMethod.Group4;
                                break;
                            default:
                                throw new Exception("Unhandled validation export quality: " + quality);
                        }

                        image.Write(outFile + i + ".jpg");

                        validationPages.Add(new ValidationPage(outFile + i + ".jpg", i));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error generating validation export file for '" + Path.GetFileName(inFile) + "' : " + ex.Message);
            }

            return validationPages;
        }

        /// <summary>
        /// Has no body, so disposing an instance changes nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
