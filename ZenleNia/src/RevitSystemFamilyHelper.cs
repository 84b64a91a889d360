/*
 * Builds display strings for Revit elements from their category, class and type. CreateTagString
 * produces a "Category : Type : Name" tag and replaces the type part for a few system families
 * through a lookup table, and for walls through the wall kind. CreateFunctionTagString labels
 * walls and floors by the Function parameter of their type. Both methods dereference
 * elem.Category, so it must not be null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
namespace ZenleNia
{
    class RevitSystemFamilyHelper
    {
        /// <summary>
        /// Keys combine the category name with the element's runtime class name; each value is a
        /// prefix the element name is appended to. Example: a Roofs element of class ExtrusionRoof
        /// named R1 gives "Roofs : Basic Roof : R1".
        /// </summary>
        private static Dictionary<string, string> _sysFamDic = new Dictionary<string, string>
        {
            {"Pads : CeilingAndFloor", "Site : Pad : "},
            {"Ramps : Element", "Ramps : Ramp : "},
            {"Roofs : FootPrintRoof", "Roofs : Basic Roof : "},
            {"Roofs : ExtrusionRoof", "Roofs : Basic Roof : "},
            {"Stairs : Element", "Stairs : Stair : "},
            {"Structural Foundations : ContFooting", "Structural Foundations : Wall Foundation : "},
            {"Structural Foundations : Floor", "Structural Foundations : Foundation Slab : "},
        };
        /// <summary>
        /// Maps the integer Function parameter value to its label. A value outside 0 to 5 yields no
        /// function tag.
        /// </summary>
        private static Dictionary<int, string> _wallFloorFunctionDic = new Dictionary<int, string>
        {
            {0, "Interior"},
            {1, "Exterior"},
            {2, "Foundation"},
            {3, "Retaining"},
            {4, "Soffit"},
            {5, "Core-shaft"}
        };
        /// <summary>
        /// Falls back to category, class name and element name. Example: a wall whose type Kind is
        /// Curtain and whose name is W1 gives "Walls : Curtain Wall : W1".
        /// </summary>
        public static string CreateTagString(Element elem)
        {
            string category = elem.Category.Name;
            string type = elem.GetType().Name;
            string tag;
            if (_sysFamDic.TryGetValue(category + " : " + type, out tag))
                return tag + elem.Name;
            else
            {
                if (category == "Walls")
                {
                    Element typeElem = elem.Document.GetElement(elem.GetTypeId());
                    if (typeElem is WallType)
                        type = (typeElem as WallType).Kind.ToString() + " Wall";
                }
                return category + " : " + type + " : " + elem.Name;
            }
        }

        /// <summary>
        /// Returns null for categories other than walls and floors, when the type has no Function
        /// parameter, and for unmapped values. Example: a floor whose type Function is 1 gives
        /// "Floors - Exterior".
        /// </summary>
        public static string CreateFunctionTagString(Element elem)
        {
            string category = elem.Category.Name;
            string functionTag = null;

            if (category == "Walls" || category == "Floors")
            {
                Element typeElem = elem.Document.GetElement(elem.GetTypeId());

                // Get "Function" parameter for wall or floor types
                // The function is read from the element's type, not from the instance.
                Parameter fnParam = typeElem.get_Parameter(BuiltInParameter.FUNCTION_PARAM);

                if (fnParam != null && _wallFloorFunctionDic.TryGetValue(fnParam.AsInteger(), out functionTag))
                    return category + " - " + functionTag;
            }

            return null;
        }
    }
}
