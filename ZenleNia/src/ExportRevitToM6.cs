using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZenleNia
{
    /// <summary>
    /// Exports the active Revit document and the documents linked into it as ElraLia model streams.
    /// ExportCommand sets uiApplication and exporter before any other member runs.
    /// </summary>
    class ExportRevitToM6
    {
        public static UIApplication uiApplication;
        public static RALDEVANModelExporter exporter;
        public static bool isExportSelected;
        public static bool exportlines;
        public static int planarMeshCount;
        public static int nonplanarMeshCount;
        public static readonly string TAG_MATERIALNAME_CAD = tagName(EnumDefaultTag.Material);

        /// <summary>
        /// Numbers the geometry objects of the element being exported, on through the nested calls
        /// made for its instances, so that the ids made from these numbers never collide.
        /// </summary>
        private static int objectNum;

        private static Document mainDoc
        {
            get { return uiApplication.ActiveUIDocument.Document; }
        }

        /// <summary>
        /// The active document and each document linked into it, keyed by document. Coordinates
        /// are sent in Revit's internal unit, feet.
        /// </summary>
        internal static Dictionary<Document, ExportFileInfo> GetExportFiles()
        {
            var docs = new List<Document> { mainDoc };
            docs.AddRange(new FilteredElementCollector(mainDoc).OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>().Select(link => link.GetLinkDocument()).Where(doc => doc != null));

            var exportFiles = new Dictionary<Document, ExportFileInfo>();
            foreach (var doc in docs.DistinctBy(doc => doc.PathName))
            {
                exportFiles.Add(doc, new ExportFileInfo
                {
                    SourceFile = doc.PathName,
                    SourceFingerprint = exporter.MakeGuidFromText(doc.PathName),
                    SourceUnits = "ft"
                });
            }
            return exportFiles;
        }

        /// <summary>
        /// The counts of the meshes written start again for this export.
        /// </summary>
        internal static void PrepareMainDocForExport()
        {
            planarMeshCount = 0;
            nonplanarMeshCount = 0;
        }

        /// <summary>
        /// Category name to the names of the parameters that the document's elements of that
        /// category carry.
        /// </summary>
        internal static void AddParamsToExportFileInfo(Document doc, ExportFileInfo ef)
        {
            ef.ParamNames = new Dictionary<string, HashSet<string>>();
            foreach (Element elem in new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.Category != null))
            {
                foreach (Parameter p in elem.Parameters)
                {
                    HashSet<string> names;
                    if (!ef.ParamNames.TryGetValue(elem.Category.Name, out names))
                        ef.ParamNames.Add(elem.Category.Name, names = new HashSet<string>());
                    names.Add(p.Definition.Name);
                }
            }
        }

        /// <summary>
        /// A file that exports only what is visible needs the active view to be a 3D view, since
        /// the visibility walk finds nothing in any other view.
        /// </summary>
        internal static bool CheckIfRevitViewSettingOkay(List<string> exportFileIDs)
        {
            if (mainDoc.ActiveView is View3D || !exportFileIDs.Any(id => exporter.GetExportVisibilitySetting(id) == 1))
                return true;

            MessageBox.Show("Some of the selected files export only the elements visible in the view. Please switch to a 3D view and try again.", "ElraLia Exporter");
            return false;
        }

        /// <summary>
        /// Exports each document in a transaction of its own: its levels as group nodes under the
        /// model in order of elevation, each element's node under its level. Stops, and aborts the
        /// transaction, when the user stops.
        /// </summary>
        internal static void StartExporting(Dictionary<Document, string> docs)
        {
            Dictionary<string, Dictionary<string, List<Element>>> visibleElements = null;
            Dictionary<string, Dictionary<string, LevelInfo>> visibleLevels = null;
            Options opt = uiApplication.Application.Create.NewGeometryOptions();
            opt.DetailLevel = ViewDetailLevel.Fine;

            foreach (var kvp in docs)
            {
                Document doc = kvp.Key;
                string sourceFile = kvp.Value;
                InstanceManager.Reset();
                CurtainWallHelper.Reset();
                CategoryHelper.Init(doc);
                exportlines = exporter.GetExportLinesSetting(sourceFile);

                // Level name to its elements, and to its LevelInfo.
                var levelKeeper = new Dictionary<string, List<Element>>();
                var levelInfoMap = new Dictionary<string, LevelInfo>();
                if (exporter.GetExportVisibilitySetting(sourceFile) == 1)
                {
                    if (visibleElements == null)
                        visibleElements = RevitVisibilityHelper.GetLevelKeeperMap(mainDoc, ref visibleLevels);
                    string fileName = Path.GetFileName(doc.PathName);
                    if (visibleElements.ContainsKey(fileName))
                    {
                        levelKeeper = visibleElements[fileName];
                        levelInfoMap = visibleLevels[fileName];
                    }
                }
                else
                {
                    foreach (Element elem in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                    {
                        IEnumerable<GeometryObject> unused;
                        if (elem.Category == null || !RevitElementHelper.GetElemGeometryObjects(elem, opt, out unused))
                            continue;
                        LevelInfo levelInfo = RevitElementHelper.GetLevelInfo(elem);
                        if (!levelKeeper.ContainsKey(levelInfo.Name))
                        {
                            levelKeeper.Add(levelInfo.Name, new List<Element>());
                            levelInfoMap.Add(levelInfo.Name, levelInfo);
                        }
                        levelKeeper[levelInfo.Name].Add(elem);
                    }
                }

                if (!exporter.OpenTransaction(sourceFile))
                    continue;
                exporter.SetSourceSiteTransform(ConvertTransform(siteTransform(doc), out _));
                exporter.UpdateProgressLabel(sourceFile, "Exporting " + Path.GetFileName(sourceFile));

                var selected = uiApplication.ActiveUIDocument.Selection.GetElementIds();
                int count = 0, endCount = levelKeeper.Values.Sum(l => l.Count);
                var panels = new Dictionary<Guid, int>();
                foreach (LevelInfo levelInfo in levelInfoMap.Values.OrderBy(l => l.Elevation))
                {
                    foreach (Element elem in levelKeeper[levelInfo.Name])
                    {
                        if (exporter.IsStopped())
                        {
                            exporter.AbortTransaction();
                            return;
                        }
                        exporter.UpdateProgress(sourceFile, ++count, endCount);

                        IEnumerable<GeometryObject> geometryObjects;
                        if ((isExportSelected && !(doc == mainDoc && selected.Contains(elem.Id)))
                            || CategoryHelper.IgnoredCategories.Contains(elem.Category.Name)
                            || !RevitElementHelper.GetElemGeometryObjects(elem, opt, out geometryObjects))
                            continue;
                        if (geometryObjects.All(g => g is Curve) && !CategoryHelper.IsGrid(elem.Category)
                            && !CategoryHelper.IsSupportedCategoryForLines(elem.Category))
                            continue;

                        Guid nodeId = exportElement(elem, geometryObjects, Transform.Identity);
                        if (Guid.Empty == nodeId)
                            continue;
                        if (Guid.Empty == levelInfo.RaldevanNodeId)
                            addLevelNode(levelInfo, sourceFile);
                        exporter.AddObjectToParent(nodeId, levelInfo.RaldevanNodeId);
                        exporter.SetObjectSourceIntegerAndUniqueIds(nodeId, elem.Id.IntegerValue, elem.UniqueId);

                        string nameOverride = parameterString(elem, RALDEVANParameterHelper.PARAMETER_NAME_NAME_OVERRIDE);
                        if (!string.IsNullOrEmpty(nameOverride))
                            exporter.RenameObject(nodeId, nameOverride);
                        addTags(elem, nodeId);
                        if (exporter.IsPropertyCategorySelected(elem.Category.Name))
                        {
                            foreach (Parameter p in elem.Parameters)
                                exporter.AddObjectProperty(nodeId, elem.Category.Name, p.Definition.Name, RevitParameterHelper.GetParameterValueString(p, elem));
                        }

                        var panel = elem as FamilyInstance;
                        if (panel != null && panel.Host != null && CategoryHelper.IsCurtainWallPanel(elem.Category))
                            panels.Add(nodeId, panel.Host.Id.IntegerValue);
                    }
                }

                // Panels move under their wall's group once every wall has been exported.
                foreach (var panel in panels)
                {
                    Guid wallGroup = CurtainWallHelper.LookupHostWallGroup(panel.Value);
                    if (Guid.Empty != wallGroup)
                        exporter.AddObjectToParent(panel.Key, wallGroup);
                }

                exporter.CommitTransaction();
            }
        }

        /// <summary>
        /// A level's node is made when the first of its elements is exported; its id and source
        /// come from the LevelInfo, and a real level is also sent as a grid level.
        /// </summary>
        private static void addLevelNode(LevelInfo levelInfo, string sourceFile)
        {
            levelInfo.RaldevanNodeId = exporter.MakeGuidFromText(sourceFile + "|Level|" + (levelInfo.RevitUniqueId ?? levelInfo.Name));
            exporter.CreateObject(levelInfo.RaldevanNodeId, levelInfo.Name);
            exporter.AddObjectToParent(levelInfo.RaldevanNodeId, exporter.GetModelId());
            if (levelInfo.RevitUniqueId != null)
            {
                exporter.SetObjectSourceIntegerAndUniqueIds(levelInfo.RaldevanNodeId, 0, levelInfo.RevitUniqueId);
                exporter.AddGridLevel(levelInfo.Name, levelInfo.Elevation);
            }
        }

        private static void addTags(Element elem, Guid nodeId)
        {
            PhysicalType physicalType;
            if (elem is Wall)
                DataExtractor_Wall.Extract((Wall)elem, nodeId, out physicalType);
            else if (CategoryHelper.IsStairs(elem.Category) || CategoryHelper.IsRailings(elem.Category))
                DataExtractor_StairsAndRailings.Extract(elem, nodeId, out physicalType);
            else
            {
                if (elem is Floor)
                    DataExtractor_Floor.Extract((Floor)elem, nodeId);
                physicalType = CategoryHelper.GetPhysicalType(elem);
            }
            exporter.AddTagToObject(tagName(EnumDefaultTag.Physical), physicalType.ToString(), nodeId);
            exporter.AddTagToObject(tagName(EnumDefaultTag.RevitFamily), RevitSystemFamilyHelper.CreateTagString(elem), nodeId);

            string function = RevitSystemFamilyHelper.CreateFunctionTagString(elem);
            if (function != null)
                exporter.AddTagToObject(tagName(EnumDefaultTag.RevitFunction), function, nodeId);

            string userTag = parameterString(elem, RALDEVANParameterHelper.PARAMETER_NAME_USER_TAG_VALUE);
            if (!string.IsNullOrEmpty(userTag))
                exporter.AddTagToObject(RALDEVANParameterHelper.PARAMETER_NAME_USER_TAG_VALUE, userTag, nodeId);
        }

        private static string parameterString(Element elem, string name)
        {
            Parameter p = elem.LookupParameter(name);
            return p == null ? null : p.AsString();
        }

        private static string tagName(EnumDefaultTag tag)
        {
            var field = typeof(EnumDefaultTag).GetField(tag.ToString());
            return ((DescriptionAttribute)field.GetCustomAttributes(typeof(DescriptionAttribute), false)[0]).Description;
        }

        /// <summary>
        /// Where the document sits in the main model: identity for the main document, the link
        /// instance's transform for a linked one.
        /// </summary>
        private static Transform siteTransform(Document doc)
        {
            var link = new FilteredElementCollector(mainDoc).OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>().FirstOrDefault(l => l.GetLinkDocument() == doc);
            return link == null ? Transform.Identity : link.GetTotalTransform();
        }

        /// <summary>
        /// Exports the geometry objects of an element, placed by transform, and groups the nodes
        /// they make under one node. Guid.Empty when nothing was exported.
        /// </summary>
        internal static Guid exportElement(Element elem, IEnumerable<GeometryObject> geometryObjects, Transform transform)
        {
            bool useMaterialTag = true;
            if (InstanceManager.InstanceStateStackCount == 0)
                objectNum = 0;
            Guid nodeId = exporter.MakeGuidFromText(elem.UniqueId + "|Element-" + objectNum++);

            var nodeIdList = new List<Guid>();
            foreach (GeometryObject obj in geometryObjects)
            {
                int num = objectNum++;
                if (obj is Solid)
                    Exporter_Solid.Go(elem.Name, num, nodeIdList, elem, (Solid)obj, transform, useMaterialTag);
                else if (obj is Mesh)
                    Exporter_Mesh.Go(elem.Name, num, nodeIdList, elem, (Mesh)obj, transform, useMaterialTag);
                else if (obj is Curve)
                    Exporter_Curve.Go(elem.Name, num, nodeIdList, elem, (Curve)obj, transform);
                else if (obj is GeometryInstance)
                    Exporter_Instance.Go(elem, elem.Name, num, nodeIdList, (GeometryInstance)obj, transform);
            }
            if (nodeIdList.Count == 0)
                return Guid.Empty;

            exporter.CreateObject(nodeId, elem.Name);
            foreach (var childId in nodeIdList)
                exporter.AddObjectToParent(childId, nodeId);
            return nodeId;
        }

        /// <summary>
        /// Splits t into a matrix with no scale of its own and a per-axis scaling that the exporters
        /// multiply into the points: the matrix applied to a scaled point gives t applied to the
        /// point. The scaling holds only the lengths of the axes, so a mirror stays in the matrix and
        /// goes with each instance's node, not with the points that instances of a symbol share.
        /// </summary>
        internal static Matrix ConvertTransform(Transform t, out Vector3 scaling)
        {
            double sx = t.BasisX.GetLength();
            double sy = t.BasisY.GetLength();
            double sz = t.BasisZ.GetLength();
            scaling = new Vector3(sx, sy, sz);
            return new Matrix(new double[]
            {
                t.BasisX.X / sx, t.BasisX.Y / sx, t.BasisX.Z / sx, 0,
                t.BasisY.X / sy, t.BasisY.Y / sy, t.BasisY.Z / sy, 0,
                t.BasisZ.X / sz, t.BasisZ.Y / sz, t.BasisZ.Z / sz, 0,
                t.Origin.X, t.Origin.Y, t.Origin.Z, 1
            });
        }

        /// <summary>
        /// Colours the node from the first of the materials that exists.
        /// </summary>
        internal static void ExportNodeColor(Element elem, ICollection<ElementId> materialIds, Guid nodeId)
        {
            var material = materialIds.Select(id => elem.Document.GetElement(id)).OfType<Material>().FirstOrDefault();
            if (material != null)
                ExportNodeColor(elem, nodeId, material, material.Name);
        }

        /// <summary>
        /// Colours the node from the material, or from the element's category when there is none.
        /// </summary>
        internal static void ExportNodeColor(Element elem, ElementId materialId, Guid nodeId)
        {
            var material = elem.Document.GetElement(materialId) as Material;
            if (material != null)
                ExportNodeColor(elem, nodeId, material, material.Name);
            else
                ExportNodeColor(elem, nodeId, ElementId.InvalidElementId, elem.Category.Name);
        }

        /// <summary>
        /// Colours the node from the category of the graphics style, or of the element when the
        /// style is missing: its material when it has one, else its line colour. A null name takes
        /// the material's or the category's.
        /// </summary>
        internal static void ExportNodeColor(Element elem, Guid nodeId, ElementId graphicsStyleId, string name)
        {
            var style = elem.Document.GetElement(graphicsStyleId) as GraphicsStyle;
            Category category = style != null ? style.GraphicsStyleCategory : elem.Category;
            if (category.Material != null)
                ExportNodeColor(elem, nodeId, category.Material, name ?? category.Material.Name);
            else
                exportColor(nodeId, new RevitMaterial(name ?? category.Name, category.LineColor, 0));
        }

        internal static void ExportNodeColor(Element elem, Guid nodeId, Material material, string name)
        {
            // Revit gives transparency in percent; RevitMaterial takes it from 0 to 255.
            exportColor(nodeId, new RevitMaterial(name, material.Color, material.Transparency * 255 / 100));
        }

        private static void exportColor(Guid nodeId, RevitMaterial material)
        {
            exporter.SetObjectColor(nodeId, material.Color);
            exporter.SetColorName(material.Color, material.Name);
        }
    }
}
