/*
 * Sample zone selection script whose four hooks only log: the document count when the batch loads,
 * each document's first media file as it loads and as it is validated (every document is
 * accepted), and the state the batch closes with.
 */
using CECommon.Structures;
using CEScriptObjects;

public class Invoices : ZoneSelectionScriptBase
{
    public override void Batch_Loaded(SCProcess batch)
    {
        LogMsg("Batch loaded: " + batch.Process.CurrentExportDocuments.Count + " document(s)");
    }

    public override void Document_Loaded(SCDocument document)
    {
        LogMsg("Document loaded: " + document.Document.Media[0].FileName);
    }

    public override bool Document_Validated(SCDocument document)
    {
        LogInfo("Document validated: " + document.Document.Media[0].FileName);
        return true;
    }

    public override void Batch_Closed(SCProcess batch, ActivityStates state)
    {
        LogMsg("Batch closed: " + state);
    }
}
