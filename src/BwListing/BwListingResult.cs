/*
 * Holds the items that one dossier list query returns; the list starts empty and is never
 * replaced.
 */
using System.Collections.Generic;

namespace CEActZoneSelection.BwListing
{
    public class BwListingResult
    {
        public List<BwListResultItem> Results { get; } = new List<BwListResultItem>();
    }
}
