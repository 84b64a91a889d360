// Stand-in for Revit's API (RevitAPI.dll): the custom export walk over a 3D view, as far as the
// ZenleNia add-in uses it. Only element and link callbacks are made; no geometry is sent.
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Drives an IExportContext through a view in a fixed order: Start, OnViewBegin, then for each
    /// drawn element either an OnElementBegin and OnElementEnd pair or an OnLinkBegin and OnLinkEnd
    /// bracket around the linked document's elements, then OnViewEnd and Finish. Unlike Revit,
    /// IsCanceled is never polled, a Skip answer from OnViewBegin or OnElementBegin changes
    /// nothing, and IncludeGeometricObjects and ShouldStopOnError have no effect.
    /// </summary>
    public enum RenderNodeAction
    {
        Proceed,
        Skip
    }

    public class RenderNode
    {
    }

    public class ViewNode : RenderNode
    {
    }

    public class InstanceNode : RenderNode
    {
    }

    public class LightNode : RenderNode
    {
    }

    public class MaterialNode : RenderNode
    {
    }

    public class PolymeshTopology
    {
    }

    public class RPCNode : RenderNode
    {
    }

    public class LinkNode : InstanceNode
    {
        private readonly Document document;

        internal LinkNode(Document document)
        {
            this.document = document;
        }

        public Document GetDocument()
        {
            return document;
        }
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
        void OnRPC(RPCNode node);
    }

    public class CustomExporter
    {
        private readonly Document document;
        private readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            this.context = context;
        }

        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; }

        /// <summary>
        /// Walks the elements drawn in the view, leaving out those hidden in it, and walks into
        /// each visible link, whose elements are all drawn.
        /// </summary>
        public void Export(View3D view)
        {
            if (!context.Start())
                return;
            context.OnViewBegin(new ViewNode());
            foreach (var elem in drawn(document).Where(e => !view.HiddenElementIds.Contains(e.Id)))
            {
                var link = elem as RevitLinkInstance;
                if (link == null)
                {
                    visit(elem);
                    continue;
                }
                var node = new LinkNode(link.GetLinkDocument());
                if (context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                {
                    foreach (var linked in drawn(node.GetDocument()))
                        visit(linked);
                }
                context.OnLinkEnd(node);
            }
            context.OnViewEnd(view.Id);
            context.Finish();
        }

        private static System.Collections.Generic.IEnumerable<Element> drawn(Document doc)
        {
            return doc.Elements.Where(e => !(e is ElementType || e is Material || e is View || e is GraphicsStyle));
        }

        private void visit(Element elem)
        {
            context.OnElementBegin(elem.Id);
            context.OnElementEnd(elem.Id);
        }
    }
}
