using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZenleNia
{
  /// <summary>
  /// This class helps us map between curtain wall panels and their walls.
  /// </summary>
  class CurtainWallHelper
  {

    /// <summary>
    /// Dictionary that maps from each curtain wall panel (the integer key) to its
    /// curtain wall (the Guid value)
    /// </summary>
    private static Dictionary<int, Guid> hostMap;

    /// <summary>
    /// The map is shared by the whole process until Reset is called.
    /// </summary>
    static CurtainWallHelper()
    {
      hostMap = new Dictionary<int, Guid>();
    }

    /// <summary>
    /// Registering the same panel id again replaces its wall group.
    /// </summary>
    internal static void RegisterHostWallGroup(int elemId, Guid wallGroup)
    {
      hostMap[elemId] = wallGroup;
    }

    /// <summary>
    /// Guid.Empty means the panel has no registered wall.
    /// </summary>
    internal static Guid LookupHostWallGroup(int id)
    {
      if (hostMap.ContainsKey(id))
        return hostMap[id]; else return Guid.Empty;
    }
    /// <summary>
    /// Returns the live map and not a copy, so callers' changes affect later lookups.
    /// </summary>
    public static Dictionary<int, Guid> GetHostMap()
    {
      return hostMap;
    }
    internal static void Reset()
    {
      hostMap.Clear();
    }
  }
}
