/*
 * Finds a script class by name in a compiled scripting assembly, creates it as a
 * ZoneSelectionScriptBase, and connects its logging and batch wrapper to the caller's progress
 * reporter and document process. Initialize must run first. The event methods do nothing while no
 * script has been created, and validation then returns false. Exceptions thrown by the script
 * reach the caller unchanged.
 */
using CECommon.Interfaces;
using CECommon.Structures;
using CEScriptObjects;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CEScripting;
using CECommon;

namespace CEActZoneSelection;

/// <summary>
/// Loads the zone selection activity script and forwards workflow events to it
/// </summary>
internal class ScriptEventHelper
{
    /// <summary>
    /// Set only when Initialize finds a matching class; a failed lookup does not assign it.
    /// </summary>
    private ZoneSelectionScriptBase script;

    /// <summary>
    /// Activity initialize
    /// </summary>
    public void Initialize(string Name, IProgress<ProgressMessage> progress, int processId, IDocumentProcess docProcess, Guid projectId)
    {
        // Stays null when no exported type matches Name, which leads to an error report rather
        // than an exception.
        Type type = null;

        // get the script object
        if (Global.ExecutingAssembly == ExecutingAssembly.Stand_Alone)
        {
            if (Global.IsDesignerModeAdvanced)
            {
                // Blocks on the asynchronous in-memory build through .Result.
                CEScripting.CodeAnalysis.BuildResult build = Scripting.BuildInMemoryAsync(default).Result;
                if (build.InMemoryAssembly != null)
                {
                    Assembly tmpAssembly = Assembly.Load(build.InMemoryAssembly, build.InMemorySymbolStore);

                    // Matches the simple type name ignoring case, so "zonescript" finds class
                    // ZoneScript; the first match wins if several namespaces export that name.
                    type = tmpAssembly.ExportedTypes.FirstOrDefault((p) => p.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase));
                }
                else
                {
                    throw new Exception("Script contains compilation errors and cannot be executed");
                }
            }
            else
            {
                Assembly assembly = Scripting.GetCompilationAssembly(default).Result;
                if (assembly == null)
                {
                    throw new Exception("Scripting assembly was not loaded");
                }
                type = assembly.ExportedTypes.FirstOrDefault((p) => p.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase));
            }
        }
        else
        {
			// Outside stand-alone mode the scripting assembly must already be loaded in the
			// current AppDomain; it is the first one whose full name contains the project GUID in
			// its default string form.
			Assembly tempAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(projectId.ToString()));

			if (tempAssembly == null)
			{
				throw new Exception("Scripting assembly was not loaded");
			}

			type = tempAssembly.ExportedTypes.FirstOrDefault((p) => p.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase));
        }

        if (type == null)
        {
            progress.Report(new ProgressMessage("ZoneSelection activity script " + Name + " has no corresponding class in scripting solution", processId, ProgressTypes.Error));
            return;
        }

        // Throws InvalidCastException if the matched class does not derive from
        // ZoneSelectionScriptBase.
        script = (ZoneSelectionScriptBase)Activator.CreateInstance(type);
        script.SourceApplication = SourceApplications.Engine;

        // Both log delegates capture progress and processId; LogInfo tags messages Info, while
        // LogMsg uses the ProgressMessage default type.
        script.LogInfo = (s) =>
        {
            progress.Report(new ProgressMessage(s, processId, ProgressTypes.Info));
        };
        script.LogMsg = (s) =>
        {
            progress.Report(new ProgressMessage(s, processId));
        };

        // The script's own wrapper around docProcess is separate from the wrappers built for each
        // batch event below.
        script.Batch = new SCProcess();
        script.Batch.Initialize(docProcess);
    }

    internal void ProcessDocumentLoaded(WorkflowDocument doc)
    {
        try
        {
            script?.Document_Loaded(new SCDocument(doc));
        }
        catch (Exception)
        {
            throw;
        }
    }

    internal bool ProcessDocumentValidated(WorkflowDocument doc)
    {
        try
        {
            // Returns false when no script was created.
            return script?.Document_Validated(new SCDocument(doc)) ?? false;
        }
        catch (Exception)
        {
            throw;
        }
    }

    internal void ProcessBatchLoaded(IDocumentProcess batch)
    {
        try
        {
            if (script != null)
            {
                // A new wrapper is built around the batch passed in, not the one stored on
                // script.Batch.
                SCProcess process = new SCProcess();
                process.Initialize(batch);
                script.Batch_Loaded(process);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    internal void ProcessBatchClosed(IDocumentProcess batch, ActivityStates state)
    {
        try
        {
            if (script != null)
            {
                SCProcess process = new SCProcess();
                process.Initialize(batch);
                script.Batch_Closed(process, state);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }
}
