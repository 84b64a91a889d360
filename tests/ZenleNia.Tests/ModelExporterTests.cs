/*
 * Drives RALDEVANModelExporter directly, without Revit: each test registers model files with
 * AddExportFile, opens a transaction on one, builds objects, meshes and transforms, and on commit
 * reads the version file back through ExportRun. The tests pin down the record layout of that
 * file, how parents, transforms and normals are kept, and what committing, aborting and picking
 * files do.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Xunit;

namespace ZenleNia.Tests
{
    public class ModelExporterTests
    {
        const string A = "/models/a.rvt";

        /// <summary>
        /// Registers A with no property filter and opens its transaction, so the later calls in a
        /// test act on a.rvt.
        /// </summary>
        static void Open(RALDEVANModelExporter exporter)
        {
            exporter.AddExportFile(A, Guid.NewGuid(), "mm", null);
            Assert.True(exporter.OpenTransaction(A));
        }

        /// <summary>
        /// Finds the one record whose leading fields equal start; Single fails the test if none or
        /// several match.
        /// </summary>
        static string[] Record(List<string[]> version, params string[] start) =>
            version.Single(r => r.Take(start.Length).SequenceEqual(start));

        /// <summary>
        /// Splits on both ';' and ' ', so a list such as "0 1 2;2 1 3" becomes one flat array of
        /// indices.
        /// </summary>
        static int[] Ints(string field) => field.Split(';', ' ').Select(int.Parse).ToArray();

        [Fact]
        public void AddExportFileSendsDictionaryEmptyDictionaryAndNullApart()
        {
            var fingerprint = Guid.NewGuid();
            using (var run = new ExportRun())
            using (var exporter = new RALDEVANModelExporter("Revit", "1.0"))
            {
                var walls = new Dictionary<string, HashSet<string>> { ["Walls"] = new HashSet<string> { "Height", "Area" } };
                exporter.AddExportFile(A, fingerprint, "mm", walls);
                exporter.AddExportFile("/models/b.rvt", fingerprint, "mm", new Dictionary<string, HashSet<string>>());
                exporter.AddExportFile("/models/c.rvt", fingerprint, "mm", null);
                exporter.SetupExportFiles();
                foreach (var f in new[] { A, "/models/b.rvt", "/models/c.rvt" })
                    Assert.True(exporter.OpenTransaction(f) && exporter.CommitTransaction());
                Assert.False(exporter.HasError());

                var a = run.Version("a.rvt");
                // The file record's fifth field reads 1 for the one-category dictionary, 0 for the
                // empty one and none for null.
                Assert.Equal(new[] { "file", A, fingerprint.ToString(), "mm", "1" }, Record(a, "file"));
                // Each parameter record holds a category and one parameter name from the filter.
                Assert.Equal(new[] { "Walls Height", "Walls Area" }, a.Where(r => r[0] == "parameter").Select(r => r[1] + " " + r[2]));
                Assert.Equal("0", Record(run.Version("b.rvt"), "file")[4]);
                Assert.Equal("none", Record(run.Version("c.rvt"), "file")[4]);
            }
        }

        [Fact]
        public void SelectExportFilesPicksSeveralThenNoneThenCancels()
        {
            // The two select lines answer the SelectExportFiles calls in turn. The first names
            // a.rvt by file name alone and b.rvt by full path. The second picks nothing yet still
            // returns true. The third call has no line left and returns false with an empty list
            // rather than null.
            using (new ExportRun("select=a.rvt|/models/sub/b.rvt", "select="))
            using (var exporter = new RALDEVANModelExporter("Revit", "1.0"))
            {
                foreach (var f in new[] { A, "/models/sub/b.rvt", "/models/c.rvt" })
                    exporter.AddExportFile(f, Guid.NewGuid(), "mm", null);
                exporter.SetupExportFiles();

                Assert.True(exporter.SelectExportFiles(out var picked));
                Assert.Equal(new[] { A, "/models/sub/b.rvt" }, picked);
                Assert.True(exporter.SelectExportFiles(out picked));
                Assert.Empty(picked);
                Assert.False(exporter.SelectExportFiles(out picked));
                Assert.NotNull(picked);
                Assert.Empty(picked);
            }
        }

        [Fact]
        public void GetChildrenKeepsOrderAndAddObjectToParentMovesAChild()
        {
            using (new ExportRun())
            using (var exporter = new RALDEVANModelExporter("Revit", "1.0"))
            {
                Open(exporter);
                Guid p = Guid.NewGuid(), q = Guid.NewGuid(), c1 = Guid.NewGuid(), c2 = Guid.NewGuid(), c3 = Guid.NewGuid();
                foreach (var id in new[] { p, q, c1, c2, c3 })
                    exporter.CreateObject(id, "o");
                foreach (var c in new[] { c1, c2, c3 })
                    exporter.AddObjectToParent(c, p);
                Assert.Equal(new[] { c1, c2, c3 }, exporter.GetChildren(p));

                // Re-parenting c2 takes it out of p's list and leaves c1 and c3 in their order.
                exporter.AddObjectToParent(c2, q);
                Assert.Equal(new[] { c1, c3 }, exporter.GetChildren(p));
                Assert.Equal(new[] { c2 }, exporter.GetChildren(q));
                Assert.Equal(q, exporter.GetObjectParent(c2));
                Assert.Empty(exporter.GetChildren(c1));
                Assert.False(exporter.HasError());
            }
        }

        [Fact]
        public void PostConcatAppliesAfterAndPreConcatBeforeTheCurrentTransform()
        {
            using (new ExportRun())
            using (var exporter = new RALDEVANModelExporter("Revit", "1.0"))
            {
                Open(exporter);
                var id = Guid.NewGuid();
                exporter.CreateObject(id, "o");
                exporter.SetObjectTransform(id, new Matrix(new double[] { 2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 1 }));
                exporter.PostConcatObjectTransform(id, new Matrix(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 10, 0, 0, 1 }));
                exporter.PreConcatObjectTransform(id, Matrix.CreateRotationZ(Math.PI / 2));

                // (1,0,0) is rotated to (0,1,0), scaled to (0,2,0), then moved to (10,2,0).
                var m = exporter.GetObjectTransform(id).AsDoubleArray();
                // Entries 0 to 2 are the image of the x axis and 12 to 14 the translation, so
                // their sums give where (1,0,0) lands; rounding to nine places absorbs the cosine
                // error of the quarter turn.
                Assert.Equal(new[] { 10.0, 2, 0 }, new[] { m[0] + m[12], m[1] + m[13], m[2] + m[14] }.Select(x => Math.Round(x, 9)));
            }
        }

        [Fact]
        public void SmoothTriangleNormalsAveragesSharedVerticesOverEveryTriangle()
        {
            using (var run = new ExportRun())
            using (var exporter = new RALDEVANModelExporter("Revit", "1.0"))
            {
                Open(exporter);
                var mesh = Guid.NewGuid();
                // Vertices 0 and 1 lie on both triangles, so their smoothed normal is the
                // normalised mean of +Z and +Y, (0, √½, √½); vertex 2 keeps +Z and vertex 3 keeps
                // +Y.
                foreach (var p in new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) })
                    exporter.AddVertex(mesh, p);
                exporter.AddTriangle(mesh, 0, 1, 2); // facing +Z
                exporter.AddTriangle(mesh, 1, 0, 3); // facing +Y
                exporter.SmoothTriangleNormals(mesh);
                Assert.True(exporter.CommitTransaction());

                // Field 3 holds the normals, field 4 the triangle corners as vertex indices and
                // field 5 a normal index for each corner, so each corner's normal is checked
                // against the one expected for its vertex; two triangles give six corners.
                var rec = Record(run.Version("a.rvt"), "mesh");
                var normals = rec[3].Split(';').Select(n => n.Split(' ').Select(x => Math.Round(double.Parse(x, CultureInfo.InvariantCulture), 9))).ToArray();
                int[] corners = Ints(rec[4]), normalIndices = Ints(rec[5]);
                double s = Math.Round(Math.Sqrt(0.5), 9);
                var expected = new[] { new[] { 0, s, s }, new[] { 0, s, s }, new[] { 0, 0, 1.0 }, new[] { 0, 1.0, 0 } };
                Assert.Equal(6, normalIndices.Length);
                for (int k = 0; k < 6; ++k)
                    Assert.Equal(expected[corners[k]], normals[normalIndices[k]]);
            }
        }

        [Fact]
        public void CommitWritesVersionsAndAbortWritesNothing()
        {
            using (var run = new ExportRun())
            using (var exporter = new RALDEVANModelExporter("Revit", "1.0"))
            {
                Open(exporter);
                exporter.CreateObject(Guid.NewGuid(), "dropped");
                // Aborting writes no file and leaves A counted as new, so the next commit is still
                // version 1.
                exporter.AbortTransaction();
                Assert.False(run.HasVersion("a.rvt"));
                Assert.True(exporter.IsNewExport(A));

                Assert.True(exporter.OpenTransaction(A));
                Guid root = exporter.GetModelId(), wall = Guid.NewGuid(), mesh = Guid.NewGuid();
                // The model's root id is derived from the file path by MakeGuidFromText.
                Assert.Equal(exporter.MakeGuidFromText(A), root);
                var brick = Color.FromArgb(255, 200, 100, 50);
                exporter.CreateObject(wall, "Wall 1");
                exporter.AddObjectToParent(wall, root);
                exporter.SetObjectSourceIntegerAndUniqueIds(wall, 42, "uid-42");
                exporter.AddTagToObject("RALDEVAN_Tag", "t", wall);
                exporter.AddObjectProperty(wall, "Dimensions", "Height", "3000");
                exporter.SetObjectColor(wall, brick);
                exporter.SetColorName(brick, "Brick");
                exporter.SetObjectWithMesh(wall, mesh);
                exporter.AddTriangle(mesh, exporter.AddVertex(mesh, 0, 0, 0), exporter.AddVertex(mesh, 1, 0, 0), exporter.AddVertex(mesh, 0, 1, 0));
                exporter.ExportMesh(mesh);
                exporter.AddGridLine("A", new Vector3(0, 0, 0), new Vector3(10, 0, 0));
                exporter.AddGridLevel("Level 1", 3.5);
                Assert.True(exporter.CommitTransaction("first"));
                Assert.False(exporter.IsNewExport(A));
                Assert.False(exporter.HasError());

                var v = run.Version("a.rvt");
                // The model record holds the root id, the path, the version number and the commit
                // text.
                Assert.Equal(new[] { "model", root.ToString(), A, "1", "first" }, v[0]);
                Assert.Equal(new[] { root.ToString(), wall.ToString() }, v.Where(r => r[0] == "object").Select(r => r[1]));
                // An object record holds id, parent, name, integer id, unique id and mesh id, then
                // transform and colour, the colour written red, green, blue, alpha.
                Assert.Equal("200 100 50 255", Record(v, "object", wall.ToString(), root.ToString(), "Wall 1", "42", "uid-42", mesh.ToString())[8]);
                Record(v, "tag", wall.ToString(), "RALDEVAN_Tag", "t");
                Record(v, "property", wall.ToString(), "Dimensions", "Height", "3000");
                Record(v, "colorname", "200 100 50 255", "Brick");
                // With no normals set, the normals field is empty and the triangle's normal
                // indices are -1 -1 -1.
                Record(v, "mesh", mesh.ToString(), "0 0 0;1 0 0;0 1 0", "", "0 1 2", "-1 -1 -1", "", "1");
                Record(v, "gridline", "A", "0 0 0 10 0 0");
                Record(v, "level", "Level 1", "3.5");

                // A second commit on the same file writes version 2 beside the first, its model
                // record carrying number 2 and the new text.
                Assert.True(exporter.OpenTransaction(A));
                Assert.True(exporter.CommitTransaction("second"));
                Assert.Equal(new[] { "2", "second" }, run.Version("a.rvt", 2)[0].Skip(3));
            }
        }
    }
}
