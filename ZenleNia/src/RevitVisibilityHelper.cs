/*
 * Runs a CustomExporter over the active view with a RevitVisibilityContext to collect visible
 * elements per document and level. It also defines LevelInfo, the per-level data kept alongside
 * those lists.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZenleNia
{
    class RevitVisibilityHelper
    {
        /// <summary>
        /// Returns element lists keyed by document file name and then by level name, and fills
        /// levelInfoMapMap with the matching level info. If the active view is not a 3D view, no
        /// walk runs and both maps come back empty.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, List<Element>>> GetLevelKeeperMap(Document doc, ref Dictionary<string, Dictionary<string, LevelInfo>> levelInfoMapMap)
        {
            RevitVisibilityContext context = new RevitVisibilityContext(doc);
            CustomExporter exporter = new CustomExporter(doc, context);
            // Only element and link callbacks are used, so geometric objects are left out of the
            // walk and errors do not stop it.
            exporter.IncludeGeometricObjects = false;
            exporter.ShouldStopOnError = false;

            View3D view = doc.ActiveView as View3D;
            if(view != null)
                exporter.Export(view);

            levelInfoMapMap = context.LevelInfoMapMap;

            return context.LevelKeeperMap;
        }
    }

    public class LevelInfo
    {
        public LevelInfo()
        {
            Name = "Other";
            Elevation = 99999.9;
            RevitUniqueId = null;
            RaldevanNodeId = Guid.Empty;
        }
        public string Name { get; set; }
        public double Elevation { get; set; }
        public string RevitUniqueId { get; set; }
        public Guid RaldevanNodeId { get; set; }
    }
}
