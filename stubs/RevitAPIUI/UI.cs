// Stand-in for Revit's UI API (RevitAPIUI.dll). Revit, the CAD host program, can't be had here:
// this holds only the types and members that the ZenleNia add-in uses, as plain data, with the
// ribbon keeping what the add-in puts on it.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ElementSet
    {
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();
    }

    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application;
        }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
            return ActiveUIDocument;
        }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        public void CreateRibbonTab(string tabName)
        {
            tabs.Add(tabName, new List<RibbonPanel>());
        }

        /// <summary>
        /// The tab must have been created first.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.ContainsKey(tabName))
                throw new ArgumentException("No ribbon tab named " + tabName);
            var panel = new RibbonPanel(panelName);
            tabs[tabName].Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            return tabs[tabName];
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // The new button gets only the data's name, unlike Revit, whose AddItem also carries
            // over the button text and command class given in the data.
            var button = new PushButton { Name = itemData.Name };
            items.Add(button);
            return button;
        }
    }

    public class RibbonItemData
    {
        public string Name { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// Only the name is kept here: the text, assembly name and class name are ignored, while
        /// Revit's PushButtonData stores all four.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
        }
    }

    public class RibbonItem
    {
        public string Name { get; internal set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds()
        {
            return ids;
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            ids = elementIds;
        }
    }
}
