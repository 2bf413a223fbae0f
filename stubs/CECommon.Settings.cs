// Stand-in for the host engine's CECommon library (CECommon.Settings): the base of every
// activity's settings profile, its XML helpers and the configuration tools' migration and paste
// rules. Only the members that the zone selection activity calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Settings
{
    public enum RulePasteLogic
    {
        AddRule,
        AddIncrementRule,
        OverwriteRule
    }

    public enum MigrationProperties
    {
        None
    }

    public class ValidateResult
    {
        public ValidateResult(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>Moves the configuration's values from an old location to a new one.</summary>
    public class ConfigMigration
    {
        public ConfigMigration(string oldValue, string newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string OldValue { get; }
        public string NewValue { get; }

        public string Migrate(string value, MigrationProperties properties)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(OldValue))
                return value;

            return value.Replace(OldValue, NewValue, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Reads a child element of a settings node; a missing one is an error unless optional.</summary>
    public static class SettingsLoader
    {
        public static string LoadString(XmlNode node, string name, bool optional)
        {
            XmlNode child = node.SelectSingleNode(name);
            if (child == null)
            {
                if (optional)
                    return null;
                throw new Exception($"Setting '{name}' is missing in '{node.Name}'");
            }
            return child.InnerText;
        }

        public static int LoadInteger(XmlNode node, string name, bool optional)
        {
            string text = LoadString(node, name, optional);
            return string.IsNullOrWhiteSpace(text) ? 0 : int.Parse(text);
        }

        public static bool LoadBoolean(XmlNode node, string name, bool optional)
        {
            string text = LoadString(node, name, optional);
            return !string.IsNullOrWhiteSpace(text) && bool.Parse(text);
        }

        public static Guid LoadGuid(XmlNode node, string name, bool optional)
        {
            string text = LoadString(node, name, optional);
            return string.IsNullOrWhiteSpace(text) ? Guid.Empty : Guid.Parse(text);
        }
    }

    [Serializable()]
    public class SettingsProfile : ISettingsObject
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid ProjectId { get; set; }

        public bool IsDefault { get; set; }

        /// <summary>Profiles that this profile links to, copied along with it.</summary>
        public List<SettingsProfile> StoredProfiles { get; set; } = new List<SettingsProfile>();

        public XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xeMain)
        {
            foreach (var (name, value) in new[] { ("Id", Id.ToString()), ("Name", Name), ("ProjectId", ProjectId.ToString()), ("IsDefault", IsDefault.ToString()) })
            {
                XmlElement xeChild = xml.CreateElement(name);
                xeChild.InnerText = value;
                xeMain.AppendChild(xeChild);
            }
            return xeMain;
        }

        public void LoadBaseToXml(XmlNode xnMain)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", true);
            Name = SettingsLoader.LoadString(xnMain, "Name", true);
            ProjectId = SettingsLoader.LoadGuid(xnMain, "ProjectId", true);
            IsDefault = SettingsLoader.LoadBoolean(xnMain, "IsDefault", true);
        }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            return SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));
        }

        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            return this;
        }

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        public virtual void Migrate(ConfigMigration migration)
        {
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public virtual void StoreItems()
        {
        }

        public virtual void UnStoreItems()
        {
        }

        /// <summary>Links the profiles stored with a pasted or imported configuration to this one.</summary>
        public virtual void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            StoredProfiles = storedProfiles.ToList();
        }

        public virtual bool HasProfileId(Guid id)
        {
            return false;
        }

        public virtual bool HasDatabaseId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
        }

        /// <summary>The stored copies of a profile whose id changes take the new id.</summary>
        public virtual void ReplaceProfileId(Guid oldId, Guid newId)
        {
            StoredProfiles.Where(p => p.Id == oldId).ToList().ForEach(p => p.Id = newId);
        }
    }
}
