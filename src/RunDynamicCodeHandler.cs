/*
 * Compiles C# source text to a temporary DLL, loads it into a collectible AssemblyLoadContext, and
 * runs the first concrete IExternalCommand it contains with the caller's command data. Compile
 * errors, a missing command type, script exceptions and Failed or Cancelled results go to the
 * error channel. A non-empty message set by the script goes to the code channel as info. The
 * finally block unloads the context and deletes the DLL whatever the outcome.
 */
using System.Linq;
using Autodesk.Revit.UI;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace tormemex.WebSocket
{
    public static class RunDynamicCodeHandler
    {
        public static void ExecuteCode(string code, ExternalCommandData commandData)
        {
            string dllPath = null;
            System.Runtime.Loader.AssemblyLoadContext loadContext = null;
            try
            {
                var projectDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                // Compiled output goes to a fixed folder under the roaming application-data
                // directory. projectDir, the folder of this running assembly, is passed to the
                // compiler.
                var tempDir = System.IO.Path.Combine(appData, "Autodesk", "Revit", "Addins", "DalrevoTemp");

                if (!System.IO.Directory.Exists(tempDir))
                {
                    System.IO.Directory.CreateDirectory(tempDir);
                }

                // A GUID in N format gives each compilation its own assembly name and file name,
                // so repeated runs do not collide on disk.
                var uniqueName = "DynamicCommand_" + System.Guid.NewGuid().ToString("N");
                dllPath = System.IO.Path.Combine(tempDir, uniqueName + ".dll");

                var compilation = DynamicScriptCompiler.CreateCompilation(uniqueName, code, projectDir);
                var result = compilation.Emit(dllPath);

                if (!result.Success)
                {
                    // Only Error-severity diagnostics are reported; warnings are left out.
                    var errors = string.Join("\n", result.Diagnostics
                        .Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error)
                        .Select(d => d.ToString()));
                    WebSocketMessenger.SendErrorToErrorChannel($"Compilation failed:\n{errors}");
                    return;
                }

                // Passing true makes the context collectible, which is what lets the finally block
                // call Unload. Loading from in-memory bytes rather than from the path means the
                // file is not held open, so it can be deleted afterwards.
                loadContext = new System.Runtime.Loader.AssemblyLoadContext(uniqueName, true);
                var assembly = loadContext.LoadFromStream(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(dllPath)));
                // If the assembly defines several command types, the first one in GetTypes order
                // is used.
                var commandType = assembly.GetTypes().FirstOrDefault(t => typeof(IExternalCommand).IsAssignableFrom(t) && !t.IsAbstract);

                if (commandType == null)
                {
                    WebSocketMessenger.SendErrorToErrorChannel("No IExternalCommand found in compiled assembly.");
                    return;
                }

                var commandObj = System.Activator.CreateInstance(commandType);
                var executeMethod = commandType.GetMethod("Execute");

                string message = "";
                var elements = new Autodesk.Revit.DB.ElementSet();

                // Execute takes its message parameter by reference, so reflection writes the
                // script's value back into methodArgs[1], which is read after the call.
                var methodArgs = new object[] { commandData, message, elements };

                try
                {
                    var invocationResult = executeMethod.Invoke(commandObj, methodArgs);
                    var dynamicMessage = methodArgs[1] as string;
                    var resultText = invocationResult?.ToString() ?? string.Empty;

                    // A message set by the script takes priority, so a Failed or Cancelled result
                    // is not reported separately when a message exists.
                    if (!string.IsNullOrWhiteSpace(dynamicMessage))
                    {
                        WebSocketMessenger.SendInfoToCode(dynamicMessage.Trim());
                    }
                    else if (resultText == "Failed" || resultText == "Cancelled")
                    {
                        WebSocketMessenger.SendErrorToErrorChannel($"Script returned {resultText}");
                    }
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    // Reflection wraps exceptions thrown by the script; the inner exception
                    // carries the script's own message and stack trace.
                    var inner = ex.InnerException;
                    var innerText = inner != null ? inner.ToString() : ex.ToString();
                    WebSocketMessenger.SendErrorToErrorChannel(innerText);
                }
            }
            catch (System.Exception ex)
            {
                WebSocketMessenger.SendErrorToErrorChannel("Runtime error: " + ex);
            }
            finally
            {
                loadContext?.Unload();
                if (dllPath != null)
                {
                    System.IO.File.Delete(dllPath);
                }
            }
        }
    }
}
