/*
 * Declares a floor extraction entry point that takes a floor and a node identifier.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ZenleNia
{
  class DataExtractor_Floor
  {
    public static void Extract(Floor floor, Guid nodeId)
    {

    }
  }
}
