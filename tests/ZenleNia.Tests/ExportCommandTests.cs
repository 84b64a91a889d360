/*
 * Runs ExportCommand through a RevitHost on small models written as text, one element per line
 * with an id, a class and key=value settings, and checks the version file the exporter writes into
 * an ExportRun folder. Each version is a list of tab-split records keyed by their first field.
 * Outline rebuilds the object tree from the object records, so expected results can be written as
 * indented text. Points rebuilds world-space mesh points so they can be compared with geometry
 * taken straight from the model. Settings lines passed to ExportRun steer the exporter for
 * visibility, selection, line and property filtering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ZenleNia.Tests
{
    public class ExportCommandTests
    {
        /// <summary>
        /// The levels are listed out of elevation order, and the curtain panel comes before its
        /// host wall, so the expected outline checks that levels come out by elevation and that
        /// hosted elements nest under their host whatever the text order.
        /// </summary>
        const string House = @"
L1 Level Name='Level 1' Elevation=0
L2 Level Name='Level 2' Elevation=10
L0 Level Name=Basement Elevation=-10
brick Material Name=Brick Color=180,80,60
glass Material Name=Glass Color=150,200,230 Transparency=60
steel Material Name=Steel Color=90,90,90
oak Material Name=Oak Color=150,111,51
concrete Material Name=Concrete Color=160,160,160
basic WallType Name=Generic Kind=Basic Param:Function:FUNCTION_PARAM=1
curtain WallType Name=Storefront Kind=Curtain
slab ElementType Name=Slab Param:Function:FUNCTION_PARAM=0
p1 FamilyInstance Name=Glazed Category=OST_CurtainWallPanels LevelId=L2 Symbol=panel Host=cw Origin=0,10,10
w1 Wall Name=Generic Category=OST_Walls LevelId=L1 TypeId=basic MaterialIds=brick Orientation=0,-1,0 Box=0,0,0,20,1,10 'Param:Comments=South wall'
f1 Floor Name=Slab Category=OST_Floors LevelId=L0 TypeId=slab MaterialIds=concrete Box=0,0,-1,20,20,0
door FamilySymbol Name=Single Category=OST_Doors MaterialIds=oak Box=0,0,0,3,0.2,7
d1 FamilyInstance Name=Single Category=OST_Doors LevelId=L1 Symbol=door Origin=2,0,0 Param:Mark=D1
d2 FamilyInstance Name=Single Category=OST_Doors LevelId=L1 Symbol=door Origin=10,0,0
cw Wall Name=Storefront Category=OST_Walls LevelId=L2 TypeId=curtain MaterialIds=glass Orientation=1,0,0
panel FamilySymbol Name=Glazed Category=OST_CurtainWallPanels MaterialIds=glass Box=0,0,0,0.1,5,8
A Grid Category=OST_Grids Curve=0,-5,0,0,25,0
ml ModelCurve Name='Model Lines' Category=OST_Lines GeometryCurve=0,0,0,5,5,0
r1 Rebar Name=Bar Category=OST_Rebar LevelId=L0 MaterialIds=steel BarDiameter=0.1 Centerlines=0,0,-0.5,10,0,-0.5|10,0,-0.5,10,10,-0.5
3D View3D Active=true
";

        [Fact]
        public void ExportWritesEveryElementNodeByNode()
        {
            using (var run = new ExportRun())
            {
                var host = new RevitHost();
                host.Open(run.Folder, "house.rvt", House);
                Assert.Equal(Result.Succeeded, host.Run(new ExportCommand()));

                // Version 1 is read from house.rvt.v1.txt in the output folder; another export of
                // the same file would be read with n = 2.
                var version = run.Version("house.rvt");
                // Glass has Transparency=60, so its alpha is 255 × 40 / 100 = 102, while materials
                // without transparency keep 255. Both doors use one symbol and so share mesh #4.
                // Elements with no level land under Other, and the grid gives no object node at
                // all.
                Assert.Equal(@"house.rvt
 Basement
  Slab [Physical Type=Floor_Structural; Revit Family=Floors : Floor : Slab; Revit Function=Floors - Interior]
   Concrete #0 (160 160 160 255) [Material Name=Concrete]
  Bar [Physical Type=UNKNOWN; Revit Family=Structural Rebar : Rebar : Bar]
   Bar|Curve-1
    Bar|Curve-1-0 #1 (90 90 90 255)
   Bar|Curve-2
    Bar|Curve-2-0 #2 (90 90 90 255)
 Level 1
  Generic [Physical Type=Wall; Revit Family=Walls : Basic Wall : Generic; Revit Function=Walls - Exterior]
   Brick #3 (180 80 60 255) [Material Name=Brick]
  Single [Physical Type=Door; Revit Family=Doors : FamilyInstance : Single]
   Single
    Oak #4 (150 111 51 255) [Material Name=Oak]
  Single [Physical Type=Door; Revit Family=Doors : FamilyInstance : Single]
   Single
    Oak #4 (150 111 51 255) [Material Name=Oak]
 Level 2
  Storefront [Physical Type=Wall; Revit Family=Walls : Curtain Wall : Storefront]
   Storefront|Solid-1 (150 200 230 102)
    Glazed [Physical Type=CurtainWall_Panel; Revit Family=Curtain Panels : FamilyInstance : Glazed]
     Glazed
      Glass #5 (150 200 230 102) [Material Name=Glass]
 Other
  Model Lines [Physical Type=UNKNOWN; Revit Family=Lines : ModelCurve : Model Lines]
   Model Lines|Curve-1 #6
".Replace("\r", ""), Outline(version));

                // Every object but the model's own node has a parent.
                Assert.Single(version, r => r[0] == "object" && r[2] == "");
                // The element nodes carry their source ids; each bar segment is a closed cylinder
                // of the bar's radius and length.
                var doc = host.UIApplication.ActiveUIDocument.Document;
                var wall = new FilteredElementCollector(doc).OfClass(typeof(Wall)).First();
                // Fields 4 and 5 of an object record carry the source element's integer id and
                // UniqueId; First() is expected to give w1, the first Wall in the text.
                Assert.Contains(version, r => r[0] == "object" && r[3] == "Generic" && r[4] == wall.Id.ToString() && r[5] == wall.UniqueId);
                // The second bar centerline runs along Y at x = 10, so a radius of 0.05 (half the
                // 0.1 diameter) puts surface points at x = 10.05 and 9.95; 26 is the count of
                // distinct rounded points for that segment.
                var bar = Points(version, "Bar|Curve-2-0");
                Assert.Contains("10.05 10 -0.5", bar);
                Assert.Contains("9.95 0 -0.5", bar);
                Assert.Equal(26, bar.Count);
                // Grids are written as gridline records holding the two curve end points, not as
                // objects.
                Assert.Contains(version, r => r[0] == "gridline" && r[1] == "A" && r[2] == "0 -5 0 0 25 0");
                // Level records follow elevation order (-10, 0, 10), not the order of the text.
                Assert.Equal(new[] { "Basement", "Level 1", "Level 2" }, version.Where(r => r[0] == "level").Select(r => r[1]));
                // The model line's end points, as given by its GeometryCurve, appear in field 6 of
                // a mesh record.
                Assert.Contains(version, r => r[0] == "mesh" && r[6] == "0 0 0 5 5 0");
            }
        }

        [Fact]
        public void ExportWritesNothingWhenItCannotRunOrTheUserStops()
        {
            // A document built with no file name has never been saved, so the command fails before
            // exporting and sets the message.
            var unsaved = new RevitHost();
            unsaved.UIApplication.ActiveUIDocument = new UIDocument(new Document());
            Assert.Equal(Result.Failed, unsaved.Run(new ExportCommand()));
            Assert.Equal("Please save the Revit file first.", unsaved.Message);

            // Each setting gets a fresh folder and one export: a refused sign-in makes the command
            // report Cancelled, stop=4 still reports Succeeded, and in both cases no version file
            // is written.
            foreach (var setting in new[] { "signin=refused", "stop=4" })
            {
                using (var run = new ExportRun(setting))
                {
                    var host = new RevitHost();
                    host.Open(run.Folder, "house.rvt", House);
                    Assert.Equal(setting == "stop=4" ? Result.Succeeded : Result.Cancelled, host.Run(new ExportCommand()));
                    Assert.False(run.HasVersion("house.rvt"));
                }
            }
        }

        [Fact]
        public void VisibleOnlyExportsWhatTheActive3DViewShowsLinksIncluded()
        {
            // With visible=* in the settings, w2, hidden in the active 3D view, is left out of
            // main.rvt, and the linked annex.rvt gets a version of its own.
            using (var run = new ExportRun("visible=*"))
            {
                var host = new RevitHost();
                host.Open(run.Folder, "annex.rvt", "L1 Level Elevation=0\nwt WallType Kind=Basic\na1 Wall Category=OST_Walls LevelId=L1 TypeId=wt Box=0,0,0,5,1,3\n");
                host.Open(run.Folder, "main.rvt", @"
L1 Level Elevation=0
wt WallType Kind=Basic
w1 Wall Category=OST_Walls LevelId=L1 TypeId=wt Box=0,0,0,5,1,3
w2 Wall Category=OST_Walls LevelId=L1 TypeId=wt Box=0,5,0,5,6,3
link RevitLinkInstance LinkPath=annex.rvt Origin=100,0,0 Rotation=90
3D View3D Active=true HiddenElementIds=w2
");
                Assert.Equal(Result.Succeeded, host.Run(new ExportCommand()));
                var main = run.Version("main.rvt");
                // Elements given no Name in the text come out under their text id, so w1, w2 and
                // a1 can be found by field 3.
                Assert.Contains(main, r => r[0] == "object" && r[3] == "w1");
                Assert.DoesNotContain(main, r => r[0] == "object" && r[3] == "w2");
                var annex = run.Version("annex.rvt");
                Assert.Contains(annex, r => r[0] == "object" && r[3] == "a1");
                // The site record's transform places the link: a 90 degree turn about Z sends the
                // x axis to (0,1,0) and the y axis to (-1,0,0), with the link origin 100,0,0 in
                // entries 12 to 14. Rounding each value removes the tiny cosine error of the
                // quarter turn.
                Assert.Equal("0 1 0 0 -1 0 0 0 0 0 1 0 100 0 0 1", string.Join(" ", annex.Single(r => r[0] == "site")[1].Split(' ').Select(round)));

                // With a plain View active the command still reports Succeeded but shows one
                // message box, and no second version of main.rvt is written.
                host.UIApplication.ActiveUIDocument.Document.ActiveView = new View();
                Assert.Equal(Result.Succeeded, host.Run(new ExportCommand()));
                Assert.Contains("switch to a 3D view", Assert.Single(host.MessageBoxes));
                Assert.False(run.HasVersion("main.rvt", 2));
            }
        }

        [Fact]
        public void SelectionLinesAndPropertyCategoriesLimitWhatIsExported()
        {
            // With selection=1 and the door selected, only selected elements are expected in the
            // export.
            using (var run = new ExportRun("selection=1"))
            {
                var host = new RevitHost();
                var uiDoc = host.Open(run.Folder, "house.rvt", House);
                var door = new FilteredElementCollector(uiDoc.Document).OfClass(typeof(FamilyInstance)).First(e => e.Name == "Single");
                uiDoc.Selection.SetElementIds(new[] { door.Id });
                host.Run(new ExportCommand());
                // Lines indented exactly two spaces are the element nodes (depth 0 is the file,
                // depth 1 a level), so exactly one must remain and it must be the door.
                var elements = Outline(run.Version("house.rvt")).Split('\n').Where(l => l.StartsWith("  ") && !l.StartsWith("   "));
                Assert.Equal("Single", Assert.Single(elements).Substring(2, 6));
            }
            // nolines=house.rvt drops the model line from that file but keeps the rebar's curves,
            // and properties=Walls keeps property records only for the Walls category, so the
            // wall's Comments is the one left.
            using (var run = new ExportRun("nolines=house.rvt", "properties=Walls"))
            {
                var host = new RevitHost();
                host.Open(run.Folder, "house.rvt", House);
                host.Run(new ExportCommand());
                var version = run.Version("house.rvt");
                Assert.DoesNotContain("Model Lines", Outline(version));
                Assert.Contains("Bar|Curve-1", Outline(version));
                // After the object id, a property record holds group, name and value.
                var properties = version.Where(r => r[0] == "property").Select(r => r[2] + ":" + r[3] + "=" + r[4]);
                Assert.Equal(new[] { "Walls:Comments=South wall" }, properties);

                // Two documents whose worksets share an id: each wall shows its own document's name.
                foreach (var name in new[] { "Shell", "Interior" })
                {
                    // Both documents give their wall workset id 7, so each name comes out right
                    // only if it is looked up in the wall's own document.
                    var uiDoc = host.Open(run.Folder, name + ".rvt", "wt WallType Kind=Basic\nw Wall Category=OST_Walls TypeId=wt Param:Workset=7 Box=0,0,0,5,1,3\n");
                    uiDoc.Document.Worksets.Add(new Workset { Id = new WorksetId { IntegerValue = 7 }, Name = name });
                    host.Run(new ExportCommand());
                    Assert.Contains(run.Version(name + ".rvt"), r => r[0] == "property" && r[3] == "Workset" && r[4] == name);
                }
            }
        }

        [Fact]
        public void NameOverrideUserTagAndAStairPlacedByItsBaseLevel()
        {
            using (var run = new ExportRun())
            {
                var host = new RevitHost();
                // The stair has no LevelId; its base level parameter names L2, so it is expected
                // under L2. Its name override replaces the element name, and its RALDEVAN_Tag
                // parameter becomes a tag.
                var uiDoc = host.Open(run.Folder, "stair.rvt", @"
L1 Level Elevation=0
L2 Level Elevation=10
s1 Stairs Category=OST_Stairs Param:Base:STAIRS_BASE_LEVEL_PARAM=L2 'Param:RALDEVAN_NameOverride=Main Stair' Param:RALDEVAN_Tag=Egress Box=0,0,10,4,10,20
");
                host.Run(new ExportCommand());
                var version = run.Version("stair.rvt");
                Assert.StartsWith("stair.rvt\n L2\n  Main Stair [Physical Type=Stairs; Revit Family=Stairs : Stairs : s1; RALDEVAN_Tag=Egress]", Outline(version));
                // Last() is expected to give L2, the second level in the text; the level node's
                // field 5 must equal ExportUtils.GetExportId for that level.
                var level = new FilteredElementCollector(uiDoc.Document).OfClass(typeof(Level)).Last();
                Assert.Contains(version, r => r[0] == "object" && r[3] == "L2" && r[5] == ExportUtils.GetExportId(uiDoc.Document, level.Id).ToString());
            }
        }

        [Fact]
        public void WallAndMirroredDoorPointsLandWhereRevitHasThem()
        {
            using (var run = new ExportRun())
            {
                var host = new RevitHost();
                // The wall faces an off-axis direction and door d1 is both rotated 30 degrees and
                // mirrored, so matching points show the exported transforms agree with those the
                // model itself gives.
                var uiDoc = host.Open(run.Folder, "points.rvt", @"
brick Material Name=Brick
oak Material Name=Oak
wt WallType Kind=Basic
w1 Wall Category=OST_Walls TypeId=wt MaterialIds=brick Orientation=0.6,0.8,0 Box=1,2,0,9,3,4
door FamilySymbol Category=OST_Doors MaterialIds=oak Box=0,0,0,3,0.2,7
d1 FamilyInstance Category=OST_Doors Symbol=door Origin=10,4,0 Rotation=30 Mirrored=true
d2 FamilyInstance Category=OST_Doors Symbol=door Origin=20,4,0
");
                host.Run(new ExportCommand());
                var version = run.Version("points.rvt");
                var elements = new FilteredElementCollector(uiDoc.Document).ToList();
                var wall = elements.OfType<Wall>().Single();
                // Both sides are rounded to six places, made distinct and sorted, so triangle
                // order and repeated vertices do not matter.
                Assert.Equal(RevitPoints(wall.get_Geometry(null), Transform.Identity), Points(version, "Brick"));
                // The doors share one mesh, so the mirror of the first must not reach the second.
                var doors = elements.OfType<FamilyInstance>().SelectMany(d => RevitPoints(d.Symbol.get_Geometry(null), d.GetTransform()));
                // Each door's symbol geometry is moved by its own instance transform, and both
                // doors' points together must match the two Oak nodes.
                Assert.Equal(doors.OrderBy(p => p), Points(version, "Oak"));
            }
        }

        /// <summary>
        /// Triangulates every face of every solid, moves the vertices by t, and returns rounded,
        /// distinct, sorted point strings in the same form as Points.
        /// </summary>
        static List<string> RevitPoints(GeometryElement geometry, Transform t)
        {
            return geometry.OfType<Solid>().SelectMany(s => s.Faces).SelectMany(f => f.Triangulate().Vertices)
                .Select(v => t.OfPoint(v)).Select(p => round(p.X) + " " + round(p.Y) + " " + round(p.Z)).Distinct().OrderBy(p => p).ToList();
        }

        /// <summary>
        /// The mesh points of the nodes named so, with every transform from each node up to the
        /// model applied.
        /// </summary>
        static List<string> Points(List<string[]> version, string nodeName)
        {
            var objects = version.Where(r => r[0] == "object").ToList();
            return objects.Where(o => o[3] == nodeName).SelectMany(node =>
            {
                // A mesh record's points are separated by ';', each point three space-separated
                // invariant-culture numbers; the mesh is found by the id in the object's field 6.
                var points = version.Single(r => r[0] == "mesh" && r[1] == node[6])[2].Split(';')
                    .Select(p => p.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                // Climbs parent links through field 2 until the root, whose parent is empty,
                // applying each object's 16-number transform from field 7 with the translation in
                // entries 12 to 14. For example, scale 2 with entries 12 to 14 of 10, 0, 0 sends
                // (1,0,0) to (12,0,0).
                for (var o = node; o != null; o = objects.FirstOrDefault(parent => parent[1] == o[2]))
                {
                    var m = o[7].Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    points = points.Select(p => Enumerable.Range(0, 3).Select(i => m[i] * p[0] + m[4 + i] * p[1] + m[8 + i] * p[2] + m[12 + i]).ToArray()).ToList();
                }
                return points.Select(p => string.Join(" ", p.Select(round))).Distinct();
            }).OrderBy(p => p).ToList();
        }

        static string round(double value)
        {
            // Adding 0 turns a rounded -0 into +0, so a tiny negative coordinate prints as 0
            // rather than -0.
            return (Math.Round(value, 6) + 0).ToString(CultureInfo.InvariantCulture);
        }

        static string round(string value)
        {
            return round(double.Parse(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The object tree from the model down, a node a line: its name, its mesh (numbered in the
        /// order met), its colour and its tags.
        /// </summary>
        static string Outline(List<string[]> version)
        {
            // objects[0] is taken as the model node, which gives the file-name line at the top of
            // each expected outline; children follow the order of the object records.
            var objects = version.Where(r => r[0] == "object").ToList();
            // Meshes are numbered by first use in object order, so expected outlines do not depend
            // on mesh ids, and objects sharing a mesh show the same number.
            var meshes = objects.Select(o => o[6]).Where(m => m != "").Distinct().ToList();
            var sb = new StringBuilder();
            void write(string[] o, int depth)
            {
                sb.Append(new string(' ', depth)).Append(o[3]);
                if (o[6] != "")
                    sb.Append(" #").Append(meshes.IndexOf(o[6]));
                if (o[8] != "")
                    sb.Append(" (").Append(o[8]).Append(')');
                var tags = version.Where(r => r[0] == "tag" && r[1] == o[1]).Select(r => r[2] + "=" + r[3]).ToList();
                if (tags.Count > 0)
                    sb.Append(" [").Append(string.Join("; ", tags)).Append(']');
                sb.Append('\n');
                foreach (var child in objects.Where(c => c[2] == o[1]))
                    write(child, depth + 1);
            }
            write(objects[0], 0);
            return sb.ToString();
        }
    }
}
