/*
 * Defines the settings of a zone selection activity: the choice enums, configurable action
 * buttons, per-field confidence limits and the profile that holds them. Each type writes itself as
 * an XML element with one child per value, and reads it back by name through SettingsLoader. Enum
 * values are stored as integer text. The profile refers to an export profile and two dictionaries
 * by Guid. These resolve through static event handlers when any are attached, and otherwise
 * through stored profiles or DatabasesCollection. StoreItems, UnStoreItems and UpdateFromStored
 * carry the scripting document named after the profile as text between store and restore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml;

using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEScripting;

using CEActExtInfoExport.Settings;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;

namespace CEActZoneSelection.Settings
{
	#region Enums

	/// <summary>
	/// Saved by SaveToXml as the integer position of the member and cast back on load, so
	/// reordering or inserting members changes the meaning of existing saved settings; the same
	/// holds for every enum below that the profile or button saves.
	/// </summary>
	public enum ValidationConfirmTypes
	{
		[Description("On invalid field")]
		InvalidField,
		[Description("On every document with zone selection")]
		ZoneSelectionDocument,
		[Description("On every page with zone selection")]
		ZoneSelectionPage,
		[Description("On every unconfident zone selection field (upper limit)")]
		ZoneSelectionFieldUnconfidentUpper,
		[Description("On every unconfident zone selection field (lower limit")]
		ZoneSelectionFieldUnconfidentLower
	}

	public enum ValidationExportQuality
	{
		High,
		Normal,
		Low
	}

	public enum ZoomingModes
	{
		None,
		AutoZoom,
		KeepZoom,
		PageWhole,
		PageWidth
	}

	/// <summary>
	/// Also saved as an integer; None is position 0.
	/// </summary>
	public enum ZoneOverlapRestrictionLevels
	{
		[Description("No restrictions")]
		None,
		[Description("Above or equal to upper confidence")]
		High,
		[Description("Above or equal to lower confidence")]
		Medium,
		[Description("All confidences")]
		Low
	}

	public enum ValidConfidenceLevels
	{
		[Description("Above or equal to upper confidence")]
		High,
		[Description("Above or equal to lower confidence")]
		Medium,
		[Description("All confidences")]
		Low
	}

	/// <summary>
	/// Legacy settings that have no MergeZonesLogic node are mapped by LoadFromXml from the old
	/// IsMergeZones boolean: true gives MergeWithBlackListBeforeAfter, false gives NoMerging.
	/// </summary>
	public enum MergeZonesLogic
	{
		[Description("No merging")]
		NoMerging,
		[Description("Merge zones and apply blacklist after")]
		MergeWithBlacklistAfter,
		[Description("Merge zones and apply blacklist before and after merge")]
		MergeWithBlackListBeforeAfter
	}

	/// <summary>
	/// Script is the only member, with integer value 0.
	/// </summary>
	public enum ZoneSelectionButtonActions
	{
		Script
	}

	#endregion

	/// <summary>
	/// Saved under an element named after the runtime type, and the profile loader selects
	/// "ActionButtons/ZoneSelectionActionButton", so renaming the class would leave existing saved
	/// buttons unfound.
	/// </summary>
	[Serializable()]
	public class ZoneSelectionActionButton
	{
		#region Constructor

		/// <summary>
		/// With this default, IconPath points at icons/execute.png until Icon is changed or loaded.
		/// </summary>
		public ZoneSelectionActionButton()
		{
			Icon = "execute";
		}

		#endregion

		#region Properties

		public string Text { get; set; }

		/// <summary>
		/// Neither written by SaveToXml nor read by LoadFromXml, so it exists only in memory.
		/// </summary>
		public string TranslatedText { get; set; }

		public string Name { get; set; }

		public Shortcuts Shortcut { get; set; }

		public string Icon { get; set; }

		/// <summary>
		/// Recomputed on every get: a blank Icon gives null, otherwise for Icon "execute" the
		/// result is "&lt;assembly directory&gt;/icons/execute.png".
		/// </summary>
		public string IconPath
		{
			get
			{
				if (string.IsNullOrWhiteSpace(Icon)) return null;
				return Path.Combine(GetIconsDirectory(), Icon + ".png");
			}
		}

		public ZoneSelectionButtonActions Action { get; set; }

		#endregion

		#region Public Methods

		/// <summary>
		/// Writes Name, Text, Shortcut, Icon and Action; Shortcut and Action go out as integer text
		/// to match the integer reads in LoadFromXml.
		/// </summary>
		public XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement xe = xml.CreateElement(GetType().Name);

			XmlElement xeChild = xml.CreateElement("Name");
			xeChild.InnerText = Name;
			xe.AppendChild(xeChild);

			xeChild = xml.CreateElement("Text");
			xeChild.InnerText = Text;
			xe.AppendChild(xeChild);

			xeChild = xml.CreateElement("Shortcut");
			xeChild.InnerText = ((int)Shortcut).ToString();
			xe.AppendChild(xeChild);

			xeChild = xml.CreateElement("Icon");
			xeChild.InnerText = Icon;
			xe.AppendChild(xeChild);

			xeChild = xml.CreateElement("Action");
			xeChild.InnerText = ((int)Action).ToString();
			xe.AppendChild(xeChild);

			return xe;
		}

		/// <summary>
		/// Reads each child by its element name and returns this, so the profile can create, load
		/// and add a button in one expression; a loaded Icon replaces the constructor default.
		/// </summary>
		public ZoneSelectionActionButton LoadFromXml(XmlNode xnMain, bool optional)
		{
			Name = SettingsLoader.LoadString(xnMain, "Name", optional);
			Text = SettingsLoader.LoadString(xnMain, "Text", optional);
			Shortcut = (Shortcuts)SettingsLoader.LoadInteger(xnMain, "Shortcut", optional);
			Icon = SettingsLoader.LoadString(xnMain, "Icon", optional);
			Action = (ZoneSelectionButtonActions)SettingsLoader.LoadInteger(xnMain, "Action", optional);

			return this;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Turns the executing assembly's Location into a Uri and back to an unescaped path, then
		/// takes its directory and appends "icons".
		/// </summary>
		private string GetIconsDirectory()
		{
			var codeBase = Assembly.GetExecutingAssembly().Location;
			var uri = new UriBuilder(new Uri(codeBase));
			var path = Uri.UnescapeDataString(uri.Path);

			return Path.Combine(Path.GetDirectoryName(path), "icons");
		}

		#endregion
	}

	/// <summary>
	/// Confidence limits and extrapolation options for one document field; the profile saves only
	/// fields whose IsDefaultSettings is false.
	/// </summary>
	[Serializable()]
	public class ZoneSelectionField
	{
		#region Constructor

		/// <summary>
		/// These 50/50 values must match the comparison in IsDefaultSettings, otherwise fields left
		/// at constructor values would be treated as changed and saved.
		/// </summary>
		public ZoneSelectionField()
		{
			ValidConfidenceUpper = 50;
			ValidConfidenceLower = 50;
		}

		#endregion

		#region Properties

		public Guid Id { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// The profile's Validate requires either every field to have Upper equal to Lower, or
		/// every field to have Upper strictly above Lower.
		/// </summary>
		public int ValidConfidenceUpper { get; set; }

		public int ValidConfidenceLower { get; set; }

		public string InitialDescriptionValue { get; set; }

		public bool IsExtrapolateFull { get; set; }

		public bool IsExtrapolateParts { get; set; }

		/// <summary>
		/// Id and Name are not part of the check, so a field that differs only in Name is still
		/// default and the profile's SaveToXml skips it; after a reload such a field is missing
		/// from DocumentValFields.
		/// </summary>
		public bool IsDefaultSettings
		{
			get
			{
				return
					ValidConfidenceUpper == 50 &&
					ValidConfidenceLower == 50 &&
					string.IsNullOrWhiteSpace(InitialDescriptionValue) &&
					!IsExtrapolateFull &&
					!IsExtrapolateParts;
			}
		}

		public IExtractionResult ExtractionResult { get; set; }

		#endregion

		#region Public Methods

		/// <summary>
		/// The element name "Field" must match the "DocumentFields/Field" path that the profile's
		/// LoadFromXml selects; booleans are written with bool.ToString.
		/// </summary>
		public virtual XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement xeMain = xml.CreateElement("Field");

			XmlElement xeChild = xml.CreateElement("Id");
			xeChild.InnerText = Id.ToString();
			xeMain.AppendChild(xeChild);

			xeChild = xml.CreateElement("Name");
			xeChild.InnerText = Name;
			xeMain.AppendChild(xeChild);

			xeChild = xml.CreateElement("ValidConfidenceUpper");
			xeChild.InnerText = ValidConfidenceUpper.ToString();
			xeMain.AppendChild(xeChild);

			xeChild = xml.CreateElement("ValidConfidenceLower");
			xeChild.InnerText = ValidConfidenceLower.ToString();
			xeMain.AppendChild(xeChild);

			xeChild = xml.CreateElement("InitialDescriptionValue");
			xeChild.InnerText = InitialDescriptionValue;
			xeMain.AppendChild(xeChild);

			xeChild = xml.CreateElement("IsExtrapolateFull");
			xeChild.InnerText = IsExtrapolateFull.ToString();
			xeMain.AppendChild(xeChild);

			xeChild = xml.CreateElement("IsExtrapolateParts");
			xeChild.InnerText = IsExtrapolateParts.ToString();
			xeMain.AppendChild(xeChild);

			return xeMain;
		}

		/// <summary>
		/// Values are read by element name, so the read order does not need to match the write
		/// order in SaveToXml; returns this for use inside Add.
		/// </summary>
		public virtual ZoneSelectionField LoadFromXml(XmlNode xnMain, bool optional)
		{
			Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
			Name = SettingsLoader.LoadString(xnMain, "Name", optional);
			InitialDescriptionValue = SettingsLoader.LoadString(xnMain, "InitialDescriptionValue", optional);
			ValidConfidenceUpper = SettingsLoader.LoadInteger(xnMain, "ValidConfidenceUpper", optional);
			ValidConfidenceLower = SettingsLoader.LoadInteger(xnMain, "ValidConfidenceLower", optional);
			IsExtrapolateFull = SettingsLoader.LoadBoolean(xnMain, "IsExtrapolateFull", optional);
			IsExtrapolateParts = SettingsLoader.LoadBoolean(xnMain, "IsExtrapolateParts", optional);

			return this;
		}

		public List<ValidateResult> Validate()
		{
			return new List<ValidateResult>();
		}

		#endregion
	}

	/// <summary>
	/// Main profile of the activity; besides its own values it tracks references to other profiles
	/// and databases by Guid, and reports and replaces them through the Has/Replace overrides.
	/// </summary>
	[Serializable()]
	public class ZoneSelectionSettings : SettingsProfile, IScriptObject
	{
		#region Constants

		/// <summary>
		/// Scripting folder passed to the document calls in UpdateFromStored and StoreItems.
		/// </summary>
		public const string FolderName = "ZoneSelection";

		public const string DefaultName = "SampleZoneSelection";

		#endregion

		#region Events

		/// <summary>
		/// Static, so one set of handlers serves every instance; when any is attached, the
		/// dictionary getters use it instead of DatabasesCollection, and with several handlers
		/// invoking the multicast Func returns the last handler's result.
		/// </summary>
		public static event Func<Guid, BaseDataset> GetDatabase;

		/// <summary>
		/// When a handler is attached it resolves the export profile. Without one, the
		/// XlsExportSettingsId getter leaves an empty id empty and XlsExportSettings uses the
		/// stored profiles.
		/// </summary>
		public static event Func<Guid, ExtInfoExportSettings> GetXlsExportSettings;

		#endregion

		#region Variables

		/// <summary>
		/// Backing fields for the reference ids; LinkStoredProfiles and ReplaceProfileId write
		/// xlsExportSettingsId directly, bypassing the lazy lookup in its getter.
		/// </summary>
		private Guid xlsExportSettingsId;
		private Guid resourceDatabaseId;
		private Guid descriptionValueDictionaryId;
		private Guid documentTagValueDictionaryId;

		#endregion

		#region Constructor

		/// <summary>
		/// Both lists start empty so LoadFromXml can Clear them and SaveToXml and Validate can
		/// iterate without null checks.
		/// </summary>
		public ZoneSelectionSettings()
		{
			DocumentValFields = [];
			ActionButtons = [];
		}

		#endregion

		#region Properties

		/// <summary>
		/// Specifies which tasks need to be painted
		/// </summary>
		public ValidationConfirmTypes ConfirmType { get; set; }

		/// <summary>
		/// Only fields that are not IsDefaultSettings are written by SaveToXml, so after a load
		/// this list holds only changed fields.
		/// </summary>
		public List<ZoneSelectionField> DocumentValFields { get; set; }

		/// <summary>
		/// Validate checks that it exists as a directory, and Migrate rewrites it.
		/// </summary>
		public string BWListsPath { get; set; }

		public bool AllowBatchEditing { get; set; }

		/// <summary>
		/// Defines if the info generated by the AllowBatchEdit should be permanently saved so it can be 
		/// used by the ExtInfo Export activity (which will export separate databases based on user id)
		/// </summary>
		public bool IsStoreExtInfoUsers { get; set; }

		public string ProfileTag { get; set; }

		public string ProfileTagExtra { get; set; }

		public string DocumentCaption1 { get; set; }

		public string DocumentCaption2 { get; set; }

		public bool IsMergeZones { get; set; }

		public MergeZonesLogic MergeZonesLogic { get; set; }

		public bool IsTrainingMode { get; set; }

		public ValidationExportQuality ExportQuality { get; set; }

		public ZoneOverlapRestrictionLevels ZoneOverlapRestrictionLevel { get; set; }

		public ValidConfidenceLevels ValidConfidenceLevel { get; set; }

		public List<ZoneSelectionActionButton> ActionButtons { get; set; }

		/// <summary>
		/// Write-only: the value becomes Name only when Scripting accepts it as a valid class name
		/// that does not exist yet; any other value is ignored without an error.
		/// </summary>
		public string NameNoScriptUpdate
		{
			set
			{
				if (Scripting.IsValidClassName(value) && !Scripting.ClassNameExists(value))
					Name = value;
			}
		}

		/// <summary>
		/// Lazily filled: while the id is empty and a handler is attached, the handler is called
		/// with Guid.Empty and the returned profile's Id is cached. With no handler, or a null
		/// result, the id stays empty and the lookup repeats on the next get. SaveToXml reads this
		/// property, so saving can trigger the handler.
		/// </summary>
		public Guid XlsExportSettingsId
		{
			get
			{
				if (xlsExportSettingsId == Guid.Empty)
					xlsExportSettingsId = GetXlsExportSettings?.Invoke(xlsExportSettingsId)?.Id ?? Guid.Empty;

				return xlsExportSettingsId;
			}
			set
			{
				xlsExportSettingsId = value;
			}
		}

		/// <summary>
		/// With a handler the raw field is passed, so nothing is cached here; without one the first
		/// ExtInfoExportSettings in StoredProfiles is returned whatever its Id, or null.
		/// </summary>
		public SettingsProfile XlsExportSettings
		{
			get
			{
				if(GetXlsExportSettings != null)
					return GetXlsExportSettings(xlsExportSettingsId);

				return StoredProfiles.FirstOrDefault(p => p is ExtInfoExportSettings);
			}
		}

		public string ZoneSelectionContainerFieldName { get; set; }

		/// <summary>
		/// The setter ignores Guid.Empty, so this id cannot be cleared through the property and
		/// loading an empty id keeps the current value.
		/// </summary>
		public Guid ResourceDatabaseId
		{
			get
			{
				return resourceDatabaseId;
			}
			set
			{
				if (!value.Equals(new Guid()))
					resourceDatabaseId = value;
			}
		}

		/// <summary>
		/// Ignores Guid.Empty like ResourceDatabaseId; assigning null to DescriptionValueDictionary
		/// is the way to clear it.
		/// </summary>
		public Guid DescriptionValueDictionaryId
		{
			get
			{
				return descriptionValueDictionaryId;
			}
			set
			{
				if (!value.Equals(new Guid()))
					descriptionValueDictionaryId = value;
			}
		}

		/// <summary>
		/// An empty id returns null without calling any handler; the result is cast with as, so an
		/// item that is not a Dictionary also yields null.
		/// </summary>
		public Dictionary DescriptionValueDictionary
		{
			get
			{
				if (descriptionValueDictionaryId.Equals(new Guid()))
					return null;

				if (GetDatabase != null)
					return GetDatabase(descriptionValueDictionaryId) as Dictionary;

				return (DatabasesCollection.GetItem(descriptionValueDictionaryId) as Dictionary);
			}
			set
			{
				if (value == null)
					descriptionValueDictionaryId = new Guid();
				else
					descriptionValueDictionaryId = value.Id;
			}
		}

		/// <summary>
		/// Same rules as DescriptionValueDictionaryId: empty values are ignored, and the dictionary
		/// setter with null clears it.
		/// </summary>
		public Guid DocumentTagValueDictionaryId
		{
			get
			{
				return documentTagValueDictionaryId;
			}
			set
			{
				if (!value.Equals(new Guid()))
					documentTagValueDictionaryId = value;
			}
		}

		/// <summary>
		/// Resolved exactly like DescriptionValueDictionary, using the tag dictionary id.
		/// </summary>
		public Dictionary DocumentTagValueDictionary
		{
			get
			{
				if (documentTagValueDictionaryId.Equals(new Guid()))
					return null;

				if (GetDatabase != null)
					return GetDatabase(documentTagValueDictionaryId) as Dictionary;

				return (DatabasesCollection.GetItem(documentTagValueDictionaryId) as Dictionary);
			}
			set
			{
				if (value == null)
					documentTagValueDictionaryId = new Guid();
				else
					documentTagValueDictionaryId = value.Id;
			}
		}

		/// <summary>
		/// Validate reports an error when this is set while DocumentTagValueDictionaryId is empty.
		/// </summary>
		public bool IsDocumentTaggingAutomated { get; set; }
		
		#endregion

		#region Public Methods

		/// <summary>
		/// The root element uses the full type name, and base values are written before this
		/// class's own. Each list is written under its own container element, even when it is
		/// empty.
		/// </summary>
		public override XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement xeMain = xml.CreateElement(this.GetType().FullName);

			xeMain = SaveBaseToXml(xml, xeMain);

			XmlElement xeChild1 = xml.CreateElement("ConfirmType");
			xeChild1.InnerText = ((int)this.ConfirmType).ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("BWListsPath");
			xeChild1.InnerText = BWListsPath;
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("ZoneSelectionContainerFieldName");
			xeChild1.InnerText = ZoneSelectionContainerFieldName;
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("ProfileTag");
			xeChild1.InnerText = ProfileTag;
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("ProfileTagExtra");
			xeChild1.InnerText = ProfileTagExtra;
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("AllowBatchEditing");
			xeChild1.InnerText = AllowBatchEditing.ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("IsStoreExtInfoUsers");
			xeChild1.InnerText = IsStoreExtInfoUsers.ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("MergeZonesLogic");
			xeChild1.InnerText = ((int)MergeZonesLogic).ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("IsTrainingMode");
			xeChild1.InnerText = IsTrainingMode.ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("ZoneOverlapRestrictionLevel");
			xeChild1.InnerText = ((int)ZoneOverlapRestrictionLevel).ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("ValidConfidenceLevel");
			xeChild1.InnerText = ((int)ValidConfidenceLevel).ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("DocumentCaption1");
			xeChild1.InnerText = this.DocumentCaption1;
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("DocumentCaption2");
			xeChild1.InnerText = this.DocumentCaption2;
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("ExportQuality");
			xeChild1.InnerText = ((int)this.ExportQuality).ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("ResourceDatabaseId");
			xeChild1.InnerText = ResourceDatabaseId.ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("DescriptionValueDictionaryId");
			xeChild1.InnerText = DescriptionValueDictionaryId.ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("DocumentTagValueDictionaryId");
			xeChild1.InnerText = DocumentTagValueDictionaryId.ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("IsDocumentTaggingAutomated");
			xeChild1.InnerText = IsDocumentTaggingAutomated.ToString();
			xeMain.AppendChild(xeChild1);

			xeChild1 = xml.CreateElement("XlsExportSettingsId");
			xeChild1.InnerText = XlsExportSettingsId.ToString();
			xeMain.AppendChild(xeChild1);

			XmlNode xnRoot = xml.CreateElement("DocumentFields");
			xeMain.AppendChild(xnRoot);

			// Default fields are skipped; see IsDefaultSettings.
			foreach (ZoneSelectionField zsf in DocumentValFields.Where(p => !p.IsDefaultSettings))
			{
				xnRoot.AppendChild(zsf.SaveToXml(xml));
			}

			xnRoot = xml.CreateElement("ActionButtons");
			xeMain.AppendChild(xnRoot);

			foreach (ZoneSelectionActionButton button in ActionButtons)
			{
				xnRoot.AppendChild(button.SaveToXml(xml));
			}

			return xeMain;
		}

		/// <summary>
		/// Reads base values first, then each value by name, then replaces both lists with the
		/// nodes found. A missing MergeZonesLogic node marks older settings, and the legacy
		/// IsMergeZones boolean is converted instead.
		/// </summary>
		public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			LoadBaseToXml(xnMain);

			ConfirmType = (ValidationConfirmTypes)SettingsLoader.LoadInteger(xnMain, "ConfirmType", optional);
			BWListsPath = SettingsLoader.LoadString(xnMain, "BWListsPath", optional);
			ZoneSelectionContainerFieldName = SettingsLoader.LoadString(xnMain, "ZoneSelectionContainerFieldName", optional);

			ProfileTag = SettingsLoader.LoadString(xnMain, "ProfileTag", optional);
			ProfileTagExtra = SettingsLoader.LoadString(xnMain, "ProfileTagExtra", optional);

			AllowBatchEditing = SettingsLoader.LoadBoolean(xnMain, "AllowBatchEditing", optional);
			IsStoreExtInfoUsers = SettingsLoader.LoadBoolean(xnMain, "IsStoreExtInfoUsers", optional);
			IsTrainingMode = SettingsLoader.LoadBoolean(xnMain, "IsTrainingMode", optional);
			ExportQuality = (ValidationExportQuality)SettingsLoader.LoadInteger(xnMain, "ExportQuality", optional);
			ZoneOverlapRestrictionLevel = (ZoneOverlapRestrictionLevels)SettingsLoader.LoadInteger(xnMain, "ZoneOverlapRestrictionLevel", optional);
			ValidConfidenceLevel = (ValidConfidenceLevels)SettingsLoader.LoadInteger(xnMain, "ValidConfidenceLevel", optional);
			DocumentCaption1 = SettingsLoader.LoadString(xnMain, "DocumentCaption1", optional);
			DocumentCaption2 = SettingsLoader.LoadString(xnMain, "DocumentCaption2", optional);
			// These Guid setters ignore Guid.Empty, so an empty stored id leaves the instance's
			// previous id in place, while XlsExportSettingsId below accepts it.
			ResourceDatabaseId = SettingsLoader.LoadGuid(xnMain, "ResourceDatabaseId", optional);
			DescriptionValueDictionaryId = SettingsLoader.LoadGuid(xnMain, "DescriptionValueDictionaryId", optional);
			XlsExportSettingsId = SettingsLoader.LoadGuid(xnMain, "XlsExportSettingsId", optional);

			DocumentTagValueDictionaryId = SettingsLoader.LoadGuid(xnMain, "DocumentTagValueDictionaryId", optional);

			IsDocumentTaggingAutomated = SettingsLoader.LoadBoolean(xnMain, "IsDocumentTaggingAutomated", optional);

			XmlNodeList nodesPlaceholders = xnMain.SelectNodes("DocumentFields/Field");
			// Cleared before the loop so a reload replaces the list instead of adding duplicates.
			this.DocumentValFields.Clear();

			foreach (XmlNode xn in nodesPlaceholders)
			{
				ZoneSelectionField zsf = new ZoneSelectionField();
				this.DocumentValFields.Add(zsf.LoadFromXml(xn, optional));
			}

			nodesPlaceholders = xnMain.SelectNodes("ActionButtons/ZoneSelectionActionButton");
			ActionButtons.Clear();

			foreach (XmlNode xn in nodesPlaceholders)
			{
				ActionButtons.Add(new ZoneSelectionActionButton().LoadFromXml(xn, optional));
			}

			// Check for DEPRECATED settings

			if (xnMain.SelectSingleNode("MergeZonesLogic") == null)
				MergeZonesLogic = SettingsLoader.LoadBoolean(xnMain, "IsMergeZones", optional) ? 
					MergeZonesLogic.MergeWithBlackListBeforeAfter : MergeZonesLogic.NoMerging;
			else
				MergeZonesLogic = (MergeZonesLogic)SettingsLoader.LoadInteger(xnMain, "MergeZonesLogic", optional);

			return this;			
		}

		/// <summary>
		/// Returns an empty list for default profiles without checking anything. Confidence
		/// example: fields (60,40) and (70,30) pass; (60,40) with (50,50) fails because not all are
		/// equal and not all have Upper above Lower; a single field (40,60) also fails.
		/// </summary>
		public override List<ValidateResult> Validate()
		{
			List<ValidateResult> retVal = [];

			if (!IsDefault)
			{
				if (DocumentValFields.Any())
				{
					if (!DocumentValFields.All(p => p.ValidConfidenceUpper == p.ValidConfidenceLower))
					{
						if (!DocumentValFields.All(p => p.ValidConfidenceUpper > p.ValidConfidenceLower))
							retVal.Add(new ValidateResult("All fields must have different upper and lower confidence limit when at least 1 field has a different upper and lower limit"));
					}
				}

				if (IsDocumentTaggingAutomated && DocumentTagValueDictionaryId == Guid.Empty)
				{
					retVal.Add(new ValidateResult("Automatic tagging is not allowed when no tagging dictionary is selected"));
				}

				foreach (ZoneSelectionField zsf in DocumentValFields)
        		{
					retVal.AddRange(zsf.Validate());
				}

				// Blank paths and any path containing "{" skip the existence check; every other
				// path must name an existing directory.
				if(!string.IsNullOrWhiteSpace(BWListsPath) && !BWListsPath.Contains("{") && !Directory.Exists(BWListsPath))
				{
					retVal.Add(new ValidateResult("BW list path does not exist: " + BWListsPath));
				}
			}

			return retVal;
		}

		/// <summary>
		/// Only BWListsPath is migrated, and only for non-default profiles.
		/// </summary>
		public override void Migrate(ConfigMigration migration)
		{
			if (!IsDefault)
			{
				BWListsPath = migration.Migrate(BWListsPath, MigrationProperties.None);
			}
		}

		/// <summary>
		/// Removes a document field from the active settings (new profiles will no longer have this field)
		/// </summary>
		/// <param name="name">Name of the document field</param>
		public void RemoveDocumentField(string name)
		{
			// First throws when no field has this exact, case-sensitive name; with duplicate names
			// only the first match is removed.
			ZoneSelectionField zsfOld = DocumentValFields.First(p => p.Name.Equals(name));

			DocumentValFields.Remove(zsfOld);
		}

		#endregion

		#region SettingsUpdater members

		/// <summary>
		/// Holds the script text between StoreItems and UpdateFromStored; UnStoreItems sets it back
		/// to null.
		/// </summary>
		public string StoredScript { get; set; }

		/// <summary>
		/// A blank stored script removes the document named Name; otherwise the script is added or
		/// overwritten in FolderName according to logic, and any other logic value does nothing.
		/// </summary>
		public override void UpdateFromStored(RulePasteLogic logic)
		{
			if (!string.IsNullOrWhiteSpace(StoredScript))
			{
				switch (logic)
				{
					case RulePasteLogic.AddRule:
						Scripting.AddDocument(FolderName, Name, StoredScript, false, true);
						break;

					case RulePasteLogic.AddIncrementRule:
						Scripting.AddDocument(FolderName, Name, StoredScript, true, true);
						break;

					case RulePasteLogic.OverwriteRule:
						Scripting.OverwriteDocument(FolderName, Name, StoredScript);
						break;
				}
			}
			else
				Scripting.DocumentRemove(Name);
		}

		public override void StoreItems()
		{
			// Loads the current text of the document named Name from FolderName.
			StoredScript = Scripting.DocumentLoadAndGetText(Name, FolderName, "", false, true);

			// XlsExportSettings is null when the handler returns nothing or no export profile is
			// stored; then nothing is added.
			if (XlsExportSettings?.IsDefault == false && !StoredProfiles.Contains(XlsExportSettings))
				StoredProfiles.Add(XlsExportSettings);
		}

		/// <summary>
		/// Clears only the script; profiles added to StoredProfiles by StoreItems stay.
		/// </summary>
		public override void UnStoreItems()
		{
			StoredScript = null;
		}

		/// <summary>
		/// After the base link, the first ExtInfoExportSettings among the stored profiles replaces
		/// the export id; when there is none the id is unchanged.
		/// </summary>
		public override void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
		{
			base.LinkStoredProfiles(storedProfiles);

			SettingsProfile xesXlsExportSettings = StoredProfiles.FirstOrDefault(p => p is ExtInfoExportSettings);

			if (xesXlsExportSettings != null)
				xlsExportSettingsId = xesXlsExportSettings.Id;
		}

		/// <summary>
		/// Compares the raw field, so no handler is called and an empty field matches only
		/// Guid.Empty.
		/// </summary>
		public override bool HasProfileId(Guid id)
		{
			return xlsExportSettingsId == id;
		}

		/// <summary>
		/// Covers the two dictionaries only; ResourceDatabaseId is not reported.
		/// </summary>
		public override bool HasDatabaseId(Guid id)
		{
			return descriptionValueDictionaryId == id || documentTagValueDictionaryId == id;
		}

		/// <summary>
		/// Both ids are checked on their own, so both are replaced when they share oldId; replacing
		/// goes through the setters, so a newId of Guid.Empty is ignored.
		/// </summary>
		public override void ReplaceDatabaseId(Guid oldId, Guid newId)
		{
			if (descriptionValueDictionaryId == oldId)
				DescriptionValueDictionaryId = newId;

			if (documentTagValueDictionaryId == oldId)
				DocumentTagValueDictionaryId = newId;
		}

		/// <summary>
		/// Writes the field directly, so unlike the dictionary replacement a newId of Guid.Empty is
		/// accepted.
		/// </summary>
		public override void ReplaceProfileId(Guid oldId, Guid newId)
		{
			base.ReplaceProfileId(oldId, newId);

			if (xlsExportSettingsId == oldId)
				xlsExportSettingsId = newId;			
		}

		#endregion
	}
}
