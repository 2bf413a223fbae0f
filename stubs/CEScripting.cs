// Stand-in for the host engine's CEScripting library: keeps the project's script documents and
// compiles them with Roslyn against the engine's libraries (the stand-ins in this folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

namespace CEScripting.CodeAnalysis
{
    public class BuildResult
    {
        /// <summary>The compiled assembly, or null when the scripts have errors.</summary>
        public byte[] InMemoryAssembly { get; set; }
        public byte[] InMemorySymbolStore { get; set; }
    }
}

namespace CEScripting
{
    public static class Scripting
    {
        private class ScriptDocument
        {
            public string Folder;
            public string Name;
            public string Text;
        }

        private static readonly List<ScriptDocument> documents = new List<ScriptDocument>();
        private static CodeAnalysis.BuildResult lastBuild;
        private static Assembly lastAssembly;
        private static Guid projectId;

        /// <summary>The project whose scripts these are; the compiled assembly's name holds its id.</summary>
        public static Guid ProjectId
        {
            get => projectId;
            set
            {
                projectId = value;
                Changed();
            }
        }

        public static bool IsValidClassName(string name)
        {
            return SyntaxFacts.IsValidIdentifier(name) && SyntaxFacts.GetKeywordKind(name) == SyntaxKind.None;
        }

        public static bool ClassNameExists(string name)
        {
            return documents.Any(d => CSharpSyntaxTree.ParseText(d.Text).GetRoot().DescendantNodes().OfType<ClassDeclarationSyntax>().Any(c => c.Identifier.Text == name));
        }

        /// <summary>Adds a document; a name already taken is left alone, or numbered on when isIncrementName.</summary>
        public static void AddDocument(string folder, string name, string text, bool isIncrementName, bool isSave)
        {
            string newName = name;
            for (int i = 1; documents.Any(d => d.Name == newName); i++)
            {
                if (!isIncrementName)
                    return;
                newName = name + i;
            }
            documents.Add(new ScriptDocument() { Folder = folder, Name = newName, Text = text });
            Changed();
        }

        public static void OverwriteDocument(string folder, string name, string text)
        {
            documents.RemoveAll(d => d.Name == name);
            documents.Add(new ScriptDocument() { Folder = folder, Name = name, Text = text });
            Changed();
        }

        public static void DocumentRemove(string name)
        {
            documents.RemoveAll(d => d.Name == name);
            Changed();
        }

        public static string DocumentLoadAndGetText(string name, string folder, string defaultText, bool isCreate, bool isSilent)
        {
            return documents.FirstOrDefault(d => d.Name == name && d.Folder == folder)?.Text ?? defaultText;
        }

        public static Task<CodeAnalysis.BuildResult> BuildInMemoryAsync(CancellationToken ct)
        {
            return Task.Run(() => lastBuild ??= Build(ct), ct);
        }

        /// <summary>The compiled and loaded scripts, or null when they have errors.</summary>
        public static async Task<Assembly> GetCompilationAssembly(CancellationToken ct)
        {
            var build = await BuildInMemoryAsync(ct);
            if (lastAssembly == null && build.InMemoryAssembly != null)
                lastAssembly = Assembly.Load(build.InMemoryAssembly, build.InMemorySymbolStore);
            return lastAssembly;
        }

        private static void Changed()
        {
            lastBuild = null;
            lastAssembly = null;
        }

        private static CodeAnalysis.BuildResult Build(CancellationToken ct)
        {
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Select(p => MetadataReference.CreateFromFile(p));
            var compilation = CSharpCompilation.Create("Scripts_" + ProjectId,
                documents.Select(d => CSharpSyntaxTree.ParseText(SourceText.From(d.Text, Encoding.UTF8), path: Path.Combine(d.Folder, d.Name + ".cs"), cancellationToken: ct)),
                references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            using var peStream = new MemoryStream();
            using var pdbStream = new MemoryStream();
            EmitResult emit = compilation.Emit(peStream, pdbStream, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb), cancellationToken: ct);

            var result = new CodeAnalysis.BuildResult();
            if (emit.Success)
            {
                result.InMemoryAssembly = peStream.ToArray();
                result.InMemorySymbolStore = pdbStream.ToArray();
            }
            return result;
        }
    }
}
