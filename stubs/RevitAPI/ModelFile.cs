// Stand-in for Revit's API (RevitAPI.dll). Revit opens .rvt files; this stand-in opens its own
// plain-text model files instead, one element a line:
//   <key> <Class> <Property>=<value> ...
// <Class> is an element class of this stand-in (Level, Wall, FamilyInstance, ...), and each
// Property=value sets that public property. A value holding spaces goes in single quotes. Values
// are numbers, true/false, enum names, points "x,y,z", colours "r,g,b", categories by their
// BuiltInCategory name, lines "x0,y0,z0,x1,y1,z1" (several joined by |) and elements by their
// key (several joined by |); an element's Name is its key unless set. Besides properties:
//   Box=x0,y0,z0,x1,y1,z1   a box-shaped solid between two corners, of the first of MaterialIds
//   Mesh=x0,y0,z0,x1,y1,z1  the same box as one mesh
//   Param:<name>[:<BuiltInParameter>]=<value>  a parameter: an element key gives an element id,
//                           a whole number an Integer, another number a Double, else a String
//   Active=true             this view is the document's active view
// Lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        /// <summary>
        /// The six faces of a box, as corners numbered by their bits (1: max X, 2: max Y, 4: max Z),
        /// counterclockwise seen from outside.
        /// </summary>
        private static readonly int[][] quads =
        {
            new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 },
            new[] { 2, 6, 7, 3 }, new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }
        };

        internal static Document Load(Application application, string path)
        {
            var doc = new Document { PathName = path, Application = application };
            var byKey = new Dictionary<string, Element>();
            var lines = File.ReadAllLines(path)
                .Select(line => Regex.Matches(line, @"(?:'[^']*'|\S)+").Cast<Match>().Select(m => m.Value.Replace("'", "")).ToList())
                .Where(tokens => tokens.Count >= 2 && !tokens[0].StartsWith("#")).ToList();
            // Elements are made first, so that a line can name an element of a later line.
            foreach (var tokens in lines)
            {
                var type = typeof(Element).Assembly.GetTypes().Single(t => t.Name == tokens[1] && typeof(Element).IsAssignableFrom(t));
                var elem = (Element)Activator.CreateInstance(type);
                elem.Id = new ElementId(doc.Elements.Count + 1);
                elem.UniqueId = uniqueId(path, tokens[0]) + "-" + elem.Id.IntegerValue.ToString("x8");
                elem.Document = doc;
                elem.Name = tokens[0];
                byKey.Add(tokens[0], elem);
                doc.Elements.Add(elem);
            }
            foreach (var tokens in lines)
            {
                foreach (var token in tokens.Skip(2))
                {
                    int eq = token.IndexOf('=');
                    set(byKey[tokens[0]], token.Substring(0, eq), token.Substring(eq + 1), byKey);
                }
            }
            return doc;
        }

        private static void set(Element elem, string name, string value, Dictionary<string, Element> byKey)
        {
            if (name == "Box" || name == "Mesh")
            {
                elem.Geometry.Add(box(numbers(value), elem.MaterialIds.FirstOrDefault() ?? ElementId.InvalidElementId, name == "Mesh"));
            }
            else if (name == "Active")
            {
                elem.Document.ActiveView = (View)elem;
            }
            else if (name.StartsWith("Param:"))
            {
                var parts = name.Split(':');
                var builtIn = parts.Length > 2 ? (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), parts[2]) : BuiltInParameter.INVALID;
                int i;
                double d;
                object parameterValue = byKey.ContainsKey(value) ? byKey[value].Id
                    : int.TryParse(value, out i) ? i
                    : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : value;
                elem.Parameters.Insert(new Parameter(parts[1], builtIn, parameterValue));
            }
            else
            {
                var property = elem.GetType().GetProperty(name);
                property.SetValue(elem, parse(property.PropertyType, value, elem.Document, byKey));
            }
        }

        private static object parse(Type type, string value, Document doc, Dictionary<string, Element> byKey)
        {
            if (type == typeof(string))
                return value;
            if (type.IsEnum)
                return Enum.Parse(type, value);
            if (type == typeof(Category))
                return doc.Settings.Categories.get_Item((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), value));
            if (type == typeof(XYZ))
                return point(numbers(value), 0);
            if (type == typeof(Color))
            {
                var n = numbers(value);
                return new Color((byte)n[0], (byte)n[1], (byte)n[2]);
            }
            if (type == typeof(Curve))
                return line(value);
            if (type == typeof(List<Curve>))
                return value.Split('|').Select(line).ToList();
            if (type == typeof(ElementId))
                return byKey[value].Id;
            if (type == typeof(List<ElementId>))
                return value.Split('|').Select(k => byKey[k].Id).ToList();
            if (typeof(Element).IsAssignableFrom(type))
                return byKey[value];
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static double[] numbers(string value)
        {
            return value.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        private static XYZ point(double[] n, int start)
        {
            return new XYZ(n[start], n[start + 1], n[start + 2]);
        }

        private static Curve line(string value)
        {
            var n = numbers(value);
            return Line.CreateBound(point(n, 0), point(n, 3));
        }

        private static GeometryObject box(double[] n, ElementId material, bool asMesh)
        {
            var corners = Enumerable.Range(0, 8)
                .Select(i => new XYZ(n[(i & 1) * 3], n[1 + (i & 2) / 2 * 3], n[2 + (i & 4) / 4 * 3])).ToList();
            if (asMesh)
                return new Mesh(corners, quads.SelectMany(triangles), material);
            return new Solid(quads.Select(q => new PlanarFace(
                new Mesh(q.Select(i => corners[i]).ToList(), triangles(new[] { 0, 1, 2, 3 }), material))));
        }

        private static IEnumerable<MeshTriangle> triangles(int[] quad)
        {
            yield return new MeshTriangle((uint)quad[0], (uint)quad[1], (uint)quad[2]);
            yield return new MeshTriangle((uint)quad[0], (uint)quad[2], (uint)quad[3]);
        }

        /// <summary>
        /// The same file and key always give the same id, so a saved model keeps its ids.
        /// </summary>
        private static string uniqueId(string path, string key)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFileName(path) + "/" + key))).ToString();
        }
    }
}
