using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;

namespace ZenleNia
{
    class Exporter_Curve
    {
        /// <summary>
        /// Adds at most one node per curve to nodeList; nothing is added when processCurve produces
        /// no node, as for grids or when line export is off.
        /// </summary>
        internal static void Go(string elementName, int objectNum, List<Guid> nodeList, Autodesk.Revit.DB.Element elem, Autodesk.Revit.DB.Curve curve, Transform t)
        {
            var exporter = ExportRevitToM6.exporter;
            string nodeName = elementName + "|Curve-" + objectNum.ToString();            
            
            Guid nodeId = processCurve(elem, curve, nodeName, t);
            if (Guid.Empty == nodeId)
                return;

            // check for child nodes being created by processCurve()
            var childNodes = exporter.GetChildren(nodeId);
            // A curve node that already has children gets a separate grouping node, so the caller
            // always receives one node for the curve.
            if (childNodes.Count > 0)
            {
                // we need to create a grouping node b/c processCurve() created a node with children
                var curveName = exporter.GetObjectName(nodeId);
                // This is the same text processCurve hashes for model curves, so for those the
                // group gets the same identifier as the node it regroups.
                nodeId = exporter.MakeGuidFromText(elem.UniqueId + nodeName); // ensure identifer is unique for curve
                exporter.CreateObject(nodeId, curveName); // clone the name of the node having the children

                foreach (var id in childNodes)
                {
                    exporter.AddObjectToParent(id, nodeId);
                }
            }

            nodeList.Add(nodeId);
        }

        /// <summary>
        /// Exports a curve.  These are typically found inside geometry element graph or an instance's symbol element graph
        /// </summary>
        private static Guid processCurve(Autodesk.Revit.DB.Element elem, Curve curve, string nodeName, Transform t)
        {
            var exporter = ExportRevitToM6.exporter;
            // Tessellated points are multiplied by the returned scaling here, so mat must carry no
            // scale of its own or the scale would be applied twice.
            Matrix mat = ExportRevitToM6.ConvertTransform(t, out Vector3 scaling);
            // Default line thickness for curves that are not rebar; rebar replaces it with half
            // the bar diameter.
            double lineThickness = 0.025;
            bool bIsRebar = false;
            Vector3 circleCenter = null;
            int lineCount = 1;
            ICollection<ElementId> allBarMaterialIds = null;

            // For Rebar, we might need to create multiple objects
            if (elem is Rebar)
            {
                bIsRebar = true;
                Rebar rebar = elem as Rebar;
                allBarMaterialIds = rebar.GetMaterialIds(false);

                RebarBendData rebarbentdata = rebar.GetBendData();
                if (null == rebarbentdata)
                    throw new Exception("rebar.GetBendData() is null");
                // A bar diameter of 0.04 gives a line thickness of 0.02.
                lineThickness = rebarbentdata.BarDiameter * 0.5;
                // With one bar position there is no distribution path to read and circleCenter
                // stays null.
                lineCount = rebar.NumberOfBarPositions;
                if (lineCount > 1)
                {
                    Autodesk.Revit.DB.Curve distPath = rebar.GetShapeDrivenAccessor().GetDistributionPath();
                    IList<XYZ> distPathPts = distPath.Tessellate();
                    // Only a straight distribution path is accepted; its tessellation must be
                    // exactly two end points, and anything else throws.
                    if (2 != distPathPts.Count)
                        throw new Exception("Rebar's DistributionPath is not a line");

                    // Takes the second end point of the distribution line, scaled the same way as
                    // the curve points.
                    circleCenter = new Vector3(distPathPts[1].X, distPathPts[1].Y, distPathPts[1].Z) * scaling; // where normal line passes through on the distribution line
                }
            }            
            else if (elem is RebarInSystem)
            {
                bIsRebar = true;
                RebarInSystem rebar = elem as RebarInSystem;
                allBarMaterialIds = rebar.GetMaterialIds(false);

                RebarBendData rebarbentdata = rebar.GetBendData();
                if (null == rebarbentdata)
                    throw new Exception("rebar.GetBendData() is null");
                lineThickness = rebarbentdata.BarDiameter * 0.5;
                lineCount = rebar.NumberOfBarPositions;
                if (lineCount > 1)
                {
                    Autodesk.Revit.DB.Curve distPath = rebar.GetDistributionPath();
                    IList<XYZ> distPathPts = distPath.Tessellate();
                    if (2 != distPathPts.Count)
                        throw new Exception("Rebar's DistributionPath is not a line");

                    circleCenter = new Vector3(distPathPts[1].X, distPathPts[1].Y, distPathPts[1].Z) * scaling; // where normal line passes through on the distribution line
                }
            }

            // convert curve to list of Vector3 objects
            List<Vector3> curvePoints = new List<Vector3>();
            bool bOnSameZ_Floor = true;
            var points = curve.Tessellate();
            // Throws if the tessellation returns no points; every curve is expected to give at
            // least one.
            double z = points[0].Z;
            for (int i = 0; i < points.Count; i++)
            {
                XYZ pt = points[i];
                curvePoints.Add(new Vector3(pt.X, pt.Y, pt.Z) * scaling);
                // Exact comparison, so any difference in Z makes the curve a polyline rather than
                // a flat 2D segment.
                if (pt.Z != z)
                    bOnSameZ_Floor = false;
            }

            // Grids are exposed as a Curve.  However grids may or may not have a GraphicsStyle, so they need special treatment.  Export the curve points as grid lines
            #region Grid lines
            Guid nodeId = Guid.Empty;
            Guid meshDataId = Guid.Empty;

            if (elem is Grid)
            {
                // A curve with n points gives n-1 grid lines; a single point gives none.
                for (int i = 0; i < curvePoints.Count - 1; i++)
                {
                    exporter.AddGridLine(elem.Name, curvePoints[i], curvePoints[i + 1]);
                }
            }
            #endregion
            else if (elem is ModelCurve)
            {
                // Model curves are dropped completely when line export is turned off.
                if (!ExportRevitToM6.exportlines)
                    return Guid.Empty;
                
                nodeId = exporter.MakeGuidFromText(elem.UniqueId + nodeName);
                meshDataId = exporter.MakeGuidFromText(elem.UniqueId + nodeName + "meshdata");
                
                for (int i = 0; i < curvePoints.Count - 1; i++)
                {
                    exporter.AddLine(meshDataId, curvePoints[i], curvePoints[i + 1]);
                }
                
                // allBarMaterialIds is set only for rebar elements, so this colour step runs only
                // for a model curve that is also rebar.
                if (allBarMaterialIds != null)
                {
                    ExportRevitToM6.ExportNodeColor(elem, allBarMaterialIds, nodeId);
                }
            }
            else if (!bIsRebar)
            {
                if (!ExportRevitToM6.exportlines)
                    return Guid.Empty;

                // Create unique identifiers
                if (!bOnSameZ_Floor)
                {
                    nodeId = exporter.MakeGuidFromText(elem.UniqueId + nodeName + "polyline" + 0);
                    meshDataId = exporter.MakeGuidFromText(elem.UniqueId + nodeName + "polyline meshdata");
                }
                else
                {
                    nodeId = exporter.MakeGuidFromText(elem.UniqueId + nodeName + "2Dseg");
                    meshDataId = exporter.MakeGuidFromText(elem.UniqueId + nodeName + "2Dsegmeshdata");
                }

                for (int i = 0; i < curvePoints.Count - 1; i++)
                {
                    exporter.AddLine(meshDataId, curvePoints[i], curvePoints[i + 1]);
                }

                // Colour comes from the curve's graphics style; null is passed as the fourth
                // argument.
                ExportRevitToM6.ExportNodeColor(elem, nodeId, curve.GraphicsStyleId, null);
            }
            else
            {
                // Rebar: a node whose children are cylinders of the bar's radius along the
                // segments of its centerline, under the id that Go gives its group. Only this bar
                // position is placed; the code gives no rule for the others.
                nodeId = exporter.MakeGuidFromText(elem.UniqueId + nodeName);
                exporter.CreateObject(nodeId, nodeName);
                for (int i = 0; i < curvePoints.Count - 1; i++)
                {
                    Guid barId = exporter.MakeGuidFromText(elem.UniqueId + nodeName + "rebar" + i);
                    Guid barMeshId = exporter.MakeGuidFromText(elem.UniqueId + nodeName + "rebar meshdata" + i);
                    exporter.CreateObject(barId, nodeName + "-" + i);
                    exporter.SetObjectTransform(barId, segmentTransform(curvePoints[i], curvePoints[i + 1], out double length));
                    // The group that Go makes carries no transform, so each child carries mat itself.
                    exporter.PostConcatObjectTransform(barId, mat);
                    exporter.CreateCylinder(barMeshId, (float)length, (float)lineThickness, 12);
                    exporter.SetObjectWithMesh(barId, barMeshId);
                    exporter.AddObjectToParent(barId, nodeId);
                    if (allBarMaterialIds != null)
                        ExportRevitToM6.ExportNodeColor(elem, allBarMaterialIds, barId);
                    exporter.ExportMesh(barMeshId);
                }
                return nodeId;
            }

            // Grids never set nodeId here, so no node or mesh is created for them.
            if (Guid.Empty != nodeId)
            {
                exporter.CreateObject(nodeId, nodeName);
                exporter.SetObjectWithMesh(nodeId, meshDataId);
                exporter.SetObjectTransform(nodeId, mat);
                // Mesh data is exported only after the node is created and linked to it.
                exporter.ExportMesh(meshDataId);
            }

            return nodeId;
        }

        /// <summary>
        /// Places a cylinder made along Z from the origin onto the segment from a to b.
        /// </summary>
        private static Matrix segmentTransform(Vector3 a, Vector3 b, out double length)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double zx = dx / length, zy = dy / length, zz = dz / length;
            // X is the cross product of Z and a world axis that is not along the segment.
            double xx = 0, xy = -zz, xz = zy;
            if (Math.Abs(zz) < 0.9)
            {
                xx = -zy;
                xy = zx;
                xz = 0;
            }
            double xl = Math.Sqrt(xx * xx + xy * xy + xz * xz);
            xx /= xl;
            xy /= xl;
            xz /= xl;
            return new Matrix(new double[]
            {
                xx, xy, xz, 0,
                zy * xz - zz * xy, zz * xx - zx * xz, zx * xy - zy * xx, 0,
                zx, zy, zz, 0,
                a.X, a.Y, a.Z, 1
            });
        }
    }
}
