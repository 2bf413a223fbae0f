/*
 * Builds case-insensitive blacklist and whitelist dictionaries from semicolon-separated text files
 * in a lists folder, then uses them in two ways. DeleteFieldDossier records removals of matching
 * alternatives from a document's extraction results. ExtrapolateDossier records additions of
 * alternatives found by searching the document's OCR text. Both public entry points drop external
 * documents, fetch the consolidated lists through a 30-second cache, and finish by stamping every
 * document with the current write times of the six list files so the next run can skip entries
 * that are not newer. Loading a list file may first rewrite it so each line starts with a
 * timestamp and whitelist lines carry a description. Removals, additions, description changes and
 * page unconfirmations are returned as BwListResultItem records for ApplyTempBwListChanges to
 * carry out, while confidence and whitelist flags on existing matching alternatives are changed on
 * the spot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CEActFileConverter;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;
using CEActZoneSelection.Helpers;
using CEActZoneSelection.Settings;
using static CEActZoneSelection.BwListing.BwListResultItem;

namespace CEActZoneSelection.BwListing
{
    /// <summary>
    /// Keeps the last consolidated lists and the inputs that produced them in instance fields, so
    /// one instance reused across calls shares that cache.
    /// </summary>
    public class BwListingService
    {
        /// <summary>
        /// One list entry after consolidation: the trimmed value (also the dictionary key), the
        /// timestamp read from its file line, which list file it came from, and, for whitelist
        /// entries, the description column.
        /// </summary>
        public class ConsolidatedListEntry
        {
            public string Value { get; set; }
            public DateTime Timestamp { get; set; }
            public SourceListType Source { get; set; }
            public string DescriptionValue { get; set; }
            /// <summary>
            /// Starts true and nothing in this class sets it false, yet both appliers skip entries
            /// where it is false.
            /// </summary>
            public bool IsActive { get; set; } = true;
        }

        /// <summary>
        /// When true, the global and dossier blacklist cutoffs are dropped, so every blacklist
        /// entry is loaded regardless of the documents' last-update times. The global whitelist
        /// cutoff is then also skipped, because it is only computed when a global blacklist cutoff
        /// exists. The dossier whitelist cutoff does not read this flag.
        /// </summary>
        public bool IsIgnoreTimeStamps { get; set; } = false;
        private readonly IFieldPopulator _fieldPopulator;
        /// <summary>
        /// Cached results of the last consolidation. Both being null means there is no usable
        /// cache, which GetCacheStatus, GetPerformanceStats and EstimateMemoryUsage report as
        /// empty.
        /// </summary>
        private Dictionary<string, ConsolidatedListEntry> _cachedBlacklist;
        private Dictionary<string, ConsolidatedListEntry> _cachedWhitelist;
        /// <summary>
        /// Key string built in GetConsolidatedLists; it is compared together with the stored
        /// document list.
        /// </summary>
        private string _lastCacheKey;
        /// <summary>
        /// Holds the same list object that was passed in, not a copy; on the next call it is
        /// compared element by element with SequenceEqual.
        /// </summary>
        private List<WorkflowDocument> _lastCacheDocuments;
        /// <summary>
        /// Time the cache was last filled, and also the reference point for detecting list files
        /// written since then. It is MinValue after construction or ClearCache.
        /// </summary>
        private DateTime _lastCacheTime;
        /// <summary>
        /// Set at the start of ExtrapolateDossier from the container field's
        /// InitialDescriptionValue. It is used when a whitelist file is rewritten to add a missing
        /// description column. Before the first ExtrapolateDossier call it is null, which string
        /// interpolation writes as an empty column.
        /// </summary>
        private string _defaultDescriptionValue;

        // Cache management
        public BwListingService(IFieldPopulator pop) {
            // Stores the populator used to resolve the lists folder path. The cache starts empty,
            // so the first GetConsolidatedLists call always loads from disk.
            _fieldPopulator = pop;
            _cachedBlacklist = null;
            _cachedWhitelist = null;
            _lastCacheKey = null;
            _lastCacheTime = DateTime.MinValue;
        }

        /// <summary>
        /// Returns the cached pair only when all of these hold: both dictionaries exist, the key
        /// matches, the document list has the same elements in the same order, the cache is under
        /// 30 seconds old, and none of the six list files was written after the cache time.
        /// Otherwise it consolidates from disk and replaces the cache. Callers receive the cached
        /// dictionary objects themselves, not copies.
        /// </summary>
        private (Dictionary<string, ConsolidatedListEntry> blacklist, Dictionary<string, ConsolidatedListEntry> whitelist) GetConsolidatedLists(
            string bwListsPath,
            string processIdExternal,
            List<WorkflowDocument> documentsToProcess,
            bool isOriginDossierManager)
        {
            // The cutoffs are built from the documents' last-update times and IsIgnoreTimeStamps,
            // so the cache is reused only for the same documents and the same setting.
            var currentCacheKey = $"{bwListsPath}|{processIdExternal}|{isOriginDossierManager}|{IsIgnoreTimeStamps}|{documentsToProcess.Count}";
            
            // Check if we need to refresh cache
            if (_cachedBlacklist != null && _cachedWhitelist != null && 
                _lastCacheKey == currentCacheKey && _lastCacheDocuments.SequenceEqual(documentsToProcess) &&
                (DateTime.Now - _lastCacheTime).TotalSeconds < 30) // 30 second cache
            {
                // Check if any BwList files have been modified since last cache
                if (!HasBwListFilesChanged(bwListsPath, processIdExternal))
                {
                    // Reached only when no list file has a write time after the cache time;
                    // otherwise execution falls through to a full reload.
                    return (_cachedBlacklist, _cachedWhitelist);
                }
            }
            
            // Cache miss or expired - load fresh data
            var result = ConsolidateAllLists(bwListsPath, processIdExternal, documentsToProcess, isOriginDossierManager);
            
            // Update cache
            _cachedBlacklist = result.blacklist;
            _cachedWhitelist = result.whitelist;
            _lastCacheKey = currentCacheKey;
            _lastCacheDocuments = documentsToProcess;
            // Taken after consolidation, so files rewritten by LoadTimestampedFileEntries during
            // this load normally carry write times at or before this value and do not invalidate
            // the cache on the next call. Files later created by UpdateTimestamps are newer and do
            // trigger a reload.
            _lastCacheTime = DateTime.Now;
            
            return result;
        }

        /// <summary>
        /// Checks the two global and four dossier list files by name. A missing file counts as
        /// unchanged, so a file deleted since the last load does not by itself trigger a reload.
        /// Both sides of the comparison are local times (LastWriteTime and DateTime.Now).
        /// </summary>
        private bool HasBwListFilesChanged(string bwListsPath, string processIdExternal)
        {
            try
            {
                var filesToCheck = new[]
                {
                    Path.Combine(bwListsPath, "[Global]_BL_All.txt"),
                    Path.Combine(bwListsPath, "[Global]_WL_All.txt"),
                    Path.Combine(bwListsPath, $"[{processIdExternal}]_BL_All.txt"),
                    Path.Combine(bwListsPath, $"[{processIdExternal}]_BL_Invalid.txt"),
                    Path.Combine(bwListsPath, $"[{processIdExternal}]_WL_All.txt"),
                    Path.Combine(bwListsPath, $"[{processIdExternal}]_WL_Invalid.txt")
                };

                foreach (var file in filesToCheck)
                {
                    if (File.Exists(file))
                    {
                        var fileInfo = new FileInfo(file);
                        if (fileInfo.LastWriteTime > _lastCacheTime)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                // If we can't check file times, assume files have changed to be safe
                return true;
            }
        }

        /// <summary>
        /// Forces the next GetConsolidatedLists call to reload. _lastCacheDocuments is left as is;
        /// it is not read again until the dictionaries are set, because the null checks come first
        /// in the cache condition.
        /// </summary>
        public void ClearCache()
        {
            _cachedBlacklist = null;
            _cachedWhitelist = null;
            _lastCacheKey = null;
            _lastCacheTime = DateTime.MinValue;
        }

        /// <summary>
        /// Returns a one-line summary for diagnostics. The key is cut to its first 50 characters
        /// and '...' is always appended, so a 30-character key prints in full followed by '...'.
        /// </summary>
        public string GetCacheStatus()
        {
            if (_cachedBlacklist == null || _cachedWhitelist == null)
            {
                return "Cache: Empty";
            }

            var cacheAge = DateTime.Now - _lastCacheTime;
            var key = _lastCacheKey != null ? _lastCacheKey.Substring(0, Math.Min(50, _lastCacheKey.Length)) + "..." : "null";
            
            return $"Cache: {_cachedBlacklist.Count} BL entries, {_cachedWhitelist.Count} WL entries, " +
                   $"Age: {cacheAge.TotalSeconds:F1}s, Key: {key}";
        }

        /// <summary>
        /// Consolidates all lists into in-memory dictionaries
        /// </summary>
        private (Dictionary<string, ConsolidatedListEntry> blacklist, Dictionary<string, ConsolidatedListEntry> whitelist) ConsolidateAllLists(
            string bwListsPath,
            string processIdExternal,
            List<WorkflowDocument> documentsToProcess,
            bool isOriginDossierManager)
        {
            // Use dictionaries for O(1) lookup and automatic deduplication
            var consolidatedBlacklist = new Dictionary<string, ConsolidatedListEntry>(10000, StringComparer.OrdinalIgnoreCase);
            // The capacity of 10000 only avoids regrowth. OrdinalIgnoreCase makes 'ACME' and
            // 'acme' the same key, so an entry for one replaces or blocks the other according to
            // the loaders' rules.
            var consolidatedWhitelist = new Dictionary<string, ConsolidatedListEntry>(10000, StringComparer.OrdinalIgnoreCase);

            // 1. Load Global lists (always loaded)
            LoadGlobalLists(bwListsPath, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist);

            // 2. Load dossier lists (including invalid) for origin dossier manager
            if (isOriginDossierManager)
            {
                // Process whitelists first
                LoadWhitelistFiles(bwListsPath, processIdExternal, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist);

                // Process blacklists second
                LoadBlacklistFiles(bwListsPath, processIdExternal, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist);
            }

            // Order matters here. Global entries are loaded first so the dossier loaders can
            // displace them. Dossier whitelist entries are applied before dossier blacklist
            // entries, so a value found in both dossier files ends up in both dictionaries,
            // because a dossier blacklist entry only removes a global whitelist entry. Without the
            // origin dossier manager flag only the global files count.
            return (consolidatedBlacklist, consolidatedWhitelist);
        }

        /// <summary>
        /// Computes one cutoff per global file as the earliest last-update time recorded on the
        /// documents, then loads only entries strictly newer than it; a file whose write time is
        /// not after the cutoff is not read at all. Example: documents stamped 09:30 and 10:00 give
        /// a cutoff of 09:30, so an entry stamped 09:30 is skipped and one stamped 09:31 is kept.
        /// </summary>
        private void LoadGlobalLists(string bwListsPath, List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist, Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist)
        {
            var gFileBLName = Path.Combine(bwListsPath, "[Global]_BL_All.txt");
            var gFileWLName = Path.Combine(bwListsPath, "[Global]_WL_All.txt");

            DateTime? lowerUpdateDateG = null;
            DateTime? lowerUpdateDateGW = null;

            foreach (var doc in documentsToProcess)
            {
                var lastUpdate = doc.DossierBlackListGlobalLastUpdate;
                if (!lastUpdate.HasValue || IsIgnoreTimeStamps)
                {
                    // A single unstamped document, or IsIgnoreTimeStamps, clears the cutoff for
                    // all documents, so no entry is filtered out for a document that has no
                    // recorded load.
                    lowerUpdateDateG = null;
                    break;
                }
                if (!lowerUpdateDateG.HasValue || lastUpdate.Value < lowerUpdateDateG.Value)
                    lowerUpdateDateG = lastUpdate.Value;
            }

            // The global whitelist cutoff is computed only when a global blacklist cutoff exists.
            // With no blacklist cutoff it stays null and the whole global whitelist is loaded.
            if (lowerUpdateDateG.HasValue)
            {
                foreach (var doc in documentsToProcess)
                {
                    var lastUpdate = doc.DossierWhiteListGlobalLastUpdate;
                    if (!lastUpdate.HasValue)
                    {
                        lowerUpdateDateGW = null;
                        break;
                    }
                    if (!lowerUpdateDateGW.HasValue || lastUpdate.Value < lowerUpdateDateGW.Value)
                        lowerUpdateDateGW = lastUpdate.Value;
                }
            }

            if (File.Exists(gFileBLName))
            {
                var fileTime = new FileInfo(gFileBLName).LastWriteTime;
                // Skipping the read when the file is not newer than the cutoff also skips the
                // rewrite that LoadTimestampedFileEntries can perform.
                if (!lowerUpdateDateG.HasValue || fileTime > lowerUpdateDateG)
                {
                    var timestampedEntries = LoadTimestampedFileEntries(gFileBLName);
                    foreach (var (timestamp, value, description) in timestampedEntries)
                    {
                        if (lowerUpdateDateG.HasValue)
                        {
                            if (timestamp <= lowerUpdateDateG.Value) continue; // only process newer entries
                        }

                        var cleanedValue = CleanValue(value);
                        if (string.IsNullOrWhiteSpace(cleanedValue)) continue;

                        // Indexer assignment means a later line with the same cleaned value,
                        // ignoring case, overwrites the earlier one, so the last occurrence in the
                        // file wins.
                        consolidatedBlacklist[cleanedValue] = new ConsolidatedListEntry
                        {
                            Value = cleanedValue,
                            Timestamp = timestamp,
                            Source = SourceListType.Global,
                            DescriptionValue = description
                        };
                    }
                }
            }

            if (File.Exists(gFileWLName))
            {
                var fileTime = new FileInfo(gFileWLName).LastWriteTime;
                // The whitelist is read whenever its write time is after its own cutoff,
                // independent of whether the blacklist file was read.
                if (!lowerUpdateDateGW.HasValue || fileTime > lowerUpdateDateGW)
                {
                    var timestampedEntries = LoadTimestampedFileEntries(gFileWLName);
                    foreach (var (timestamp, value, description) in timestampedEntries)
                    {
                        if (lowerUpdateDateGW.HasValue)
                        {
                            if (timestamp <= lowerUpdateDateGW.Value) continue; // only process newer entries
                        }

                        var cleanedValue = CleanValue(value);
                        if (string.IsNullOrWhiteSpace(cleanedValue)) continue;

                        // Follows the same last-occurrence-wins rule as the blacklist. Global
                        // whitelist entries never remove global blacklist entries, so a value in
                        // both global files stays in both dictionaries.
                        consolidatedWhitelist[cleanedValue] = new ConsolidatedListEntry
                        {
                            Value = cleanedValue,
                            Timestamp = timestamp,
                            Source = SourceListType.Global,
                            DescriptionValue = description
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Reads the dossier's All file before its Invalid file. Because ProcessWhitelistEntries
        /// only replaces global entries, a value present in both files keeps the All entry and its
        /// description.
        /// </summary>
        private void LoadWhitelistFiles(
            string bwListsPath,
            string processIdExternal,
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist)
        {
            var iFileWLName = Path.Combine(bwListsPath, $"[{processIdExternal}]_WL_All.txt");
            var iFileWLIName = Path.Combine(bwListsPath, $"[{processIdExternal}]_WL_Invalid.txt");

            if (File.Exists(iFileWLName))
            {
                var timestampedEntries = LoadTimestampedFileEntries(iFileWLName);
                // Each file gets its own cutoff from its matching per-document stamp.
                ProcessWhitelistEntries(timestampedEntries, documentsToProcess,
                    consolidatedBlacklist, consolidatedWhitelist, SourceListType.All,
                    doc => doc.DossierWhiteListAllLastUpdate);
            }

            if (File.Exists(iFileWLIName))
            {
                var timestampedEntries = LoadTimestampedFileEntries(iFileWLIName);
                ProcessWhitelistEntries(timestampedEntries, documentsToProcess,
                    consolidatedBlacklist, consolidatedWhitelist, SourceListType.Invalid,
                    doc => doc.DossierWhiteListInvalidLastUpdate);
            }
        }

        /// <summary>
        /// Mirrors LoadWhitelistFiles and runs after it, so the dossier blacklist can remove global
        /// whitelist entries but never dossier whitelist entries.
        /// </summary>
        private void LoadBlacklistFiles(
            string bwListsPath,
            string processIdExternal,
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist)
        {
            var iFileBLName = Path.Combine(bwListsPath, $"[{processIdExternal}]_BL_All.txt");
            var iFileBLIName = Path.Combine(bwListsPath, $"[{processIdExternal}]_BL_Invalid.txt");

            if (File.Exists(iFileBLName))
            {
                var timestampedEntries = LoadTimestampedFileEntries(iFileBLName);
                ProcessBlacklistEntries(timestampedEntries, documentsToProcess,
                    consolidatedBlacklist, consolidatedWhitelist, SourceListType.All,
                    doc => doc.DossierBlackListAllLastUpdate);
            }

            if (File.Exists(iFileBLIName))
            {
                var timestampedEntries = LoadTimestampedFileEntries(iFileBLIName);
                ProcessBlacklistEntries(timestampedEntries, documentsToProcess,
                    consolidatedBlacklist, consolidatedWhitelist, SourceListType.Invalid,
                    doc => doc.DossierBlackListInvalidLastUpdate);
            }
        }

        /// <summary>
        /// Applies dossier whitelist entries in three passes: compute the earliest document stamp
        /// as the cutoff, keep trimmed non-empty entries strictly newer than it, then merge. The
        /// cutoff here is cleared only by a document without a stamp, not by IsIgnoreTimeStamps.
        /// </summary>
        private void ProcessWhitelistEntries(
            List<(DateTime timestamp, string value, string description)> entries,
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist,
            SourceListType sourceType,
            Func<WorkflowDocument, DateTime?> getLastUpdate)
        {
            // Compute cutoff date so only items newer than this cutoff are applied
            DateTime? lowerUpdateDate = null;
            // Example: stamps of 08:00, 07:15 and 09:00 give a cutoff of 07:15. With an empty
            // document list the loop never runs, the cutoff stays null and every entry is kept.
            foreach (var doc in documentsToProcess)
            {
                var lastUpdate = getLastUpdate(doc);
                if (!lastUpdate.HasValue)
                {
                    lowerUpdateDate = null;
                    break;
                }
                if (!lowerUpdateDate.HasValue || lastUpdate.Value < lowerUpdateDate.Value)
                    lowerUpdateDate = lastUpdate.Value;
            }

            // Filter entries by cutoff
            var filteredEntries = new List<(DateTime timestamp, string value, string description)>(entries.Count);
            foreach (var entry in entries)
            {
                if (lowerUpdateDate.HasValue && entry.timestamp <= lowerUpdateDate.Value)
                    continue;
                var cleanedValue = CleanValue(entry.value);
                if (string.IsNullOrWhiteSpace(cleanedValue)) continue;
                filteredEntries.Add((entry.timestamp, cleanedValue, entry.description));
            }

            // A whitelisted value removes a matching global blacklist entry; dossier blacklist
            // entries are not loaded yet at this point. The whitelist entry is written if the
            // value is new or the existing entry is global. An existing dossier entry is kept, so
            // within the dossier files the first one read wins.
            foreach (var (timestamp, value, description) in filteredEntries)
            {
                if (consolidatedBlacklist.ContainsKey(value) &&
                    consolidatedBlacklist[value].Source == SourceListType.Global)
                {
                    consolidatedBlacklist.Remove(value);
                }
                
                if (!consolidatedWhitelist.ContainsKey(value) || 
                    (consolidatedWhitelist[value].Source == SourceListType.Global && sourceType != SourceListType.Global))
                {
                    consolidatedWhitelist[value] = new ConsolidatedListEntry
                    {
                        Value = value,
                        Timestamp = timestamp,
                        Source = sourceType,
                        DescriptionValue = description
                    };
                }
            }
        }

        /// <summary>
        /// Runs the same three passes as ProcessWhitelistEntries with the roles of the two
        /// dictionaries swapped. Here IsIgnoreTimeStamps also clears the cutoff, so every blacklist
        /// line is loaded.
        /// </summary>
        private void ProcessBlacklistEntries(
            List<(DateTime timestamp, string value, string description)> entries,
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist,
            SourceListType sourceType,
            Func<WorkflowDocument, DateTime?> getLastUpdate)
        {
            // Compute cutoff date
            DateTime? lowerUpdateDate = null;
            foreach (var doc in documentsToProcess)
            {
                var lastUpdate = getLastUpdate(doc);
                if (!lastUpdate.HasValue || IsIgnoreTimeStamps)
                {
                    lowerUpdateDate = null;
                    break;
                }
                if (!lowerUpdateDate.HasValue || lastUpdate.Value < lowerUpdateDate.Value)
                    lowerUpdateDate = lastUpdate.Value;
            }

            // Filter entries by cutoff
            var filteredEntries = new List<(DateTime timestamp, string value, string description)>(entries.Count);
            foreach (var entry in entries)
            {
                if (lowerUpdateDate.HasValue && entry.timestamp <= lowerUpdateDate.Value)
                    continue;
                var cleanedValue = CleanValue(entry.value);
                if (string.IsNullOrWhiteSpace(cleanedValue)) continue;
                filteredEntries.Add((entry.timestamp, cleanedValue, entry.description));
            }

            // A blacklisted value removes a matching global whitelist entry but not a dossier
            // whitelist entry, so both dictionaries can end up holding the same value.
            foreach (var (timestamp, value, description) in filteredEntries)
            {
                if (consolidatedWhitelist.ContainsKey(value) && 
                    consolidatedWhitelist[value].Source == SourceListType.Global)
                {
                    consolidatedWhitelist.Remove(value);
                }
                
                // Only absent or global entries are replaced, so the first dossier file read (All,
                // then Invalid) wins for a value present in both.
                if (!consolidatedBlacklist.ContainsKey(value) || 
                    (consolidatedBlacklist[value].Source == SourceListType.Global && sourceType != SourceListType.Global))
                {
                    consolidatedBlacklist[value] = new ConsolidatedListEntry
                    {
                        Value = value,
                        Timestamp = timestamp,
                        Source = sourceType,
                        DescriptionValue = description
                    };
                }
            }
        }

        /// <summary>
        /// Reads one list file into (timestamp, value, description) tuples in file order, after
        /// possibly rewriting it into timestamped form. A line 'T;ACME;Fraud' where T parses as a
        /// date gives (T, 'ACME', 'Fraud') for a whitelist file and (T, 'ACME', '') for a blacklist
        /// file, because only file names containing _WL_ read the third column. Values are not
        /// trimmed here; callers pass them through CleanValue.
        /// </summary>
        private List<(DateTime timestamp, string value, string description)> LoadTimestampedFileEntries(string fileName)
        {
            var entries = new List<(DateTime, string, string)>();
            if (!File.Exists(fileName)) return entries;

            string fileUsedForMatchingType = Path.GetFileName(fileName);
            bool isWhitelistFormat = fileUsedForMatchingType.Contains("_WL_");

            // Captured before the rewrite and refreshed after it, so lines without a usable
            // timestamp get the file's final write time.
            var fileModificationTime = new FileInfo(fileName).LastWriteTime;
            
            // Ensure the file has timestamps and description values
            bool wasModified = EnsureFileHasTimestampsAndDescriptionValues(fileName);
            
            // If file was modified, update the file modification time
            if (wasModified)
            {
                fileModificationTime = new FileInfo(fileName).LastWriteTime;
            }
            
            // The encoding is detected after the rewrite, and a rewritten file is saved as UTF-8.
            Encoding encoding = TextEncodingDetector.DetectFileEncoding(fileName);
            using (var reader = new StreamReader(fileName, encoding))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // DateTime.TryParse follows the current culture, so whether a first column
                    // counts as a timestamp depends on the machine's date format.
                    var parts = line.Split(';');
                    if (parts.Length >= 2)
                    {
                        if (DateTime.TryParse(parts[0], out DateTime timestamp))
                        {
                            string value = parts[1];
                            string description = string.Empty;
                            if (isWhitelistFormat && parts.Length >= 3)
                            {
                                description = parts[2];
                            }
                            entries.Add((timestamp, value, description));
                        }
                        else
                        {
                            // Line has semicolon but first part isn't a valid timestamp
                            // Use file modification time as fallback
                            string description = string.Empty;
                            if (isWhitelistFormat && parts.Length >= 3)
                            {
                                description = parts[2];
                            }
                            // The whole line, semicolons included, becomes the value: 'ACME;Ltd;X'
                            // with no timestamp yields the value 'ACME;Ltd;X' and, for a whitelist
                            // file, the description 'X'.
                            entries.Add((fileModificationTime, line, description));
                        }
                    }
                    else
                    {
                        // Line has no semicolon - use file modification time as timestamp
                        entries.Add((fileModificationTime, line, string.Empty));
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Null, empty or whitespace-only values become empty, and every caller then skips them.
        /// Other values are trimmed, so '  ACME ' becomes 'ACME'. Inner spaces and punctuation are
        /// kept; ExtrapolateDossier strips those separately before searching.
        /// </summary>
        private string CleanValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            return value.Trim();
        }

        /// <summary>
        /// Ensures the file has timestamps and description values properly formatted
        /// Returns true if the file was modified, false otherwise
        /// </summary>
        private bool EnsureFileHasTimestampsAndDescriptionValues(string filePath)
        {
            // Judges the whole file by its first three non-empty lines. If any of them lacks a
            // parseable timestamp in the first column, or, for a whitelist file, has fewer than
            // three columns, every non-empty line is rewritten. Otherwise the file is left
            // untouched even when later lines are malformed. Rewriting drops blank lines. Sharing
            // and lock violations are retried; any other exception is rethrown at once, wrapped
            // with the file path.
            const int maxRetries = 5;
            const int retryDelayMs = 500;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    if (!File.Exists(filePath)) 
                    {
                        return false;
                    }

                    var encoding = TextEncodingDetector.DetectFileEncoding(filePath);
                    var allLines = File.ReadAllLines(filePath, encoding);
                    
                    if (!allLines.Any()) 
                    {
                        return false;
                    }
                    
                    // Get first 3 non-empty lines
                    var firstThreeLines = allLines.Where(line => !string.IsNullOrWhiteSpace(line)).Take(3).ToList();
                    
                    if (!firstThreeLines.Any())
                    {
                        return false;
                    }

                    // Check if first 3 lines have proper format (timestamp first, and for WL files description after timestamp)
                    var fileName = Path.GetFileName(filePath);
                    // A name containing neither _WL_ nor _BL_ still gets the timestamp check but
                    // no description check.
                    var isWhitelistFormat = fileName.Contains("_WL_");
                    var isBlacklistFormat = fileName.Contains("_BL_");
                    bool firstThreeLinesHaveProperFormat = true;
                    bool firstThreeLinesHaveDescription = true;
                    
                    foreach (var line in firstThreeLines)
                    {
                        var parts = line.Split(';');
                        
                        // Check timestamp-first format
                        if (parts.Length < 2 || !DateTime.TryParse(parts[0], out _))
                        {
                            firstThreeLinesHaveProperFormat = false;
                        }
                        
                        // For WL files, check if description value is present
                        if (isWhitelistFormat && parts.Length < 3)
                        {
                            firstThreeLinesHaveDescription = false;
                        }
                        else if (isBlacklistFormat)
                        {
                            firstThreeLinesHaveDescription = true;
                        }
                    }
                    
                    // Decide from the first lines whether the file needs rewriting
                    bool needsModification = false;
                    if (!firstThreeLinesHaveProperFormat)
                    {
                        needsModification = true;
                    }
                    if (isWhitelistFormat && !firstThreeLinesHaveDescription)
                    {
                        needsModification = true;
                    }
                    
                    if (!needsModification)
                    {
                        return false; // File doesn't need modification
                    }
                    
                    // One timestamp, to the second, is shared by every line rewritten in this
                    // pass, in a format that TryParse reads back on load.
                    var currentTime = DateTime.Now;
                    var timestampString = currentTime.ToString("yyyy-MM-dd HH:mm:ss");
                    var modifiedLines = new List<string>();
                    
                    foreach (var line in allLines.Where(line => !string.IsNullOrWhiteSpace(line)))
                    {
                        // Split the line to check existing columns
                        var parts = line.Split(';');
                        
                        // Start with original line
                        var modifiedLine = line;
                        
                        // Prepend a timestamp to each line that lacks one when the file lacks timestamps
                        if (!firstThreeLinesHaveProperFormat && (parts.Length < 2 || !DateTime.TryParse(parts[0], out _)))
                        {
                            // A line that already starts with a timestamp keeps it; only lines
                            // failing the check get the current time prepended. For example,
                            // 'ACME' becomes '<now>;ACME', and 'ACME;Fraud', whose first column is
                            // not a date, becomes '<now>;ACME;Fraud'.
                            modifiedLine = $"{timestampString};{line}";
                            parts = modifiedLine.Split(';');
                        }
                        
                        // For whitelist files, ensure description value is present
                        if (isWhitelistFormat && !firstThreeLinesHaveDescription)
                        {
                            // Uses the re-split parts, so a bare value first gains a timestamp and
                            // then the default description: 'ACME' ends as '<now>;ACME;<default>'.
                            // Lines with three or more columns are left as they are.
                            if (parts.Length == 2)
                            {
                                // [timestamp];[value] -> [timestamp];[value];[description]
                                modifiedLine = $"{parts[0]};{parts[1]};{_defaultDescriptionValue}";
                            }
                            else if (parts.Length == 1)
                            {
                                // Reached when the file's first lines already had timestamps, so
                                // none was prepended, but this later line is a bare value.
                                modifiedLine = $"{timestampString};{parts[0]};{_defaultDescriptionValue}";
                            }
                        }
                        
                        modifiedLines.Add(modifiedLine);
                    }
                    
                    // Overwrites the file in place. Its new write time is what
                    // LoadTimestampedFileEntries then uses for lines it cannot date.
                    File.WriteAllLines(filePath, modifiedLines.ToArray(), Encoding.UTF8);
                    return true; // File was successfully modified
                }
                catch (IOException ex) when (IsFileLocked(ex))
                {
                    // The final locked attempt throws instead of sleeping, so the caller waits at
                    // most about two seconds (four 500 ms pauses) before the failure.
                    if (attempt == maxRetries)
                    {
                        throw new Exception($"Error updating file timestamps and description values for {filePath} after {maxRetries} attempts: {ex.Message}");
                    }
                    // Wait before retrying
                    Thread.Sleep(retryDelayMs);
                }
                catch (Exception ex)
                {
                    // Any other failure, including access-denied errors, is not retried.
                    throw new Exception($"Error updating file timestamps and description values for {filePath}: {ex.Message}", ex);
                }
            }
            
            // If we reach here, all retries failed
            return false;
        }

        /// <summary>
        /// Takes the low 16 bits of the exception's HRESULT, where Windows carries the system error
        /// code; for example, 0x80070020 masks to 32.
        /// </summary>
        private bool IsFileLocked(IOException ex)
        {
            int errorCode = Marshal.GetHRForException(ex) & 0xFFFF;
            return errorCode == 32 || errorCode == 33; // Sharing violation or lock violation
        }

        /// <summary>
        /// Records, without applying, removals of alternatives that match the consolidated
        /// blacklist, then stamps the documents with the current list file times. External
        /// documents are left out of matching but still receive the new stamps, because
        /// UpdateTimestamps walks parameters.Documents.
        /// </summary>
        public BwListingResult DeleteFieldDossier(BwListingParameters parameters)
        {
            var undoItems = new BwListingResult();
            var bwListsPath = _fieldPopulator.ConvertPath(parameters.Settings.BWListsPath, parameters.DocProcess);
            
            // ToList makes a fresh list on each call. The cache compares it with the previous list
            // by elements, so the same documents in the same order can reuse the cached lists.
            var documentsToProcess = parameters.Documents
                .Where(p => p.DocumentState.State != DocumentState.DocumentStates.External)
                .ToList();

            // Load and consolidate all lists into in-memory dictionaries
            var (consolidatedBlacklist, _) = GetConsolidatedLists(bwListsPath, parameters.DocProcess.ProcessIdExternal, documentsToProcess, parameters.IsOriginDossierManager);

            // Apply in-memory blacklist to documents
            ApplyConsolidatedBlacklist(documentsToProcess, consolidatedBlacklist, parameters, undoItems);
            
            // Update timestamps
            UpdateTimestamps(parameters, bwListsPath);

            return undoItems;
        }
        
        /// <summary>
        /// For each document, each active blacklist entry that applies to it, and each extraction
        /// result, collects the alternatives that have a line and whose value matches the entry
        /// under BwListingHelper.IsCleanedMatch. It adds one Removed item per entry and result.
        /// Nothing is removed here; ApplyTempBwListChanges does that.
        /// </summary>
        private void ApplyConsolidatedBlacklist(
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            BwListingParameters parameters,
            BwListingResult result)
        {
            foreach (var doc in documentsToProcess)
            {
                foreach (var blacklistEntry in consolidatedBlacklist.Values.Where(e => e.IsActive))
                {
                    // Check if this blacklist entry applies to this document
                    if (ShouldApplyEntryToDocument(blacklistEntry, doc, parameters.IsOriginDossierManager))
                    {
                        foreach (var extZone in doc.ExtractionResults.Results)
                        {
                            var alternativesToRemove = new List<IAlternative>();
                            
                            // Null entries in Results are skipped, and when nothing matches no
                            // item is produced.
                            if (extZone != null)
                            {
                                // Use cleaned comparison for matching
                                var matchingAlternatives = extZone.Alternatives
                                    .Where(p => p.Line != null && BwListingHelper.IsCleanedMatch(p.Value, blacklistEntry.Value, true))
                                    .ToList();
                                alternativesToRemove.AddRange(matchingAlternatives);
                            }
                            
                            if (alternativesToRemove.Any())
                            {
                                result.Results.Add(new BwListResultItem(
                                    doc,
                                    alternativesToRemove,
                                    Actions.Removed,
                                    extZone,
                                    blacklistEntry.Source));
                                    
                                // Each confirmed page holding a removed alternative gets a
                                // PageUnconfirmed item. The same page can be listed once per
                                // matching entry. Pages are looked up on Media[0], so a document
                                // with removals needs at least one medium.
                                foreach (var pgindex in alternativesToRemove.Select(p => p.PageIndex).Distinct())
                                {
                                    if (doc.Media[0].ValidationPages[pgindex].IsZoneSelectionConfirmed)
                                        result.Results.Add(new BwListResultItem(doc, null, Actions.PageUnconfirmed, null, blacklistEntry.Source) { PageIndex = pgindex });
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Used by both the blacklist and whitelist paths, so the same source rules decide both
        /// removals and additions. Dossier entries are only loaded for the origin dossier manager,
        /// and the isOriginDossierManager checks follow that.
        /// </summary>
        private bool ShouldApplyEntryToDocument(ConsolidatedListEntry entry, WorkflowDocument doc, bool isOriginDossierManager)
        {
            switch (entry.Source)
            {
                case SourceListType.Global:
                    return true; // Global lists apply to all documents
                    
                case SourceListType.All:
                    return isOriginDossierManager; // Dossier lists only for origin dossier manager
                    
                case SourceListType.Invalid:
                    return isOriginDossierManager && !doc.IsExternalProcessValid; // Invalid lists only for origin dossier with invalid doc
                    
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Write times are read before any missing file is created, and a missing file's time is
        /// the current time. A document stamped that way filters out every entry not newer than
        /// this run. Missing files are then created empty. When ProcessIdExternal is blank only the
        /// global stamps are written; the dossier paths then contain '[]' and are neither created
        /// nor used.
        /// </summary>
        private void UpdateTimestamps(BwListingParameters parameters, string bwListsPath)
        {
            var sFileBLName = Path.Combine(bwListsPath, $"[{parameters.DocProcess.ProcessIdExternal}]_BL_All.txt");
            var sFileBLNameInvalid = Path.Combine(bwListsPath, $"[{parameters.DocProcess.ProcessIdExternal}]_BL_Invalid.txt");
            var gFileBLName = Path.Combine(bwListsPath, "[Global]_BL_All.txt");
            var sFileWLName = Path.Combine(bwListsPath, $"[{parameters.DocProcess.ProcessIdExternal}]_WL_All.txt");
            var sFileWLNameInvalid = Path.Combine(bwListsPath, $"[{parameters.DocProcess.ProcessIdExternal}]_WL_Invalid.txt");
            var gFileWLName = Path.Combine(bwListsPath, "[Global]_WL_All.txt");

            var sFileBLNameModifiedTime = File.Exists(sFileBLName) ? new FileInfo(sFileBLName).LastWriteTime : DateTime.Now;
            var sFileBLNameInvalidModifiedTime = File.Exists(sFileBLNameInvalid) ? new FileInfo(sFileBLNameInvalid).LastWriteTime : DateTime.Now;
            var gFileBLNameModifiedTime = File.Exists(gFileBLName) ? new FileInfo(gFileBLName).LastWriteTime : DateTime.Now;
            var sFileWLNameModifiedTime = File.Exists(sFileWLName) ? new FileInfo(sFileWLName).LastWriteTime : DateTime.Now;
            var sFileWLNameInvalidModifiedTime = File.Exists(sFileWLNameInvalid) ? new FileInfo(sFileWLNameInvalid).LastWriteTime : DateTime.Now;
            var gFileWLNameModifiedTime = File.Exists(gFileWLName) ? new FileInfo(gFileWLName).LastWriteTime : DateTime.Now;

            // Always ensure Global files exist
            if (!File.Exists(gFileBLName)) CreateFileWithRetry(gFileBLName);
            if (!File.Exists(gFileWLName)) CreateFileWithRetry(gFileWLName);

            // Only create dossier-specific files if externalProcessId is provided
            if (!string.IsNullOrWhiteSpace(parameters.DocProcess.ProcessIdExternal))
            {
                if (!File.Exists(sFileBLName)) CreateFileWithRetry(sFileBLName);
                if (!File.Exists(sFileBLNameInvalid)) CreateFileWithRetry(sFileBLNameInvalid);
                if (!File.Exists(sFileWLName)) CreateFileWithRetry(sFileWLName);
                if (!File.Exists(sFileWLNameInvalid)) CreateFileWithRetry(sFileWLNameInvalid);
            }

            // Stamps every document in parameters, including the external ones that were not
            // processed.
            foreach (var doc in parameters.Documents)
            {
                doc.DossierWhiteListGlobalLastUpdate = gFileWLNameModifiedTime;
                doc.DossierBlackListGlobalLastUpdate = gFileBLNameModifiedTime;
                
                // Only update dossier-specific timestamps if they were created
                if (!string.IsNullOrWhiteSpace(parameters.DocProcess.ProcessIdExternal))
                {
                    doc.DossierBlackListAllLastUpdate = sFileBLNameModifiedTime;
                    doc.DossierBlackListInvalidLastUpdate = sFileBLNameInvalidModifiedTime;
                    doc.DossierWhiteListAllLastUpdate = sFileWLNameModifiedTime;
                    doc.DossierWhiteListInvalidLastUpdate = sFileWLNameInvalidModifiedTime;
                }
            }
        }
        
        /// <summary>
        /// Writes an empty file, replacing any file created meanwhile, and retries I/O and
        /// access-denied errors up to five times, 200 ms apart. The last failure is rethrown
        /// wrapped with the path.
        /// </summary>
        private void CreateFileWithRetry(string filePath)
        {
            const int maxRetries = 5;
            const int retryDelayMs = 200;
            
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    File.WriteAllText(filePath, "");
                    break; // Success, exit the retry loop
                }
                catch (IOException ex)
                {
                    if (attempt == maxRetries)
                    {
                        throw new Exception($"Error creating file {filePath} after {maxRetries} attempts: {ex.Message}", ex);
                    }
                    // Wait before retrying
                    Thread.Sleep(retryDelayMs);
                }
                catch (UnauthorizedAccessException ex)
                {
                    if (attempt == maxRetries)
                    {
                        throw new Exception($"Error creating file {filePath} after {maxRetries} attempts: {ex.Message}", ex);
                    }
                    // Wait before retrying
                    Thread.Sleep(retryDelayMs);
                }
            }
        }

        /// <summary>
        /// For each non-external document, groups the applicable active whitelist entries by
        /// source, searches the document's OCR text for each value with one shared FormatLocator,
        /// and records Added, RefusalGroundChanged and PageUnconfirmed items. Cancellation is
        /// checked and progress reported once per document before its work, with a counter starting
        /// at 1. Like DeleteFieldDossier, it ends with UpdateTimestamps.
        /// </summary>
        public BwListingResult ExtrapolateDossier(BwListingParameters parameters)
        {
            // These characters are removed from whitelist values before searching, so 'A.C.M.E -
            // Ltd' becomes 'ACMELtd'. The pattern below lists the same characters, minus the
            // space, as IgnoreChars and sets IgnoreSpaces.
            char[] charsToRemove = new char[] { '.', ',', ';', ':', '?', '!', '"', '\'', '|', ' ', '-' };
            var result = new BwListingResult();

            // Must run before GetConsolidatedLists, because loading a whitelist file may rewrite
            // it using this default description. It is empty when no field matches the container
            // name.
            _defaultDescriptionValue = parameters.Settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(parameters.Settings.ZoneSelectionContainerFieldName, StringComparison.OrdinalIgnoreCase))?.InitialDescriptionValue ?? "";

            var bwListsPath = _fieldPopulator.ConvertPath(parameters.Settings.BWListsPath, parameters.DocProcess);
            
            var documentsToProcess = parameters.Documents
                .Where(p => p.DocumentState.State != DocumentState.DocumentStates.External)
                .ToList();

            // Load and consolidate all lists into in-memory dictionaries
            var (_, consolidatedWhitelist) = GetConsolidatedLists(bwListsPath, parameters.DocProcess.ProcessIdExternal, documentsToProcess, parameters.IsOriginDossierManager);
            
            // One locator is reused for every value. ExecuteExtrapolateDossierValues only swaps
            // its SearchPattern, so the other pattern settings apply to every search.
            var loc = new FormatLocator { UseFirstAvailableOcrResult = true, LocatorOcrType = LocatorOcrTypes.AlwaysFirst };
            loc.Patterns[0] = new Pattern(true) { SearchPattern = "", IgnoreCase = true, IgnoreChars = ".,;:!?-\"'|", IsFixedText = true, WholeWord = true, IgnoreSpaces = true };

            int cntr = 1;
            // Process each document
            foreach (var doc in documentsToProcess)
            {
                List<IAlternative> addedAlts = new List<IAlternative>();
                
                parameters.CancellationToken.ThrowIfCancellationRequested();
                parameters.ProgressCallback?.Invoke(cntr++);

                // The values are searched ignoring case, so two entries that clean to the same
                // string in any case keep the first description seen.
                var dossierAllowedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var dossierInvalidValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var globalValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                
                // Categorize values by source type
                foreach (var whitelistEntry in consolidatedWhitelist.Values.Where(e => e.IsActive))
                {
                    // Check if this whitelist entry applies to this document
                    if (ShouldApplyEntryToDocument(whitelistEntry, doc, parameters.IsOriginDossierManager))
                    {
                        // Remove special characters for search
                        var cleanedValueForCheck = string.Join("", whitelistEntry.Value.Split(charsToRemove));
                        var descriptionValue = whitelistEntry.DescriptionValue ?? "";

                        // Categorize by source type
                        switch (whitelistEntry.Source)
                        {
                            case SourceListType.All:
                                if (!dossierAllowedValues.ContainsKey(cleanedValueForCheck)) dossierAllowedValues.Add(cleanedValueForCheck, descriptionValue);
                                break;
                            case SourceListType.Invalid:
                                if (!dossierInvalidValues.ContainsKey(cleanedValueForCheck)) dossierInvalidValues.Add(cleanedValueForCheck, descriptionValue);
                                break;
                            case SourceListType.Global:
                                if (!globalValues.ContainsKey(cleanedValueForCheck)) globalValues.Add(cleanedValueForCheck, descriptionValue);
                                break;
                        }
                    }
                }
                // Documents with no applicable values skip OCR loading and searching entirely.
                if (dossierAllowedValues.Any() || dossierInvalidValues.Any() || globalValues.Any())
                {
                    // Make sure the media document is loaded when performing extrapolation - only if it hasn't been loaded already
                    bool isUnloadMedia = false;
                    // A document without media skips loading, but the search below still runs
                    // against it.
                    if (doc.Media.Any())
                    {
                        // OCR counts as loaded when the first medium already has results.
                        // Otherwise every medium with an export file is deserialized here and
                        // unloaded after the search, so a document that was already loaded stays
                        // as it was.
                        if (doc.Media[0].OcrResults == null || !doc.Media[0].OcrResults.Any())
                        {
                            isUnloadMedia = true;
                            foreach (var m in doc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                            {
                                m.OcrResults = Crypto.DeserializeOcrResults(m.OcrResultsExportFile, false, parameters.DocProcess.ProcessId);
                            }
                        }
                    }
                    
                    // Process the ZoneSelection extraction result
                    var extZone = doc.ExtractionResults.Results.First(p => p.ExtractionField.Name.Equals(parameters.Settings.ZoneSelectionContainerFieldName, StringComparison.OrdinalIgnoreCase));
                    {
                        // Process dossier-allowed values
                        foreach (var v in dossierAllowedValues)
                        {
                            // First throws when no extraction result is named after the container
                            // field, so any document reaching this point must have one. The search
                            // order is dossier All, dossier Invalid, then global; for an existing
                            // alternative hit by several values, the flags set by the last search
                            // stand.
                            ExecuteExtrapolateDossierValues(loc, addedAlts, doc, extZone, v, SourceListType.All, result.Results);
                        }

                        // Process invalid dossier values if document is not externally valid
                        if (!doc.IsExternalProcessValid)
                        {
                            foreach (var v in dossierInvalidValues)
                            {
                                ExecuteExtrapolateDossierValues(loc, addedAlts, doc, extZone, v, SourceListType.Invalid, result.Results);
                            }
                        }

                        // Process all global values
                        foreach (var v in globalValues)
                        {
                            ExecuteExtrapolateDossierValues(loc, addedAlts, doc, extZone, v, SourceListType.Global, result.Results);
                        }
                        // Unloading mirrors the load: it clears OCR for every medium with an
                        // export file, which are the media loaded above.
                        if (isUnloadMedia)
                        {
                            foreach (var m in doc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                            {
                                m.OcrResults?.Clear();
                                m.OcrResults = null;
                            }
                        }
                    }
                }
            }

            // Runs even when no document had applicable values, so missing list files are created
            // and the stamps are refreshed.
            UpdateTimestamps(parameters, bwListsPath);
            return result;
        }
        
        /// <summary>
        /// Searches one document for one cleaned, lower-cased value. For each hit it decides
        /// whether the hit is new text or a line already present in any extraction result. A hit
        /// that no existing alternative contains is recorded as Added to the container result. A
        /// hit that exactly matches an existing alternative upgrades that alternative instead. Hits
        /// are not inserted into the results here.
        /// </summary>
        private void ExecuteExtrapolateDossierValues(
            FormatLocator loc, 
            List<IAlternative> addedAlts, 
            WorkflowDocument doc, 
            IExtractionResult extZone, 
            KeyValuePair<string, string> s, 
            SourceListType sourceType, 
            List<BwListResultItem> undoItems)
        {
            loc.Patterns[0].SearchPattern = s.Key?.ToLower();
            // The search runs with a fresh progress sink and CancellationToken.None, so only the
            // per-document cancellation check in ExtrapolateDossier can stop the run.
            foreach (var res in loc.Execute(null, new List<WorkflowDocument>(new[] { doc }), 0, new Progress<ProgressMessage>(), CancellationToken.None, false))
            {
                ((Alternative)res)._isDossierWhitelistFound = (sourceType != SourceListType.Global);
                ((Alternative)res)._isGlobalWhitelistFound = (sourceType == SourceListType.Global);

                // Check for duplicates and overlaps - avoid adding the same line multiple times
                bool hasOverlap = true;
                // hasOverlap stays true only when no existing alternative's box contains the hit's
                // box on the same page. Example: an existing alternative at (10,10)-(100,20) and a
                // hit at (20,12)-(80,18) on page 0; the existing box contains the hit but differs,
                // so the hit is dropped. A hit with the identical box is also dropped but upgrades
                // the existing alternative.
                foreach (var ext in doc.ExtractionResults.Results)
                {
                    var existings = ext.Alternatives.Where(p => p.Line != null && p.Line.Left <= res.Line.Left &&
                                                             p.Line.Right >= res.Line.Right && p.Line.Top <= res.Line.Top &&
                                                             p.Line.Bottom >= res.Line.Bottom && p.Line.PageIndex == res.Line.PageIndex).ToList();

                    // A strictly larger containing box ends the scan before the upgrade loop, so
                    // alternatives in this and later results are not upgraded, while results
                    // already scanned keep their upgrades.
                    if (existings.Any(p => p.Line.Left != res.Line.Left || p.Line.Right != res.Line.Right ||
                                                             p.Line.Top != res.Line.Top || p.Line.Bottom != res.Line.Bottom ))
                    {
                        hasOverlap = false;
                        break;
                    }

                    // Only identical boxes reach this point; they block the add and fall through
                    // to the upgrade loop.
                    if (existings.Any())
                    {
                        hasOverlap = false;
                    }

                    foreach (var existingAlternative in existings)
                    {
                        // A description change is only considered for alternatives in the
                        // container result; matches in other results are upgraded without one.
                        if (ext == extZone && HasSameLine(existingAlternative, res))
                        {
                            AddRefusalGroundChangeIfNeeded(doc, existingAlternative, extZone, s.Value, sourceType, undoItems);
                        }

                        // Increase confidence if needed
                        if (existingAlternative.Confidence < 100)
                        {
                            // Confidence 100 and the whitelist flags mark the existing line as
                            // found in a list. The flags follow the source of the most recent
                            // value found on it.
                            existingAlternative.Confidence = 100;
                        }
                        ((Alternative)existingAlternative)._isDossierWhitelistFound = !(sourceType == SourceListType.Global);
                        ((Alternative)existingAlternative)._isGlobalWhitelistFound = (sourceType == SourceListType.Global);
                    }
                }

                // The hit carries the value's description and is queued in addedAlts, the list
                // shared with the caller.
                if (hasOverlap)
                {
                    // No duplicate found, add the alternative
                    res.DescriptionValue = s.Value;
                    addedAlts.Add(res);
                }

                // addedAlts is emptied after every item, so each Added item holds a single hit.
                // PageUnconfirmed items follow for its page when that page is confirmed, and they
                // can repeat for the same page across hits.
                if (addedAlts.Any())
                {
                    // Create single item for all found alternatives with this value
                    undoItems.Add(new BwListResultItem(
                        doc,
                        addedAlts.ToList(),
                        Actions.Added,
                        extZone,
                        sourceType));

                    foreach (var pgindex in addedAlts.Select(p => p.PageIndex).Distinct())
                    {
                        if (doc.Media[0].ValidationPages[pgindex].IsZoneSelectionConfirmed)
                            undoItems.Add(new BwListResultItem(doc, null, Actions.PageUnconfirmed, null, sourceType) { PageIndex = pgindex });
                    }
                    
                    addedAlts.Clear();
                }
            }
        }

        /// <summary>
        /// Requires exact equality of page and all four edges; a null alternative or line on either
        /// side counts as different.
        /// </summary>
        private static bool HasSameLine(IAlternative existingAlternative, IAlternative foundAlternative)
        {
            if (existingAlternative?.Line == null || foundAlternative?.Line == null) return false;
            
            return existingAlternative.Line.PageIndex == foundAlternative.Line.PageIndex &&
                   existingAlternative.Line.Left == foundAlternative.Line.Left &&
                   existingAlternative.Line.Right == foundAlternative.Line.Right &&
                   existingAlternative.Line.Top == foundAlternative.Line.Top &&
                   existingAlternative.Line.Bottom == foundAlternative.Line.Bottom;
        }

        /// <summary>
        /// Records a change of an existing alternative's description to the whitelist value's
        /// description. Both are compared trimmed and ignoring case, with null treated as empty, so
        /// ' Fraud' against 'fraud' records nothing. The stored NewDescriptionValue is not trimmed.
        /// A duplicate for the same document, alternative and new value is skipped.
        /// </summary>
        private static void AddRefusalGroundChangeIfNeeded(
            WorkflowDocument doc,
            IAlternative alternative,
            IExtractionResult extZone,
            string newDescriptionValue,
            SourceListType sourceType,
            List<BwListResultItem> undoItems)
        {
            var existingDescriptionValue = alternative.DescriptionValue ?? string.Empty;
            newDescriptionValue = newDescriptionValue ?? string.Empty;

            if (string.Equals(existingDescriptionValue.Trim(), newDescriptionValue.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (undoItems.Any(item =>
                    item.Action == Actions.RefusalGroundChanged &&
                    item.Document == doc &&
                    (item.Alternatives?.Contains(alternative) ?? false) &&
                    string.Equals(item.NewDescriptionValue, newDescriptionValue, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            undoItems.Add(new BwListResultItem(
                doc,
                new List<IAlternative> { alternative },
                Actions.RefusalGroundChanged,
                extZone,
                sourceType)
            {
                ExistingDescriptionValue = existingDescriptionValue,
                NewDescriptionValue = newDescriptionValue
            });

            // Adds no PageUnconfirmed when one already exists for this document, page and source.
            // Pages are looked up on Media[0] by the alternative's PageIndex, so that page must
            // exist on the first medium.
            if (doc.Media[0].ValidationPages[alternative.PageIndex].IsZoneSelectionConfirmed &&
                !undoItems.Any(item =>
                    item.Action == Actions.PageUnconfirmed &&
                    item.Document == doc &&
                    item.PageIndex == alternative.PageIndex &&
                    item.SourceList == sourceType))
            {
                undoItems.Add(new BwListResultItem(doc, null, Actions.PageUnconfirmed, null, sourceType) { PageIndex = alternative.PageIndex });
            }
        }
        
        /// <summary>
        /// Carries out the recorded items in list order on the live documents. Removed and Added
        /// change the stored extraction result's alternatives. RefusalGroundChanged sets the new
        /// description and marks the alternative as validation-modified. PageUnconfirmed clears the
        /// page's confirmation on the first medium. With unconfidentOnly set to true, items for
        /// documents marked externally valid are skipped. An empty list does nothing.
        /// </summary>
        public void ApplyTempBwListChanges(bool unconfidentOnly, List<BwListResultItem> results)
        {
            if (results.Any())
            {
                try
                {
                    foreach (var undoItem in results)
                    {
                        switch (undoItem.Action)
                        {
                            case Actions.Removed:
                                if (!unconfidentOnly || !undoItem.Document.IsExternalProcessValid)
                                {
                                    foreach (var i in undoItem.Alternatives)
                                    {
                                        undoItem.ExtractionResult.Alternatives.Remove(i);
                                    }
                                }
                                break;
                            case Actions.Added:
                                if (!unconfidentOnly || !undoItem.Document.IsExternalProcessValid)
                                {
                                    foreach (var i in undoItem.Alternatives)
                                    {
                                        undoItem.ExtractionResult.Alternatives.Add(i);
                                    }
                                }
                                break;
                            case Actions.RefusalGroundChanged:
                                if (!unconfidentOnly || !undoItem.Document.IsExternalProcessValid)
                                {
                                    foreach (var i in undoItem.Alternatives)
                                    {
                                        i.DescriptionValue = undoItem.NewDescriptionValue;
                                        i.IsValidationModified = true;
                                    }
                                }
                                break;
                            case Actions.PageUnconfirmed:
                                if (!unconfidentOnly || !undoItem.Document.IsExternalProcessValid)
                                {
                                    undoItem.Document.Media[0].ValidationPages[undoItem.PageIndex].IsZoneSelectionConfirmed = false;
                                }
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
        // Method to get performance statistics for monitoring
        public string GetPerformanceStats()
        {
            // The millisecond figure is DateTime.Now minus the last fill time, so it grows while
            // the cache sits unchanged. The memory figure comes from EstimateMemoryUsage.
            if (_cachedBlacklist == null || _cachedWhitelist == null)
            {
                return "Performance: No data available (cache empty)";
            }
            
            var totalEntries = _cachedBlacklist.Count + _cachedWhitelist.Count;
            var cacheAge = DateTime.Now - _lastCacheTime;
            
            return $"Performance: {totalEntries:N0} total entries loaded in {cacheAge.TotalMilliseconds:F0}ms, " +
                   $"BL: {_cachedBlacklist.Count:N0}, WL: {_cachedWhitelist.Count:N0}, " +
                   $"Memory usage: ~{EstimateMemoryUsage():N0} bytes";
        }
        
        /// <summary>
        /// For each entry in both dictionaries, counts two bytes per key character plus fixed
        /// allowances of 24, 40 and 8 bytes, so a four-character key such as 'ACME' adds 8 + 72 =
        /// 80 bytes. Value and description strings held by the entries are not counted.
        /// </summary>
        private long EstimateMemoryUsage()
        {
            // Rough estimation of memory usage for dictionaries
            if (_cachedBlacklist == null || _cachedWhitelist == null) return 0;
            
            long estimate = 0;
            foreach (var kvp in _cachedBlacklist)
            {
                estimate += (kvp.Key?.Length ?? 0) * 2; // Unicode chars = 2 bytes each
                estimate += 24; // String object overhead
                estimate += 40; // ConsolidatedListEntry object overhead  
                estimate += 8;  // Dictionary entry overhead
            }
            foreach (var kvp in _cachedWhitelist)
            {
                estimate += (kvp.Key?.Length ?? 0) * 2;
                estimate += 24;
                estimate += 40;
                estimate += 8;
            }
            return estimate;
        }
    }
}
