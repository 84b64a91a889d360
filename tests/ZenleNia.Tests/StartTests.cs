/*
 * Tests the add-in through RevitHost without a running Revit. One test runs AddParameters twice on
 * one document and checks both message boxes, the restored shared parameter filename and the
 * bindings left behind. The other checks what OnStartup has set up by the time it throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ZenleNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void AddParametersBindsBothDefinitionsThenNamesEachThatFails()
        {
            using (var run = new ExportRun())
            {
                var host = new RevitHost();
                var doc = host.Open(run.Folder, "house.rvt", "L1 Level Elevation=0\n").Document;
                var grids = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Grids);
                // Disabling bound parameters on Grids is why each binding later lacks exactly that
                // category.
                grids.AllowsBoundParameters = false;
                var app = host.UIApplication.Application;
                // The command must leave this user setting unchanged, as checked after both runs.
                app.SharedParametersFilename = "user.txt";

                Assert.Equal(Result.Succeeded, host.Run(new AddParameters()));
                Assert.Equal(Result.Succeeded, host.Run(new AddParameters()));
                Assert.Equal("All ElraLia parameters are accessible in the Text group of Instance Properties.", host.MessageBoxes[0]);
                // The second message lists both names as failed, one per tab-indented line.
                Assert.Contains("failed:\n\tRALDEVAN_NameOverride\n\tRALDEVAN_Tag\nIt is possible", host.MessageBoxes[1]);
                Assert.Equal("user.txt", app.SharedParametersFilename);

                // Reading the definitions needs the shared parameter file beside the add-in
                // assembly.
                app.SharedParametersFilename = Path.Combine(Path.GetDirectoryName(typeof(AddParameters).Assembly.Location), "RALDEVAN_SharedParameterFile.txt");
                var definitions = app.OpenSharedParameterFile().Groups.get_Item("RALDEVAN_Definition_Group").Definitions;
                foreach (var name in new[] { "RALDEVAN_NameOverride", "RALDEVAN_Tag" })
                {
                    var binding = (InstanceBinding)doc.ParameterBindings.get_Item(definitions.get_Item(name));
                    Assert.Equal(doc.Settings.Categories.Where(c => c != grids), binding.Categories);
                }
            }
        }

        [Fact]
        public void OnStartupPutsTheTabPanelAndDocumentEventsInPlaceBeforeTheWpfStep()
        {
            var application = new UIControlledApplication();
            // Mono has no WPF: making the Export button's image is the step it can't run.
            Assert.IsType<TypeLoadException>(Record.Exception(() => new RALDEVANApplication().OnStartup(application)));

            // The private event fields of ControlledApplication are non-null only if OnStartup
            // attached a handler to each of them before the exception.
            Assert.Equal("Export Model Stream(s)", Assert.Single(application.GetRibbonPanels("ElraLia")).Name);
            foreach (var name in new[] { "DocumentOpening", "DocumentCreating", "DocumentClosing" })
                Assert.NotNull(typeof(ControlledApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(application.ControlledApplication));
        }
    }
}
