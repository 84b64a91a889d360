/*
 * Collects the elements visible in a 3D view, grouped by level, while Revit's CustomExporter walks
 * the view. OnElementBegin drops elements without a category, legend and detail items, types and
 * elements without geometry. It files the rest under their level name along with that level's
 * info, and returns Skip so the walk never descends into geometry. Linked documents get their own
 * collections: OnLinkBegin and OnLinkEnd swap the current collections in and out of maps keyed by
 * document file name, and Finish stores the main document's result. Callers read the maps through
 * the public properties after the walk.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Windows.Forms;
using Autodesk.Revit.DB.Structure;
using System.IO;

namespace ZenleNia
{
    partial class RevitVisibilityContext : IExportContext
    {
        /// <summary>
        /// Element lists per level name for the document being visited now. They are swapped out
        /// whenever a link is entered or left.
        /// </summary>
        public Dictionary<string, List<Element>> currentLevelKeeper { get; private set; }
        public Dictionary<string, LevelInfo> currentLevelInfoMap { get; private set; }
        /// <summary>
        /// The outer key is the document file name without its folder, so two documents with the
        /// same file name share one entry.
        /// </summary>
        public Dictionary<string, Dictionary <string, List<Element>>> LevelKeeperMap { get; private set; }
        public Dictionary<string, Dictionary<string, LevelInfo>> LevelInfoMapMap { get; private set; }

        private Document mainDoc;
        private Document currentDoc;

        /// <summary>
        /// Fine detail level, used only to check whether an element has any geometry.
        /// </summary>
        private Options opt;

        public RevitVisibilityContext(Document doc)
        {
            this.mainDoc = doc;
            this.currentDoc = doc;

            currentLevelKeeper = new Dictionary<string, List<Element>>();
            currentLevelInfoMap = new Dictionary<string, LevelInfo>();
            LevelKeeperMap = new Dictionary<string, Dictionary<string, List<Element>>>();
            LevelInfoMapMap = new Dictionary<string, Dictionary<string, LevelInfo>>();

            this.opt = this.mainDoc.Application.Create.NewGeometryOptions();
            this.opt.DetailLevel = ViewDetailLevel.Fine;
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            Element elem = currentDoc.GetElement(elementId);
            Category category = elem.Category;

            // Elements without a category are logged and skipped, and import instances also show a
            // message box to the user.
            if (category == null)
            {
                string elemDesp = elem.Name + " (element Id " + elem.Id.IntegerValue + ")";
                if (elem is ImportInstance)
                {
                    string invalidLinkMessage = "This Revit file contains an invalid import instance: " + elemDesp;
                    System.Windows.Forms.MessageBox.Show(invalidLinkMessage + "\nThis instance element will be skipped during export.", "ElraLia Exporter");
                }
                ExportRevitToM6.exporter.LogError("skipping: " + elemDesp + " - has null Category");
                return RenderNodeAction.Skip;
            }
            string catName = category.Id.IntegerValue.ToString();

            if (catName == "-2001352") // OST_VolumeOfInterest
            {
                return RenderNodeAction.Proceed;
            }

            if (category == null || CategoryHelper.IsLegendComponent(category) || CategoryHelper.IsDetailComponent(category))
            {
                // We can't tell where legends or detail items are supposed to be visible, so we don't export them.
                return RenderNodeAction.Skip;
            }

            if (elem is ElementType)
            {
                // Don't include "types" items, since they're always invisible in the view
                return RenderNodeAction.Skip;
            }

            IEnumerable<GeometryObject> geomObjs;
            if (!RevitElementHelper.GetElemGeometryObjects(elem, opt, out geomObjs))
            {
                // If this Element has no geometry, then keep it out.
                return RenderNodeAction.Skip;
            }

            // The level name is the grouping key. The first element seen on a level also stores
            // that level's info, and later elements on that level reuse it.
            LevelInfo levelInfo = RevitElementHelper.GetLevelInfo(elem);

            if (currentLevelKeeper.ContainsKey(levelInfo.Name))
            {
                // Contains is a linear scan that keeps an element from being listed twice on the
                // same level.
                if (!currentLevelKeeper[levelInfo.Name].Contains(elem))
                    currentLevelKeeper[levelInfo.Name].Add(elem);
            }
            else
            {
                currentLevelKeeper.Add(levelInfo.Name, new List<Element> { elem });
                currentLevelInfoMap.Add(levelInfo.Name, levelInfo);
            }

            //Include reinforcement bars.
            if(elem is Autodesk.Revit.DB.Structure.AreaReinforcement || elem is Autodesk.Revit.DB.Structure.PathReinforcement)
                currentLevelKeeper[levelInfo.Name].AddRange(RevitElementHelper.GetRebars(elem));

            // Skip stops the exporter from visiting this element's geometry, since only membership
            // is recorded.
            return RenderNodeAction.Skip;
        }

        /// <summary>
        /// Runs while currentDoc is still the main document. Its collections are saved so OnLinkEnd
        /// can restore them, and a link seen before under the same file name resumes its earlier
        /// collections. Proceed makes the walk enter the link's elements.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Save what we have collected on the main thread before the doc is changed to a linked one so that we can add back later.
            string mainDocName = Path.GetFileName(currentDoc.PathName);

            if (LevelKeeperMap.ContainsKey(mainDocName))
            {
                LevelKeeperMap[mainDocName] = currentLevelKeeper;
                LevelInfoMapMap[mainDocName] = currentLevelInfoMap;
            }
            else
            {
                LevelKeeperMap.Add(mainDocName, currentLevelKeeper);
                LevelInfoMapMap.Add(mainDocName, currentLevelInfoMap);
            }

            Document linkDoc = node.GetDocument();
            currentDoc = linkDoc;

            string linkDocName = Path.GetFileName(currentDoc.PathName);
            if (LevelKeeperMap.ContainsKey(linkDocName))
            {
                currentLevelKeeper = LevelKeeperMap[linkDocName];
                currentLevelInfoMap = LevelInfoMapMap[linkDocName];
            }
            else
            {
                currentLevelKeeper = new Dictionary<string, List<Element>>();
                currentLevelInfoMap = new Dictionary<string, LevelInfo>();
            }
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Stores the link's collections and always switches back to the main document, whose entry
        /// must already exist from OnLinkBegin. After a link nested inside another link ends,
        /// currentDoc is the main document, not the outer link.
        /// </summary>
        public void OnLinkEnd(LinkNode node)
        {
            string linkDocName = Path.GetFileName(currentDoc.PathName);

            if (LevelKeeperMap.ContainsKey(linkDocName))
            {
                LevelKeeperMap[linkDocName] = currentLevelKeeper;
                LevelInfoMapMap[linkDocName] = currentLevelInfoMap;
            }
            else
            {
                LevelKeeperMap.Add(linkDocName, currentLevelKeeper);
                LevelInfoMapMap.Add(linkDocName, currentLevelInfoMap);
            }

            currentDoc = mainDoc;
            string mainDocName = Path.GetFileName(currentDoc.PathName);

            currentLevelKeeper = LevelKeeperMap[mainDocName];
            currentLevelInfoMap = LevelInfoMapMap[mainDocName];
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        /// <summary>
        /// Writes the collections under the name of currentDoc, which is expected to be the main
        /// document once the walk ends.
        /// </summary>
        public void Finish()
        {
            string mainDocName = Path.GetFileName(currentDoc.PathName);
            LevelKeeperMap[mainDocName] = currentLevelKeeper;
            LevelInfoMapMap[mainDocName] = currentLevelInfoMap;
        }

        public bool Start()
        {
            return true;
        }

        /// <summary>
        /// The walk is never cancelled from this side.
        /// </summary>
        public bool IsCanceled()
        {
            return false;
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        /// <summary>
        /// Instance contents are not visited; elements are recorded only in OnElementBegin.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnMaterial(MaterialNode node)
        {
        }

        public void OnPolymesh(PolymeshTopology node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }
    }
}
