/*
 * Classifies Revit elements and categories in two ways. GetPhysicalType maps a category's display
 * name to a PhysicalType through a fixed dictionary and needs no setup. The Is* predicates instead
 * compare a category's id with built-in categories fetched from the current document. Those
 * built-in Category objects are cached in static fields that start null and are fetched on first
 * use, so Init must run for a document before any predicate, and again when the document changes.
 * Several predicates call others, each of which fills its own cache field. All state is static, so
 * the class serves one document at a time.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ZenleNia
{
  // Holds Category information readable with the Revit API.
  // 
  // Use this class to determine the type of a category, and use a dictionary
  // to look up the physical type for Element.Category.Name
  //
  class CategoryHelper
  { 
    /// <summary>
    /// Looks up Element.Category.Name with the dictionary's default ordinal, case-sensitive
    /// comparison, so any name absent from the map, or differing only in case or spacing, gives
    /// UNKNOWN. Category is dereferenced without a null check, so the element must have a category.
    /// Example: an element in "Ramps" returns Stairs, while one in "Walls" returns UNKNOWN because
    /// only "Analytical Walls" and "Wall Sweeps" are listed.
    /// </summary>
    public static PhysicalType GetPhysicalType(Element element)
    {
      PhysicalType p = PhysicalType.UNKNOWN;
      // TryGetValue writes default(PhysicalType) on a miss, which is no member, so UNKNOWN is set
      // again then.
      if (!_catTypeMap.TryGetValue(element.Category.Name, out p))
        p = PhysicalType.UNKNOWN;
      return p;
    }

    /// <summary>
    /// Keys are category display names, so this map matches by text rather than by built-in
    /// category id, and several names share one PhysicalType, such as the four mapped to Ducting.
    /// The collection initializer calls Add, so a repeated key throws while the static fields are
    /// initialized, and every later use of the class then fails; check that a name is not already
    /// present before adding it.
    /// </summary>
    private static Dictionary<string, PhysicalType> _catTypeMap = new Dictionary<string, PhysicalType>
    {
      { "Analytical Floors", PhysicalType.Floor_Structural},
      { "Analytical Foundation Slabs", PhysicalType.Foundation},
      { "Analytical Walls", PhysicalType.Wall},
      { "Casework", PhysicalType.Furniture},
      { "Curtain Panels", PhysicalType.CurtainWall_Panel},
      { "Curtain Wall Mullions", PhysicalType.CurtainWall_Mullion},
      { "Detail Items", PhysicalType.NotApplicable},
      { "Entourage", PhysicalType.Topography},
      { "Furniture Systems", PhysicalType.Furniture},
      { "Generic Models", PhysicalType.NotApplicable},
      { "Landings", PhysicalType.Stairs},
      { "Mass", PhysicalType.Mass},
      { "Mass Floor", PhysicalType.Mass},
      { "Pads", PhysicalType.Topography},
      { "Parking", PhysicalType.Topography},
      { "Ramps", PhysicalType.Stairs},
      { "Rooms", PhysicalType.RoomVolume},
      { "Runs", PhysicalType.Stairs},
      { "Site", PhysicalType.Topography},
      { "Slab Edges", PhysicalType.Floor_Structural},
      { "Spaces", PhysicalType.RoomVolume},
      { "Structural Foundations", PhysicalType.Foundation},
      { "Structural Stiffeners", PhysicalType.StructuralFraming},
      { "Top Rails", PhysicalType.Railings},
      { "Wall Sweeps", PhysicalType.Wall},

      { "Cable Trays", PhysicalType.Electrical},
      { "Cable Tray Fittings", PhysicalType.Electrical},
      { "Conduits", PhysicalType.Electrical},
      { "Conduit Fittings", PhysicalType.Electrical},
      { "Electrical Fixtures", PhysicalType.Electrical},
      { "Lighting Devices", PhysicalType.LightingFixture},

      // OmniClass 22 categories https://bimobject.com/en-uk/revit-category
      { "Ceilings", PhysicalType.Ceiling},
      { "Columns", PhysicalType.Column_NonStructural},
      { "Doors", PhysicalType.Door},
      { "Electrical Equipment", PhysicalType.Electrical},
      { "Floors", PhysicalType.Floor_Structural},
      { "Furniture", PhysicalType.Furniture},
      { "Lighting Fixtures", PhysicalType.LightingFixture},
      { "Plumbing Fixtures", PhysicalType.PlumbingFixture},
      { "Railings", PhysicalType.Railings},
      { "Roofs", PhysicalType.Roof},
      { "Specialty Equipment", PhysicalType.Specialty_Equipment},
      { "Structural Columns", PhysicalType.Column_Structural},
      { "Structural Framing", PhysicalType.StructuralFraming},
      { "Topography", PhysicalType.Topography},
      { "Windows", PhysicalType.Window},
      { "Air Terminals", PhysicalType.Ducting},
      { "Ducts", PhysicalType.Ducting},
      { "Duct Fittings", PhysicalType.Ducting},
      { "Flex Ducts", PhysicalType.Ducting},
      { "Mechanical Equipment", PhysicalType.Mechanical},
      { "Pipes", PhysicalType.Piping},
      { "Pipe Fittings", PhysicalType.Piping},
      { "Sprinklers", PhysicalType.Sprinkler},
    };

    /// <summary>
    /// Wrapped in a ReadOnlyCollection so callers can test names against it but cannot add or
    /// remove entries; membership is by exact string.
    /// </summary>
    public static readonly ReadOnlyCollection<string> IgnoredCategories = new ReadOnlyCollection<string>(new List<string>
    {
      "Boundary Conditions"
    });

    /// <summary>
    /// Category table of the document last passed to Init; every lazy fetch below reads from it, so
    /// it is null until Init runs.
    /// </summary>
    static Categories categories;
    /// <summary>
    /// Null means not yet fetched for the current document; the predicate that uses a field fills
    /// it on its first call and reuses it afterwards.
    /// </summary>
    static Category Doors = null;
    static Category Windows = null;
    static Category Stairs = null;
    static Category Railings = null;
    static Category Balusters = null;
    static Category CurtainWallPanels = null;
    static Category CurtainWallMullions = null;
    static Category Lines = null;
    static Category Planting = null;
    static Category Columns = null;
    static Category StructuralColumns = null;
    static Category StructuralFraming = null;
    static Category PlumbingFixtures = null;
    static Category LightingFixtures = null;
    static Category SpecialityEquipment = null;
    static Category MechanicalEquipment = null;
    static Category ElectricalEquipment = null;
    static Category Furniture = null;
    static Category LegendComponents = null;
    /// <summary>
    /// Set once the legend component lookup has produced null, so IsLegendComponent stops repeating
    /// the lookup and matches by name instead.
    /// </summary>
    static bool legendComponentsUndefined = false;
    static Category Ceilings = null;
    static Category Roofs = null;
    static Category AirTerminals = null;
    static Category DuctFittings = null;
    static Category Ducts = null;
    static Category FlexDucts = null;
    static Category Pipes = null;
    static Category PipeFittings = null;
    static Category PipeAccessories = null;
    static Category Sprinklers = null;
    static Category Rebar = null;
    static Category DetailComponents = null;
    static Category Rooms = null;
    static Category Zones = null;
    static Category Grids = null;

    /// <summary>
    /// Clears the cached Category fields so each one is fetched again, from the new document's
    /// categories, on its predicate's next call.
    /// </summary>
    internal static void Init(Document doc)
    {
      categories = doc.Settings.Categories;
      Doors = null;
      Windows = null;
      Stairs = null;
      Railings = null;
      Balusters = null;
      CurtainWallPanels = null;
      CurtainWallMullions = null;
      Lines = null;
      Planting = null;
      Columns = null;
      StructuralColumns = null;
      StructuralFraming = null;
      PlumbingFixtures = null;
      LightingFixtures = null;
      SpecialityEquipment = null;
      MechanicalEquipment = null;
      ElectricalEquipment = null;
      Furniture = null;
      LegendComponents = null;
      Ceilings = null;
      Roofs = null;
      AirTerminals = null;
      DuctFittings = null;
      Ducts = null;
      FlexDucts = null;
      Pipes = null;
      PipeFittings = null;
      PipeAccessories = null;
      Sprinklers = null;
      Rebar = null;
      DetailComponents = null;
      Rooms = null;
      Zones = null;
      Grids = null;
    }
    #region Utility functions

    internal static bool IsGrid(Category cat)
    {
      // Fetched on the first call after Init; later calls reuse the cached Category.
      if (Grids == null)
      {
        Grids = categories.get_Item(BuiltInCategory.OST_Grids);
      }

      // Ids are compared by integer value, so any Category instance for the same category matches,
      // whichever object it is.
      var cat_id = cat.Id.IntegerValue;
      return (cat_id == Grids.Id.IntegerValue);
    }

    internal static bool IsRoomOrZone(Category cat)
    {
      // Rooms serves as the marker for both fields: Zones is only fetched alongside it, so a null
      // Rooms is enough to refresh both.
      if (Rooms == null)
      {
        Rooms = categories.get_Item(BuiltInCategory.OST_Rooms);
        Zones = categories.get_Item(BuiltInCategory.OST_HVAC_Zones);
      }

      var cat_id = cat.Id.IntegerValue;
      return (cat_id == Rooms.Id.IntegerValue || cat_id == Zones.Id.IntegerValue);
    }

    internal static bool IsDucting(Category cat)
    {
      // Ducts guards the fetch of all three duct categories; duct fittings go through
      // IsDuctFitting, which keeps its own cache field.
      if (Ducts == null)
      {
        Ducts = categories.get_Item(BuiltInCategory.OST_DuctCurves);
        FlexDucts = categories.get_Item(BuiltInCategory.OST_FlexDuctCurves);
        AirTerminals = categories.get_Item(BuiltInCategory.OST_DuctTerminal);
      }

      var cat_id = cat.Id.IntegerValue;
      // The fitting check comes last, so its lookup runs only when none of the three direct ids
      // match.
      return
        Ducts.Id.IntegerValue == cat_id ||
        FlexDucts.Id.IntegerValue == cat_id ||
        AirTerminals.Id.IntegerValue == cat_id ||
        IsDuctFitting(cat);
    }

    internal static bool IsDuctFitting(Category cat)
    {
      if (DuctFittings == null) DuctFittings = categories.get_Item(BuiltInCategory.OST_DuctFitting);
      return (DuctFittings.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsPiping(Category cat)
    {
      // Pipes guards both fetches here; pipe fittings go through IsPipeFitting and its own cache
      // field, which is consulted only after both direct ids fail to match.
      if (Pipes == null)
      {
        Pipes = categories.get_Item(BuiltInCategory.OST_PipeCurves);
        PipeAccessories = categories.get_Item(BuiltInCategory.OST_PipeAccessory);
      }

      var cat_id = cat.Id.IntegerValue;
      return
        Pipes.Id.IntegerValue == cat_id ||
        PipeAccessories.Id.IntegerValue == cat_id ||
        IsPipeFitting(cat);
    }

    internal static bool IsPipeFitting(Category cat)
    {
      if (PipeFittings == null) PipeFittings = categories.get_Item(BuiltInCategory.OST_PipeFitting);
      return (PipeFittings.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsSprinkler(Category cat)
    {
      if (Sprinklers == null) Sprinklers = categories.get_Item(BuiltInCategory.OST_Sprinklers);
      return (Sprinklers.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsRebar(Category cat)
    {
      if (Rebar == null) Rebar = categories.get_Item(BuiltInCategory.OST_Rebar);
      return (Rebar.Id.IntegerValue == cat.Id.IntegerValue);
    }


    internal static bool IsElectricalEquipment(Category cat)
    {
      if (ElectricalEquipment == null) ElectricalEquipment = categories.get_Item(BuiltInCategory.OST_ElectricalEquipment);
      return (ElectricalEquipment.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsDoor(Category cat)
    {
      if (Doors == null) Doors = categories.get_Item(BuiltInCategory.OST_Doors);
      return (Doors.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsWindow(Category cat)
    {
      if (Windows == null) Windows = categories.get_Item(BuiltInCategory.OST_Windows);
      return (Windows.Id.IntegerValue == cat.Id.IntegerValue);
    }

    /// <summary>
    /// True for mullions or panels; the panel test, with its own cache, runs only when the mullion
    /// id differs.
    /// </summary>
    internal static bool IsCurtainWallComponent(Category cat)
    {
      if (CurtainWallMullions == null)
        CurtainWallMullions = categories.get_Item(BuiltInCategory.OST_CurtainWallMullions);
      return (CurtainWallMullions.Id.IntegerValue == cat.Id.IntegerValue) || IsCurtainWallPanel(cat);
    }

    internal static bool IsCurtainWallPanel(Category cat)
    {
      if (CurtainWallPanels == null)
        CurtainWallPanels = categories.get_Item(BuiltInCategory.OST_CurtainWallPanels);
      return (CurtainWallPanels.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsPlanting(Category cat)
    {
      if (Planting == null) Planting = categories.get_Item(BuiltInCategory.OST_Planting);
      return (Planting.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsBaluster(Category cat)
    {
      if (Balusters == null) Balusters = categories.get_Item(BuiltInCategory.OST_StairsRailingBaluster);
      return (Balusters.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsStairs(Category cat)
    {
      if (Stairs == null) Stairs = categories.get_Item(BuiltInCategory.OST_Stairs);
      return (Stairs.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsRailings(Category cat)
    {
      if (Railings == null) Railings = categories.get_Item(BuiltInCategory.OST_StairsRailing);
      return (Railings.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsPlumbingFixture(Category cat)
    {
      if (PlumbingFixtures == null) PlumbingFixtures = categories.get_Item(BuiltInCategory.OST_PlumbingFixtures);
      return (PlumbingFixtures.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsLightingFixture(Category cat)
    {
      if (LightingFixtures == null) LightingFixtures = categories.get_Item(BuiltInCategory.OST_LightingFixtures);
      return (LightingFixtures.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsStructuralColumn(Category cat)
    {
      if (StructuralColumns == null) StructuralColumns = categories.get_Item(BuiltInCategory.OST_StructuralColumns);
      return (StructuralColumns.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsStructuralFraming(Category cat)
    {
      if (StructuralFraming == null) StructuralFraming = categories.get_Item(BuiltInCategory.OST_StructuralFraming);
      return (StructuralFraming.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsColumn(Category cat)
    {
      if (Columns == null) Columns = categories.get_Item(BuiltInCategory.OST_Columns);
      return (Columns.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsMechanicalEquipment(Category cat)
    {
      if (MechanicalEquipment == null) MechanicalEquipment = categories.get_Item(BuiltInCategory.OST_MechanicalEquipment);
      return (MechanicalEquipment.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsSpecialityEquipment(Category cat)
    {
      if (SpecialityEquipment == null) SpecialityEquipment = categories.get_Item(BuiltInCategory.OST_SpecialityEquipment);
      return (SpecialityEquipment.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsCeiling(Category cat)
    {
      if (Ceilings == null) Ceilings = categories.get_Item(BuiltInCategory.OST_Ceilings);
      return (Ceilings.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsRoof(Category cat)
    {
      if (Roofs == null) Roofs = categories.get_Item(BuiltInCategory.OST_Roofs);
      return (Roofs.Id.IntegerValue == cat.Id.IntegerValue);
    }

    internal static bool IsFurniture(Category cat)
    {
      if (Furniture == null) Furniture = categories.get_Item(BuiltInCategory.OST_Furniture);
      return (Furniture.Id.IntegerValue == cat.Id.IntegerValue);
    }

    /// <summary>
    /// This predicate handles the legend component lookup yielding null: the first call records
    /// that in the flag, and from then on categories are matched by name instead of by id.
    /// </summary>
    internal static bool IsLegendComponent(Category cat)
    {
      if (LegendComponents == null && !legendComponentsUndefined)
      {
        LegendComponents = categories.get_Item(BuiltInCategory.OST_LegendComponents);
        legendComponentsUndefined = (LegendComponents == null);
      }
      // The fallback is an ordinal, case-sensitive substring test, so a category named "Legend
      // Components" matches because it contains "Legend Component".
      if (legendComponentsUndefined) return (cat.Name.Contains("Legend Component"));
      return (LegendComponents.Id.IntegerValue == cat.Id.IntegerValue);
    }

    /// <summary>
    /// Accepts three cases in order: the cached built-in detail component category by Equals, a
    /// category named exactly "Detail Items", or a subcategory whose parent has that name. Example:
    /// a subcategory whose Parent.Name is "Detail Items" returns true at the parent test, while a
    /// top-level category with another name reaches the null parent check and returns false.
    /// </summary>
    internal static bool IsDetailComponent(Category cat)
    {
      if (DetailComponents == null) DetailComponents = categories.get_Item(BuiltInCategory.OST_DetailComponents);
      if (DetailComponents.Equals(cat)) return true;
      if (cat.Name.Equals("Detail Items")) return true;
      Category parCat = cat.Parent;
      if (parCat == null) return false;
      if (parCat.Name.Equals("Detail Items")) return true;
      return false;
    }

    /// <summary>
    /// Compares the Category objects with Equals instead of comparing integer ids as most
    /// predicates here do.
    /// </summary>
    internal static bool IsLine(Category cat)
    {
      if (Lines == null) Lines = categories.get_Item(BuiltInCategory.OST_Lines);
      return (Lines.Equals(cat));
    }

    /// <summary>
    /// Each operand may trigger its own lazy fetch, and || stops at the first match, so the order
    /// of the operands only affects how many predicates run.
    /// </summary>
    internal static bool IsSupportedCategoryForLines(Category cat)
    {
      return IsLine(cat) || IsPlanting(cat) || IsPipeFitting(cat) || IsDuctFitting(cat) || IsRebar(cat);
    }

    /// <summary>
    /// Returns true when the element's category is one whose elements may carry a solid with no
    /// faces. The checks run in pairs, stop at the first match and fetch each category on demand.
    /// Any category outside these eleven returns false.
    /// </summary>
    internal static bool IsOkToHaveSolidWithZeroFaces(Element elem, Solid solid)
    {
      var cat = elem.Category;
      // some elements have solids with no faces and no edges, but no other geometry objects
      if (IsDoor(cat) || IsWindow(cat)) return true;
      if (IsStairs(cat) || IsRailings(cat)) return true;
      if (IsColumn(cat) || IsBaluster(cat)) return true;
      if (IsFurniture(cat) || IsLightingFixture(cat)) return true;
      if (IsSpecialityEquipment(cat) || IsMechanicalEquipment(cat)) return true;
      if (IsCurtainWallPanel(cat)) return true;

      return false;
    }


    /// <summary>
    /// For help debugging, this method lets us print to the screen a large
    /// list of the names of the parameters of a given Revit element
    /// </summary>
    /// <param name="elem"></param>
    /// <returns></returns>
    public static string DumpParameterDefinitionNames(Element elem)
    {
      // Builds a header line with the element name, then every parameter name followed by ", " on
      // a single line, ended by one line break. Example: an element named W with parameters A and
      // B gives the header line, then "A, B, " and a newline.
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.AppendLine("Parameter definition names for element " + elem.Name);

      ParameterSetIterator iter = elem.Parameters.ForwardIterator();
      while (iter.MoveNext())
      {
        Parameter p = iter.Current as Parameter;
        sb.Append(p.Definition.Name);
        sb.Append(", ");
        switch (p.StorageType)
        {
          case StorageType.Integer:
            int i = p.AsInteger();
            break;
          case StorageType.Double:
            double d = p.AsDouble();
            break;
          case StorageType.ElementId:
            ElementId eid = p.AsElementId();
            int eidInt = eid.IntegerValue;
            break;
          case StorageType.String:
            string s = p.AsString();
            break;
        }
      }
      sb.AppendLine("");
      return sb.ToString();
    }

    #endregion
  }
}
