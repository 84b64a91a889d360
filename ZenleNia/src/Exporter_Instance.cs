using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace ZenleNia
{
    class Exporter_Instance
    {
        /// <summary>
        /// Exports an instance context.  Instances should be provided to this function one at a time
        /// as when exporting instance, instance.transform and instance.symbol should be used when
        /// recursively exporting the symbol geometry.
        /// </summary>
        internal static void Go(Autodesk.Revit.DB.Element elem, string elementName, int objectNum, List<Guid> nodeIdList, GeometryInstance instance, Transform t)
        {
            // A missing symbol geometry is logged and the instance is skipped.
            GeometryElement sgeo = instance.SymbolGeometry;

            if (sgeo == null)
            {
                ExportRevitToM6.exporter.LogWarning("Exporter_Instance.Go() instance.SymbolGeometry is null for " + elementName);
            }
            else
            {
                // Instances with no symbol or with empty symbol geometry produce nothing, and
                // InstanceManager is never opened for them.
                if (instance.Symbol == null || !sgeo.GetEnumerator().MoveNext())
                    return;

                // Open and Close must pair up around exportElement so solids exported inside see
                // this symbol as the active instance for mesh sharing.
                InstanceManager.Open(instance.Symbol);

                // The outer transform is applied after the instance transform, so nested instances
                // compose down the hierarchy.
                Transform T = t.Multiply(instance.Transform);

                Guid childNodeId = ExportRevitToM6.exportElement(elem, sgeo, T);
                if (Guid.Empty != childNodeId)
                    nodeIdList.Add(childNodeId);

                // Close is keyed by the symbol's UniqueId; if exportElement throws, this line
                // never runs.
                InstanceManager.Close(instance.Symbol.UniqueId);
            }
        }
    }
}
