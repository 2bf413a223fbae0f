using System;
using CECommon;

namespace CEActZoneSelection.Helpers
{
    public static class BwListingHelper
    {
        /// <summary>
        /// Compares a zone value with a list value the way the zone selection blacklists do: the
        /// ignored characters of Global.AnonIgnoreChars are stripped and the whole values must be
        /// equal. A null or blank value never matches.
        /// </summary>
        public static bool IsCleanedMatch(string zoneValue, string listValue, bool ignoreCase)
        {
            if (string.IsNullOrWhiteSpace(zoneValue) || string.IsNullOrWhiteSpace(listValue))
            {
                return false;
            }

            return Clean(zoneValue).Equals(Clean(listValue), ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
        }

        private static string Clean(string value)
        {
            return string.Join("", value.Split(Global.AnonIgnoreChars));
        }
    }
}
