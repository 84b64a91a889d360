using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace ZenleNia.Start
{
    /// <summary>
    /// Does Revit's part, on the stand-in for Revit, and no more: loads the add-in from its
    /// manifest, starts it, opens a model, runs one command on it and shuts the add-in down.
    /// Usage: ZenleNia.Start.exe [command class name] [model file]; by default
    /// ZenleNia.ExportCommand on the sample model beside this program.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string commandName = args.Length > 0 ? args[0] : "ZenleNia.ExportCommand";
            string model = args.Length > 1 ? args[1] : Path.Combine(folder, "sample.rvt");

            var manifest = XDocument.Load(Path.Combine(folder, "ZenleNia.addin"));
            var addIn = manifest.Root.Elements("AddIn").Single(a => (string)a.Attribute("Type") == "Application");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")));
            var application = (IExternalApplication)assembly.CreateInstance((string)addIn.Element("FullClassName"));

            var controlled = new UIControlledApplication();
            try
            {
                Console.WriteLine("OnStartup: " + application.OnStartup(controlled));
            }
            catch (Exception e)
            {
                // Mono has no WPF, so the button's image can't be made; all before it has run.
                Console.WriteLine("OnStartup stopped at the WPF step of the Export button: " + e.GetType().Name + ": " + e.Message);
            }

            var uiApplication = new UIApplication(new Application());
            uiApplication.OpenAndActivateDocument(model);
            var command = (IExternalCommand)assembly.CreateInstance(commandName);
            string message = "";
            Result result = command.Execute(new ExternalCommandData { Application = uiApplication }, ref message, new ElementSet());
            Console.WriteLine(commandName + ": " + result + (message.Length > 0 ? ": " + message : ""));

            Console.WriteLine("OnShutdown: " + application.OnShutdown(controlled));
            return result == Result.Succeeded ? 0 : 1;
        }
    }
}
