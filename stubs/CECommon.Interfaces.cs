// Stand-in for the host engine's CECommon library (CECommon.Interfaces): the contracts that the
// engine hands to an activity. Only the members that the zone selection activity calls.
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>An activity that the engine loads and runs on a batch.</summary>
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }

    /// <summary>Fills the placeholders of a setting, such as {ProcessIdExternal}, from the process.</summary>
    public interface IFieldPopulator
    {
        string ConvertText(string text, IDocumentProcess docProcess);

        string ConvertPath(string text, IDocumentProcess docProcess);
    }

    public interface ISettingsObject
    {
        XmlElement SaveToXml(XmlDocument xml);

        ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);

        List<ValidateResult> Validate();
    }

    /// <summary>Marks a settings profile that owns a script of the scripting solution.</summary>
    public interface IScriptObject
    {
    }

    /// <summary>A batch: its documents, its state and the host's services on them.</summary>
    public interface IDocumentProcess
    {
        int ProcessId { get; }
        string ProcessIdExternal { get; }
        string ProcessTag1 { get; set; }
        string ProcessTag2 { get; set; }
        WorkflowProcess Process { get; }
        string ZoneSelectionWorkingFolder { get; }
        string MsgWorkingFolder { get; }
        Guid ConfigId { get; set; }
        Guid ExternalActivitySettingsId { get; set; }
        List<WorkflowDocument> CurrentExportDocuments { get; }
        List<WorkflowDocument> AllDocumentsAllLevels { get; }
        List<Attachment> Attachments { get; }
        List<object> StoredLocators { get; }
        List<object> StoredDatabases { get; }
        List<object> StoredValidationRules { get; }
        List<object> StoredFormatters { get; }
        List<object> StoredProjects { get; }

        void StoreProcessId();

        void UpdateExtInfoDbPageCountInit();

        void FlattenDocumentStructure(int level);

        IExtractionResult GenerateDocumentFieldResult(WorkflowDocument doc, string fieldName);

        IAlternative MergeAlternatives(List<IAlternative> alternatives, List<string> descriptionValuePriority);
    }

    public interface IExtractionField
    {
        string Name { get; }
    }

    public interface IExtractionResults
    {
        List<IExtractionResult> Results { get; }
    }

    /// <summary>The result of one field of a document: its located alternatives.</summary>
    public interface IExtractionResult
    {
        IExtractionField ExtractionField { get; }
        List<IAlternative> Alternatives { get; }
        int ValidationMinConfidenceLower { get; set; }
        int ValidationMinConfidenceUpper { get; set; }
        bool IsValidationConfirmed { get; set; }
        bool IsValidationValid { get; }
        bool IsValidationAlwaysValid { get; }
    }

    /// <summary>One value found for a field, with its zone (Line) on the page.</summary>
    public interface IAlternative
    {
        Line Line { get; }
        string Value { get; }
        double Confidence { get; set; }
        string DescriptionValue { get; set; }
        int MediaIndex { get; }
        int PageIndex { get; }
        bool IsValidationZoneInvalid { get; set; }
        bool IsValidationConfirmed { get; set; }
        string ErrDescription { get; }
        bool IsValidationModified { get; set; }
    }

    public interface ILocator
    {
    }

    public interface IDatabaseLocator : ILocator
    {
        List<IAlternative> Results { get; }
    }
}
