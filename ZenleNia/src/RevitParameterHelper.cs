/*
 * Turns Revit parameter values into display strings and reports the storage type that matches each
 * string form. Workset parameters are stored as integers but are resolved to workset names through
 * a static cache filled from a FilteredWorksetCollector, so GetParameterStorageType reports them
 * as String.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace ZenleNia
{
  class RevitParameterHelper
  {
    /// <summary>
    /// The cache is static and keyed by workset id; it holds the worksets of one document and is
    /// emptied when a parameter of another document is read.
    /// </summary>
    private static Dictionary<int, string> worksetInfo = new Dictionary<int, string>();
    private static Document worksetDocument;

    public static string GetParameterValueString(Parameter para, Element elem)
    {
      switch (para.StorageType)
      {
        case StorageType.String:
          return para.AsString();
        case StorageType.Integer:
          if (para.Definition.Name == "Workset")
          {
            int workset = para.AsInteger();
            if (!elem.Document.Equals(worksetDocument))
            {
              worksetInfo.Clear();
              worksetDocument = elem.Document;
            }
            if (!worksetInfo.ContainsKey(workset))
            {
              // A miss refills the cache with every workset of the document, so later lookups
              // there hit; an id still absent after the refill is not cached and triggers another
              // collector pass on its next call.
              Autodesk.Revit.DB.FilteredWorksetCollector fwc = new Autodesk.Revit.DB.FilteredWorksetCollector(elem.Document);
              foreach (Workset ws in fwc)
              {
                int id = ws.Id.IntegerValue;
                if (!worksetInfo.ContainsKey(id))
                  worksetInfo.Add(id, ws.Name);
              }
              if (!worksetInfo.ContainsKey(workset))
                return "UNKNOWN Workset";
            }
            return worksetInfo[workset];
          }
          else
            return para.AsValueString();
        case StorageType.Double:
          return para.AsValueString();
        case StorageType.ElementId:
          ElementId valueId = para.AsElementId();
          // Ids of zero or below produce the NotApplicable text instead of an element lookup.
          if (!(valueId.IntegerValue > 0)) return "NotApplicable";
          return elem.Document.GetElement(valueId).Name;
        case StorageType.None:
          return "Unknown Parameter StorageType";
        default:
          return "Unknown Parameter StorageType";
      }
    }

    public static StorageType GetParameterStorageType(Parameter para)
    {
      switch (para.StorageType)
      {
        case StorageType.String:
          return StorageType.String;
        case StorageType.Integer:
          // Matches the Workset branch of GetParameterValueString, which returns a name rather
          // than a number.
          if (para.Definition.Name == "Workset")
            return StorageType.String;
          else
            return StorageType.Integer;
        case StorageType.Double:
          return StorageType.Double;
        case StorageType.ElementId:
          return StorageType.ElementId;
        case StorageType.None:
          return StorageType.None;
        default:
          return StorageType.None;
      }
    }
  }
}
