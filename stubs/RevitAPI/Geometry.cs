// Stand-in for Revit's API (RevitAPI.dll): the geometry that the ZenleNia add-in reads. Points and
// transforms do real arithmetic; a face triangulates to the mesh it was given and a line
// tessellates to its two end points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Vectors, transforms and geometry objects built in memory: points and transforms compute
    /// their results as Revit's do, while meshes, faces, solids and curves only hand back what they
    /// were constructed with.
    /// </summary>
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength()
        {
            return Math.Sqrt(DotProduct(this));
        }

        public double DotProduct(XYZ v)
        {
            return X * v.X + Y * v.Y + Z * v.Z;
        }

        public XYZ CrossProduct(XYZ v)
        {
            return new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        }

        public static XYZ operator +(XYZ a, XYZ b)
        {
            return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static XYZ operator -(XYZ a, XYZ b)
        {
            return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static XYZ operator *(XYZ a, double f)
        {
            return new XYZ(a.X * f, a.Y * f, a.Z * f);
        }
    }

    public class Transform
    {
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;

        public static Transform Identity
        {
            get { return new Transform(); }
        }

        public bool HasReflection
        {
            get { return BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0; }
        }

        /// <summary>
        /// Placement of an instance: mirrored across its own X axis, turned about Z by degrees,
        /// then moved to origin.
        /// </summary>
        internal static Transform CreatePlacement(XYZ origin, double degrees, bool mirrored)
        {
            double a = degrees * Math.PI / 180;
            var x = new XYZ(Math.Cos(a), Math.Sin(a), 0);
            // Mirroring negates only BasisX, so the basis turns left-handed and HasReflection
            // reads true; for 90 degrees unmirrored, BasisX comes out as (0,1,0) and BasisY as
            // (-1,0,0), up to rounding.
            return new Transform { BasisX = mirrored ? x * -1 : x, BasisY = new XYZ(-Math.Sin(a), Math.Cos(a), 0), Origin = origin };
        }

        public XYZ OfVector(XYZ v)
        {
            return BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        }

        public XYZ OfPoint(XYZ p)
        {
            return Origin + OfVector(p);
        }

        /// <summary>
        /// This transform applied after the right one.
        /// </summary>
        public Transform Multiply(Transform right)
        {
            return new Transform
            {
                BasisX = OfVector(right.BasisX),
                BasisY = OfVector(right.BasisY),
                BasisZ = OfVector(right.BasisZ),
                Origin = OfPoint(right.Origin)
            };
        }
    }

    public enum ViewDetailLevel
    {
        Coarse,
        Fine
    }

    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> items;

        public GeometryElement(IEnumerable<GeometryObject> items)
        {
            this.items = items.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(ElementType symbol, GeometryElement symbolGeometry, Transform transform)
        {
            Symbol = symbol;
            SymbolGeometry = symbolGeometry;
            Transform = transform;
        }

        public ElementType Symbol { get; }
        public GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
    }

    public class MeshTriangle
    {
        private readonly uint[] indices;

        public MeshTriangle(uint a, uint b, uint c)
        {
            indices = new[] { a, b, c };
        }

        public uint get_Index(int index)
        {
            return indices[index];
        }
    }

    public class Mesh : GeometryObject
    {
        private readonly List<MeshTriangle> triangles;

        public Mesh(IList<XYZ> vertices, IEnumerable<MeshTriangle> triangles, ElementId materialElementId)
        {
            Vertices = vertices;
            this.triangles = triangles.ToList();
            MaterialElementId = materialElementId;
        }

        public IList<XYZ> Vertices { get; }
        public ElementId MaterialElementId { get; }

        public int NumTriangles
        {
            get { return triangles.Count; }
        }

        public MeshTriangle get_Triangle(int index)
        {
            return triangles[index];
        }
    }

    public class Face : GeometryObject
    {
        private readonly Mesh mesh;

        public Face(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public ElementId MaterialElementId
        {
            get { return mesh.MaterialElementId; }
        }

        /// <summary>
        /// Returns the mesh passed to the constructor, the same object on every call, whereas Revit
        /// computes a triangulation of the face.
        /// </summary>
        public Mesh Triangulate()
        {
            return mesh;
        }
    }

    public class PlanarFace : Face
    {
        public PlanarFace(Mesh mesh) : base(mesh)
        {
        }
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> items;

        internal FaceArray(IEnumerable<Face> items)
        {
            this.items = items.ToList();
        }

        public int Size
        {
            get { return items.Count; }
        }

        public IEnumerator<Face> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Solid : GeometryObject
    {
        public Solid(IEnumerable<Face> faces)
        {
            Faces = new FaceArray(faces);
        }

        public FaceArray Faces { get; }
    }

    public class Curve : GeometryObject
    {
        protected readonly List<XYZ> points = new List<XYZ>();

        public IList<XYZ> Tessellate()
        {
            return points.ToList();
        }
    }

    public class Line : Curve
    {
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            var line = new Line();
            line.points.Add(endpoint1);
            line.points.Add(endpoint2);
            return line;
        }
    }
}
