/*
 * Revit add-in entry point. At startup it subscribes to the document opening, creating and closing
 * events and builds an ElraLia ribbon tab whose panel holds one Export button bound to
 * ExportCommand. The three event handlers and OnShutdown do nothing beyond returning.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Events;
using ZenleNia.Properties;

namespace ZenleNia
{
    public class RALDEVANApplication : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            application.ControlledApplication.DocumentOpening += new EventHandler<DocumentOpeningEventArgs>(HandleDocumentOpening);
            application.ControlledApplication.DocumentCreating += new EventHandler<DocumentCreatingEventArgs>(HandleDocumentCreating);
            application.ControlledApplication.DocumentClosing += new EventHandler<DocumentClosingEventArgs>(HandleDocumentClosing);
            application.CreateRibbonTab("ElraLia");
            // The panel is placed on the tab by name, so the tab must be created first and both
            // strings must match.
            RibbonPanel ribbonPanel = application.CreateRibbonPanel("ElraLia", "Export Model Stream(s)");

            // The class-name string is resolved against this assembly when the button is clicked,
            // so renaming or moving ExportCommand means updating it here. The 32 by 32 size
            // becomes the icon's decode size in ToBitmapImage.
            ButtonImageHelper.CreatePushButton(ribbonPanel,            // Reference to current ribbon panel.
                                               "   Export    ",       // Text string displayed  in button. 
                                               "ZenleNia.ExportCommand",  //namespace.classname you want to execute on button click. 
                                               Resources.ModelLogo,    // Large Icon File to Show on ribbon pane.
                                               32,                     // Width of Icon
                                               32,                     // Height of Icon
                                               "Export Model Stream(s) to ElraLia.\n\nThis function may be disabled by Revit in certain views, please switch to another view and try again."); // tooltip message

            return Result.Succeeded;
        } 

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        private void HandleDocumentOpening(object sender, DocumentOpeningEventArgs args)
        {
        }

        private void HandleDocumentCreating(object sender, DocumentCreatingEventArgs args)
        {
        }

        private void HandleDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
        }
    }
}
