using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.UI;

namespace ZenleNia.Tests
{
    /// <summary>
    /// Does Revit's part for a test: opens models written in the stand-in's text format and runs a
    /// command as Revit runs it, answering each message box the command shows and keeping its text.
    /// </summary>
    sealed class RevitHost
    {
        public readonly UIApplication UIApplication = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        public readonly List<string> MessageBoxes = new List<string>();
        public string Message = "";

        /// <summary>Writes a model file into the folder and makes it the active document.</summary>
        public UIDocument Open(string folder, string fileName, string model)
        {
            var path = Path.Combine(folder, fileName);
            File.WriteAllText(path, model);
            return UIApplication.OpenAndActivateDocument(path);
        }

        public Result Run(IExternalCommand command)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) => answerMessageBoxes();
            timer.Start();
            try
            {
                return command.Execute(new ExternalCommandData { Application = UIApplication }, ref Message, new ElementSet());
            }
            finally
            {
                timer.Dispose();
            }
        }

        private void answerMessageBoxes()
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                MessageBoxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.Close();
            }
        }
    }
}
