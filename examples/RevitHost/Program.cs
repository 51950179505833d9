// Example: the Revit host's part, played through the Revit stand-in (stubs/RevitAPI). Like Revit,
// it reads the RalroVel.addin manifest, loads the plug-in's application class, starts it, clicks
// each ribbon button it added (running the command class the button names) and shuts it down.
// The commands talk to a running RalroVel app over its pipe; without one they report that.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var manifest = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addins", "RalroVel.addin");
            var addIn = XDocument.Load(manifest).Root.Element("AddIn");
            var assemblyPath = Path.Combine(Path.GetDirectoryName(manifest),
                addIn.Element("Assembly").Value.Replace('\\', Path.DirectorySeparatorChar));
            var application = (IExternalApplication)Activator.CreateInstance(
                Assembly.LoadFrom(assemblyPath).GetType(addIn.Element("FullClassName").Value, throwOnError: true));

            var revit = new UIControlledApplication();
            var failures = Run("start " + addIn.Element("Name").Value, () => application.OnStartup(revit));

            var document = new Document(new View("{3D}", 1600, 900));
            var commandData = new ExternalCommandData(new UIApplication(new UIDocument(document)));
            foreach (var panel in revit.GetRibbonPanels())
            {
                foreach (PushButton button in panel.GetItems())
                {
                    var message = string.Empty;
                    failures += Run(panel.Name + " > " + button.ItemText, () =>
                    {
                        var command = (IExternalCommand)Activator.CreateInstance(
                            Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, throwOnError: true));
                        return command.Execute(commandData, ref message, new ElementSet());
                    });
                    if (message.Length > 0)
                        Console.WriteLine("  message: " + message);
                }
            }

            failures += Run("shut down", () => application.OnShutdown(revit));
            return failures == 0 ? 0 : 1;
        }

        /// <summary>Runs one call into the plug-in as Revit does: an exception is reported, not fatal.</summary>
        private static int Run(string what, Func<Result> call)
        {
            try
            {
                var result = call();
                Console.WriteLine(what + ": " + result);
                return result == Result.Failed ? 1 : 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(what + ": exception " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }
    }
}
