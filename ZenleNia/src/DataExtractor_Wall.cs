/*
 * Classifies a wall for export: Extract ignores the wall and node id and always reports
 * PhysicalType.Wall.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Analysis;

namespace ZenleNia
{
    class DataExtractor_Wall
    {
        public static void Extract(Wall wall, Guid nodeId, out PhysicalType physicalType) {
			physicalType = PhysicalType.Wall;
		}
	}
}
