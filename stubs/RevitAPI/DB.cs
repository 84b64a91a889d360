// Stand-in for Revit's API (RevitAPI.dll). Revit, the CAD host program, can't be had here: this
// holds only the types and members that the ZenleNia add-in uses, as plain data that a small model
// is built from, with behaviour only where the add-in relies on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public override bool Equals(object obj)
        {
            return obj is ElementId other && other.IntegerValue == IntegerValue;
        }

        public override int GetHashCode()
        {
            return IntegerValue;
        }

        public static bool operator ==(ElementId a, ElementId b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(ElementId a, ElementId b)
        {
            return !Equals(a, b);
        }

        public override string ToString()
        {
            return IntegerValue.ToString();
        }
    }

    public class Element
    {
        internal readonly List<GeometryObject> Geometry = new List<GeometryObject>();

        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public Document Document { get; internal set; }
        public string Name { get; set; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public List<ElementId> MaterialIds { get; set; } = new List<ElementId>();
        public ParameterSet Parameters { get; } = new ParameterSet();

        public ElementId GetTypeId()
        {
            return TypeId;
        }

        /// <summary>
        /// The argument is ignored here and every call gives the same list, unlike Revit, where
        /// true gives only the paint materials and false only the materials that are not paint.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            return MaterialIds;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return Parameters.Items.FirstOrDefault(p => p.BuiltInParameter == parameterId);
        }

        public Parameter LookupParameter(string name)
        {
            return Parameters.Items.FirstOrDefault(p => p.Definition.Name == name);
        }

        /// <summary>
        /// The options are ignored in this stub, so detail level and view make no difference,
        /// unlike Revit, where they change the geometry returned.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options)
        {
            return Geometry.Count == 0 ? null : new GeometryElement(Geometry);
        }
    }

    public class ElementType : Element
    {
    }

    public class FamilySymbol : ElementType
    {
    }

    public enum WallKind
    {
        Basic,
        Curtain
    }

    public class WallType : ElementType
    {
        public WallKind Kind { get; set; }
    }

    public class Wall : Element
    {
        public XYZ Orientation { get; set; } = XYZ.BasisY;

        public WallType WallType
        {
            get { return Document.GetElement(TypeId) as WallType; }
        }

        /// <summary>
        /// A curtain wall's own geometry is a solid with no faces; its panels are elements of
        /// their own.
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            if (WallType != null && WallType.Kind == WallKind.Curtain)
                return new GeometryElement(new GeometryObject[] { new Solid(new Face[0]) });
            return base.get_Geometry(options);
        }
    }

    public class Floor : Element
    {
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(128, 128, 128);
        /// <summary>0 (opaque) to 100 (fully transparent).</summary>
        public int Transparency { get; set; }
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Element Host { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        /// <summary>Rotation about Z in degrees.</summary>
        public double Rotation { get; set; }
        public bool Mirrored { get; set; }

        public Transform GetTransform()
        {
            return Transform.CreatePlacement(Origin, Rotation, Mirrored);
        }

        public override GeometryElement get_Geometry(Options options)
        {
            if (Symbol == null)
                return base.get_Geometry(options);
            return new GeometryElement(new GeometryObject[]
            {
                new GeometryInstance(Symbol, Symbol.get_Geometry(options), GetTransform())
            });
        }
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }

        public override GeometryElement get_Geometry(Options options)
        {
            return GeometryCurve == null ? null : new GeometryElement(new GeometryObject[] { GeometryCurve });
        }
    }

    public class ModelCurve : CurveElement
    {
    }

    public class DetailCurve : CurveElement
    {
    }

    public class Grid : Element
    {
        public Curve Curve { get; set; }
    }

    public class ImportInstance : Element
    {
    }

    public class RevitLinkInstance : Element
    {
        /// <summary>The linked model file, relative to the host model's folder.</summary>
        public string LinkPath { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public double Rotation { get; set; }

        public Document GetLinkDocument()
        {
            return Document.Application.OpenDocumentFile(
                Path.Combine(Path.GetDirectoryName(Document.PathName), LinkPath));
        }

        public Transform GetTotalTransform()
        {
            return Transform.CreatePlacement(Origin, Rotation, false);
        }
    }

    public class View : Element
    {
        public List<ElementId> HiddenElementIds { get; set; } = new List<ElementId>();
    }

    public class View3D : View
    {
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Always true in this stub, unlike Revit, where a colour that was never set reports
        /// IsValid as false.
        /// </summary>
        public bool IsValid { get; } = true;
    }

    public class Category
    {
        public ElementId Id { get; internal set; }
        public string Name { get; set; }
        public Category Parent { get; set; }
        public bool AllowsBoundParameters { get; set; } = true;
        public Material Material { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
    }

    /// <summary>
    /// Every built-in category, named as Revit shows it, exists in each document.
    /// </summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> items = new Dictionary<BuiltInCategory, Category>();

        internal Categories()
        {
            foreach (var field in typeof(BuiltInCategory).GetFields().Where(f => f.IsLiteral))
            {
                var bic = (BuiltInCategory)field.GetValue(null);
                var name = ((DescriptionAttribute)field.GetCustomAttributes(typeof(DescriptionAttribute), false)[0]).Description;
                items[bic] = new Category { Id = new ElementId((int)bic), Name = name };
            }
        }

        public Category get_Item(BuiltInCategory categoryId)
        {
            Category category;
            items.TryGetValue(categoryId, out category);
            return category;
        }

        public IEnumerator<Category> GetEnumerator()
        {
            return items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();

        public string PathName { get; internal set; }
        public Application Application { get; internal set; }
        public Settings Settings { get; } = new Settings();
        public View ActiveView { get; set; }
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public List<Workset> Worksets { get; } = new List<Workset>();

        public Element GetElement(ElementId id)
        {
            return Elements.FirstOrDefault(e => e.Id == id);
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            elements = document.Elements;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            elements = elements.Where(e => !(e is ElementType));
            return this;
        }

        /// <summary>
        /// The collector can be enumerated here with no filter applied, which gives every element
        /// of the document, unlike Revit, which throws when a collector with no filter is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator()
        {
            return elements.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class ExportUtils
    {
        /// <summary>
        /// The export id is read from the Guid part of the element's UniqueId.
        /// </summary>
        public static Guid GetExportId(Document document, ElementId elementId)
        {
            return new Guid(document.GetElement(elementId).UniqueId.Substring(0, 36));
        }
    }

    public class WorksetId
    {
        public int IntegerValue { get; set; }
    }

    public class Workset
    {
        public WorksetId Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The worksets that a caller put in the document's Worksets.
    /// </summary>
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private readonly Document document;

        public FilteredWorksetCollector(Document document)
        {
            this.document = document;
        }

        public IEnumerator<Workset> GetEnumerator()
        {
            return document.Worksets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        FUNCTION_PARAM = -1001000,
        STAIRS_BASE_LEVEL_PARAM,
        STAIRS_RAILING_HOST_LEVEL,
        INSTANCE_REFERENCE_LEVEL_PARAM
    }

    public enum BuiltInParameterGroup
    {
        PG_TEXT
    }

    public class Parameter
    {
        private readonly object value;

        public Parameter(string name, BuiltInParameter builtInParameter, object value)
        {
            Definition = new Definition(name);
            BuiltInParameter = builtInParameter;
            this.value = value;
            StorageType = value is ElementId ? StorageType.ElementId : value is int ? StorageType.Integer
                : value is double ? StorageType.Double : StorageType.String;
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        internal BuiltInParameter BuiltInParameter { get; }

        public string AsString()
        {
            return value as string;
        }

        public int AsInteger()
        {
            return value is int ? (int)value : 0;
        }

        public double AsDouble()
        {
            return value is double ? (double)value : 0;
        }

        public ElementId AsElementId()
        {
            return value as ElementId ?? ElementId.InvalidElementId;
        }

        public string AsValueString()
        {
            // This gives the raw stored value as invariant-culture text, unlike Revit, which
            // formats the value as the user interface shows it, with the document's units.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ParameterSet : IEnumerable
    {
        internal readonly List<Parameter> Items = new List<Parameter>();

        public void Insert(Parameter parameter)
        {
            Items.Add(parameter);
        }

        public ParameterSetIterator ForwardIterator()
        {
            return new ParameterSetIterator(Items.GetEnumerator());
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public class ParameterSetIterator
    {
        private List<Parameter>.Enumerator items;

        internal ParameterSetIterator(List<Parameter>.Enumerator items)
        {
            this.items = items;
        }

        public object Current
        {
            get { return items.Current; }
        }

        public bool MoveNext()
        {
            return items.MoveNext();
        }
    }

    public enum BuiltInCategory
    {
        [Description("Walls")] OST_Walls = -2000000,
        [Description("Floors")] OST_Floors,
        [Description("Doors")] OST_Doors,
        [Description("Windows")] OST_Windows,
        [Description("Grids")] OST_Grids,
        [Description("Lines")] OST_Lines,
        [Description("Rooms")] OST_Rooms,
        [Description("HVAC Zones")] OST_HVAC_Zones,
        [Description("Ducts")] OST_DuctCurves,
        [Description("Flex Ducts")] OST_FlexDuctCurves,
        [Description("Air Terminals")] OST_DuctTerminal,
        [Description("Duct Fittings")] OST_DuctFitting,
        [Description("Pipes")] OST_PipeCurves,
        [Description("Pipe Accessories")] OST_PipeAccessory,
        [Description("Pipe Fittings")] OST_PipeFitting,
        [Description("Sprinklers")] OST_Sprinklers,
        [Description("Structural Rebar")] OST_Rebar,
        [Description("Electrical Equipment")] OST_ElectricalEquipment,
        [Description("Curtain Wall Mullions")] OST_CurtainWallMullions,
        [Description("Curtain Panels")] OST_CurtainWallPanels,
        [Description("Planting")] OST_Planting,
        [Description("Balusters")] OST_StairsRailingBaluster,
        [Description("Stairs")] OST_Stairs,
        [Description("Railings")] OST_StairsRailing,
        [Description("Plumbing Fixtures")] OST_PlumbingFixtures,
        [Description("Lighting Fixtures")] OST_LightingFixtures,
        [Description("Structural Columns")] OST_StructuralColumns,
        [Description("Structural Framing")] OST_StructuralFraming,
        [Description("Columns")] OST_Columns,
        [Description("Mechanical Equipment")] OST_MechanicalEquipment,
        [Description("Specialty Equipment")] OST_SpecialityEquipment,
        [Description("Ceilings")] OST_Ceilings,
        [Description("Roofs")] OST_Roofs,
        [Description("Furniture")] OST_Furniture,
        [Description("Legend Components")] OST_LegendComponents,
        [Description("Detail Items")] OST_DetailComponents,
        [Description("Scope Boxes")] OST_VolumeOfInterest = -2001352
    }
}
