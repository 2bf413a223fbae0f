/*
 * Holds one recorded list change as a plain data object. The constructor fixes the document, the
 * affected alternatives, the action, the field result and the source list, and none of these can
 * change afterwards. The page index and the two description values are settable, so they are
 * filled in after construction.
 */
using System.Collections.Generic;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActZoneSelection.BwListing
{
    /// <summary>
    /// One change that a black or white list makes to a document, recorded so that the correction
    /// screen can apply it later with BwListingService.ApplyTempBwListChanges.
    /// </summary>
    public class BwListResultItem
    {
        public enum Actions
        {
            Removed,
            Added,
            RefusalGroundChanged,
            PageUnconfirmed
        }

        public enum SourceListType
        {
            Global,
            All,
            Invalid
        }

        public BwListResultItem(WorkflowDocument document, List<IAlternative> alternatives, Actions action, IExtractionResult extractionResult, SourceListType sourceList)
        {
            Document = document;
            // The caller's list is stored by reference rather than copied, so later changes to
            // that list show through Alternatives.
            Alternatives = alternatives;
            Action = action;
            ExtractionResult = extractionResult;
            SourceList = sourceList;
        }

        public WorkflowDocument Document { get; }

        public List<IAlternative> Alternatives { get; }

        public Actions Action { get; }

        public IExtractionResult ExtractionResult { get; }

        public SourceListType SourceList { get; }

        /// <summary>
        /// The constructor does not set this, so it stays 0 and the description values stay null
        /// until a caller assigns them.
        /// </summary>
        public int PageIndex { get; set; }

        public string ExistingDescriptionValue { get; set; }

        public string NewDescriptionValue { get; set; }
    }
}
