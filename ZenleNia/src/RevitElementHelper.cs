using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace ZenleNia
{
  class RevitElementHelper
  {
    /// <summary>
    /// Tries the element's own LevelId first, then category-specific level parameters. If none
    /// apply it returns an empty LevelInfo.
    /// </summary>
    public static LevelInfo GetLevelInfo(Element elem)
    {
      // If the element has a level id, use that level's info
      if (ElementId.InvalidElementId != elem.LevelId)
      {
        return getLevelInfoFromLevelId(elem, elem.LevelId);
      }

      // If we're still here, then the element has no level id.
      // We thus need other mechanisms to determine its level

      // Stairs: Use the BASE LEVEL revit paramater to determine its level
      if (CategoryHelper.IsStairs(elem.Category))
      {
        var param = elem.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM);
        if (null != param)
        {
          return getLevelInfoFromLevelId(elem, param.AsElementId());
        }
      }

      // Railings: Use the host level revit paramater to determine its level
      if (CategoryHelper.IsRailings(elem.Category))
      {
        var param = elem.get_Parameter(BuiltInParameter.STAIRS_RAILING_HOST_LEVEL);
        if (null != param)
        {
          return getLevelInfoFromLevelId(elem, param.AsElementId());
        }
      }

      // Structural Framing: Use the Reference Level revit paramater to
      // determine its level
      if (CategoryHelper.IsStructuralFraming(elem.Category))
      {
        var param = elem.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
        if (null != param)
        {
          return getLevelInfoFromLevelId(elem, param.AsElementId());
        }
      }

      return new LevelInfo();
    }

    /// <summary>
    /// If the id does not resolve to a Level, for example an invalid id, the result is an empty
    /// LevelInfo.
    /// </summary>
    private static LevelInfo getLevelInfoFromLevelId(Element elem, ElementId levelId)
    {
      var levelInfo = new LevelInfo();
      var level = elem.Document.GetElement(levelId);

      if (level is Level)
      {
        levelInfo.Name = level.Name;
        levelInfo.Elevation = (level as Level).Elevation;
        // The export id comes from the level resolved, whether through elem.LevelId or through
        // a level parameter.
        if (levelId != ElementId.InvalidElementId)
        {
          Guid id = ExportUtils.GetExportId(elem.Document, levelId);
          levelInfo.RevitUniqueId = id.ToString();
        }
        return levelInfo;
      }

      // Return empty level info if we couldn't find the level information
      // for the provided element
      return levelInfo;
    }

    /// <summary>
    /// Returns false when there is nothing to export, and then geomObjects stays null. Detail
    /// curves are always rejected.
    /// </summary>
    public static bool GetElemGeometryObjects(
      Element elem,
      Options opt,
      out IEnumerable<GeometryObject> geomObjects)
    {
      geomObjects = null;

      if (elem is DetailCurve)
      {
        return false;
      }

      if (elem is Autodesk.Revit.DB.Grid)
      {
        getGridGeometry(elem, opt, ref geomObjects);
        return true;
      }
      else
      {
        GeometryElement geomElem = elem.get_Geometry(opt);

        var hasAny = false;
        if (null != geomElem)
        {
          // A non-null GeometryElement can still be empty. Probing one item tells empty apart from
          // usable.
          hasAny = geomElem.GetEnumerator().MoveNext();
        }

        // Most Revit elements contain geometry information
        if (hasAny)
        {
          geomObjects = geomElem;
          return true;
        }

        // 
        // Unable to get geometry: Special cases for other Revit elements
        // 

        // Rebars, which don't have geometry information
        if (elem is Rebar)
        {
          var r = elem as Rebar;
          // Fine detail asks for the multiplanar centerlines, the other flags are turned on, and
          // index 0 selects the first bar position.
          if (opt.DetailLevel == ViewDetailLevel.Fine)
            geomObjects = r.GetCenterlineCurves(true, false, false,
              MultiplanarOption.IncludeAllMultiplanarCurves, 0);
          else
            geomObjects = r.GetCenterlineCurves(false, false, false,
              MultiplanarOption.IncludeOnlyPlanarCurves, 0);
        }
        else if (elem is RebarInSystem)
        {
          var r = elem as RebarInSystem;
          geomObjects = r.GetCenterlineCurves(opt.DetailLevel == ViewDetailLevel.Fine, false, false);
        }

        // Worst case: element has no geometry
        if (null == geomObjects || (!geomObjects.GetEnumerator().MoveNext()))
          return false;

        return true;
      }
    }

    /// <summary>
    /// Grids are exported as their single curve, not as their view geometry.
    /// </summary>
    private static void getGridGeometry(
      Element elem,
      Options opt,
      ref IEnumerable<GeometryObject> geomObjects)
    {
      Grid grid = (elem as Grid);
      Curve theCurve = grid.Curve;
      var gObjs = new List<GeometryObject>();
      gObjs.Add(theCurve);
      geomObjects = gObjs;
    }

    /// <summary>
    /// Only area and path reinforcement return anything. Ids that don't resolve to RebarInSystem
    /// are skipped, and any other element gives an empty list.
    /// </summary>
    internal static List<Element> GetRebars(Element elem)
    {
      List<Element> rebars = new List<Element>();

      IList<ElementId> revitRebarIds = null;
      if (elem is AreaReinforcement)
        revitRebarIds = (elem as AreaReinforcement).GetRebarInSystemIds();
      else if (elem is PathReinforcement)
        revitRebarIds = (elem as PathReinforcement).GetRebarInSystemIds();

      // Look through each RebarInSystem instance and add it to the list
      if (null != revitRebarIds)
      {
        foreach (var id in revitRebarIds)
        {
          var rebar = elem.Document.GetElement(id) as RebarInSystem;
          if (null != rebar)
            rebars.Add(rebar);
        }
      }
      return rebars;
    }
  }
}
