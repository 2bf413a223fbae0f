// Stand-in for the host engine's CEScriptObjects library: the base class of an activity script and
// the objects that wrap the batch and its documents for it.
using System;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEScriptObjects
{
    public enum SourceApplications
    {
        Engine,
        Designer
    }

    public class SCProcess
    {
        public IDocumentProcess Process { get; private set; }

        public void Initialize(IDocumentProcess docProcess)
        {
            Process = docProcess;
        }
    }

    public class SCDocument
    {
        public SCDocument(WorkflowDocument doc)
        {
            Document = doc;
        }

        public WorkflowDocument Document { get; }
    }

    /// <summary>A zone selection script derives from this class and overrides the events it needs.</summary>
    public class ZoneSelectionScriptBase
    {
        public SourceApplications SourceApplication { get; set; }
        public Action<string> LogInfo { get; set; }
        public Action<string> LogMsg { get; set; }
        public SCProcess Batch { get; set; }

        public virtual void Batch_Loaded(SCProcess batch)
        {
        }

        public virtual void Document_Loaded(SCDocument document)
        {
        }

        /// <summary>True marks the batch as modified, so it goes to the correction screen.</summary>
        public virtual bool Document_Validated(SCDocument document)
        {
            return false;
        }

        public virtual void Batch_Closed(SCProcess batch, ActivityStates state)
        {
        }
    }
}
