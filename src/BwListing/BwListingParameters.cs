/*
 * Carries the inputs of one dossier list query: the settings, the batch and the documents to
 * check, whether dossier lists count, a cancellation token and a progress callback taking an int.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActZoneSelection.Settings;

namespace CEActZoneSelection.BwListing
{
    public class BwListingParameters
    {
        public ZoneSelectionSettings Settings { get; set; }

        public IDocumentProcess DocProcess { get; set; }

        public List<WorkflowDocument> Documents { get; set; }

        /// <summary>Dossier lists count only when the batch comes from the dossier manager.</summary>
        public bool IsOriginDossierManager { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public Action<int> ProgressCallback { get; set; }
    }
}
