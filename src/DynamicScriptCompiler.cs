using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace tormemex.WebSocket
{
    public static class DynamicScriptCompiler
    {
        public static CSharpCompilation CreateCompilation(string assemblyName, string code, string projectDir)
        {
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Concat(new[] { typeof(Autodesk.Revit.DB.Document).Assembly.Location, typeof(Autodesk.Revit.UI.IExternalCommand).Assembly.Location })
                .Concat(Directory.GetFiles(projectDir, "*.dll").Where(IsManagedAssembly))
                .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .Select(g => MetadataReference.CreateFromFile(g.First()));

            return CSharpCompilation.Create(
                assemblyName,
                new[] { CSharpSyntaxTree.ParseText(code) },
                references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        }

        private static bool IsManagedAssembly(string path)
        {
            try
            {
                AssemblyName.GetAssemblyName(path);
                return true;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }
    }
}
