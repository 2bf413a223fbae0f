// Stand-in for the host engine's CEActExtInfoExport library: the settings profile of the export
// activity that a zone selection profile links to.
using System;
using CECommon.Settings;

namespace CEActExtInfoExport.Settings
{
    [Serializable()]
    public class ExtInfoExportSettings : SettingsProfile
    {
    }
}
