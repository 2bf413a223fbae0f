/*
 * Round-trips a zone selection profile through its XML form, and checks that an older profile with
 * a boolean merge flag still loads under the current merge logic. Each test builds or parses an
 * XmlDocument and passes its root element to LoadFromXml on a fresh settings object. The returned
 * value is then cast back to ZoneSelectionSettings before the assertions.
 */
using System;
using System.Xml;
using CEActZoneSelection.Settings;
using CECommon;
using Xunit;

namespace CEActZoneSelection.Tests
{
    public class SettingsXmlTests
    {
        [Fact]
        public void SaveToXmlAndLoadFromXmlKeepTheProfile()
        {
            var settings = new ZoneSelectionSettings() { Id = Guid.NewGuid(), Name = "Invoices", BWListsPath = "lists", ZoneSelectionContainerFieldName = "ZoneSelection", ConfirmType = ValidationConfirmTypes.ZoneSelectionPage, MergeZonesLogic = MergeZonesLogic.MergeWithBlacklistAfter, XlsExportSettingsId = Guid.NewGuid() };
            settings.DocumentValFields.Add(new ZoneSelectionField() { Name = "Name", ValidConfidenceUpper = 80, ValidConfidenceLower = 40, InitialDescriptionValue = "Person", IsExtrapolateParts = true });
            // This field is given only a name. The round trip is expected to return just the first
            // field, so this one does not survive saving and loading.
            settings.DocumentValFields.Add(new ZoneSelectionField() { Name = "Left at defaults" });
            settings.ActionButtons.Add(new ZoneSelectionActionButton() { Name = "Run", Text = "Run script", Shortcut = Shortcuts.F5 });

            var xml = new XmlDocument();
            xml.AppendChild(settings.SaveToXml(xml));
            var loaded = (ZoneSelectionSettings)new ZoneSelectionSettings().LoadFromXml(xml.DocumentElement, false);

            Assert.Equal(settings.Id, loaded.Id);
            Assert.Equal("Invoices", loaded.Name);
            Assert.Equal(ValidationConfirmTypes.ZoneSelectionPage, loaded.ConfirmType);
            Assert.Equal(MergeZonesLogic.MergeWithBlacklistAfter, loaded.MergeZonesLogic);
            Assert.Equal(settings.XlsExportSettingsId, loaded.XlsExportSettingsId);
            var field = Assert.Single(loaded.DocumentValFields);
            Assert.Equal(("Name", 80, 40, "Person", true), (field.Name, field.ValidConfidenceUpper, field.ValidConfidenceLower, field.InitialDescriptionValue, field.IsExtrapolateParts));
            var button = Assert.Single(loaded.ActionButtons);
            // Icon was never set on the button, yet the loaded button reports "execute".
            Assert.Equal(("Run", "Run script", Shortcuts.F5, "execute"), (button.Name, button.Text, button.Shortcut, button.Icon));
            // A fresh profile still writes an XlsExportSettingsId element, and it holds the text
            // of Guid.Empty.
            Assert.Equal(Guid.Empty.ToString(), new ZoneSelectionSettings().SaveToXml(xml)["XlsExportSettingsId"].InnerText);
        }

        [Fact]
        public void AnOldProfileWithIsMergeZonesLoadsAsMergeBeforeAndAfter()
        {
            var xml = new XmlDocument();
            // The root element is named after the settings type's full name. The profile carries
            // IsMergeZones in place of a MergeZonesLogic element.
            xml.LoadXml("<CEActZoneSelection.Settings.ZoneSelectionSettings><Name>Old</Name><IsMergeZones>True</IsMergeZones>"
                + "<XlsExportSettingsId>" + Guid.NewGuid() + "</XlsExportSettingsId></CEActZoneSelection.Settings.ZoneSelectionSettings>");

            var loaded = (ZoneSelectionSettings)new ZoneSelectionSettings().LoadFromXml(xml.DocumentElement, true);

            Assert.Equal(MergeZonesLogic.MergeWithBlackListBeforeAfter, loaded.MergeZonesLogic);
        }
    }
}
