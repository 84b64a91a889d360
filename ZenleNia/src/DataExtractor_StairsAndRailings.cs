using System;
using Autodesk.Revit.DB;

namespace ZenleNia
{
  /// <summary>
  /// Processes Revit Data specific to Stairs and Railings
  /// </summary>
  class DataExtractor_StairsAndRailings
  {
    /// <summary>
    /// Processes both Stairs and Railings
    /// </summary>
    /// <param name="elem"></param>
    /// <param name="nodeId"></param>
    /// <param name="physicalType"></param>
    public static void Extract(Element elem, Guid nodeId, out PhysicalType physicalType)
    {
      if (CategoryHelper.IsStairs(elem.Category))
        processStairs(elem, nodeId, out physicalType);
      else if (CategoryHelper.IsRailings(elem.Category))
        processRailings(elem, nodeId, out physicalType);
      else
        throw new NotImplementedException();
    }

    private static void processStairs(Element elem, Guid nodeId, out PhysicalType physicalType)
    {
      physicalType = PhysicalType.Stairs;
    }

    private static void processRailings(Element elem, Guid nodeId, out PhysicalType physicalType)
    {
      physicalType = PhysicalType.Railings;
    }
  }
}
