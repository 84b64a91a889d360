using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZenleNia
{
    class Exporter_Solid
    {
        /// <summary>
        /// Exports a solid object.  These are found in element geometry graphs or symbol geometry graphs as Instance geometry
        /// </summary>
        internal static void Go(string elementName, int objectNum, List<Guid> nodeIdList, Autodesk.Revit.DB.Element elem, Autodesk.Revit.DB.Solid solid, Transform t, bool useMaterialTag)
        {
            string subName = elementName + "|Solid-" + objectNum.ToString();
            var exporter = ExportRevitToM6.exporter;
            // Piping takes its colour from the graphics style even when a material exists.
            bool bIsPiping = CategoryHelper.IsPiping(elem.Category);

            //Can there be zero faces?
            int faceCount = solid.Faces.Size;
            // Solids with no faces are skipped, except for walls: a curtain wall becomes an empty
            // group node, and any other wall is logged and passed on to the face loop, which adds
            // nothing.
            if (faceCount == 0)
            {
                // if this is a CurtainWall we need to export new nodes for each curtain Panel directly under root Element Node otherwise
                // we only need a single pass where all "face" results are unified into a single Node
                if (elem is Wall)
                {
                    var wall = (Wall)elem;
                    if (WallKind.Curtain.Equals(wall.WallType.Kind))
                    {
                        // we expect the solid where faceCount == 0 to be a host wall
                        // let's export with children.  Child Guids will be stored and ID of Host Wall will be
                        // registered with CurtainWallHelper
                        Guid nodeId = exporter.MakeGuidFromText(elem.UniqueId + subName + "hostwallgroup");
                        exporter.CreateObject(nodeId, subName);

                        nodeIdList.Add(nodeId);

                        // The group is registered by element id so the curtain panels can later be
                        // placed under this host wall node.
                        CurtainWallHelper.RegisterHostWallGroup(elem.Id.IntegerValue, nodeId);

                        var matlIds = wall.GetMaterialIds(false);

                        if (matlIds != null)
                        {
                            ExportRevitToM6.ExportNodeColor(elem, matlIds, nodeId);
                        }

                        return;
                    }
                    else
                    {
                        exporter.LogWarning("Solid w/ 0 faces is Wall, but not CurtainWall");
                    }
                }
                else
                {
                    return;
                }
            }

            //Compute transformation matricies to account for the lack of symmetry between the renderer and Revit.
            Matrix mat = ExportRevitToM6.ConvertTransform(t, out Vector3 scaling);

            // for wall preprocessing
            var sharedMeshDataIds = new List<Guid>();
            var materialNodeIds = new List<Guid>();
            var materialMap = new Dictionary<string, Guid>();
            // Mesh data created during this call; only these are finalized and exported at the
            // end.
            var processedMeshDataIds = new HashSet<Guid>();

            // "Material" object that we will use to access names and colors.
            ElementId lastMaterialElementId = ElementId.InvalidElementId;
            Autodesk.Revit.DB.Material lastmaterial = null;
            foreach (Autodesk.Revit.DB.Face f in solid.Faces)
            {
                Autodesk.Revit.DB.Material material;
                // Material lookups are cached between consecutive faces that have the same
                // material id.
                if (lastMaterialElementId != f.MaterialElementId)
                {
                    lastMaterialElementId = f.MaterialElementId;
                    lastmaterial = elem.Document.GetElement(lastMaterialElementId) as Autodesk.Revit.DB.Material;
                }
                material = lastmaterial;

                //Select on the mesh data name, because all of the objects are mesh data and have the object name set to nullptr.
                // material name "Default Light Source" is skipped
                string meshDataName;
                if (material != null && material.Name != null)
                {
                    meshDataName = material.Name;
                    // Faces whose material name contains "Default Light Source" are left out of
                    // the export.
                    if (meshDataName.Contains("Default Light Source"))
                    {
                        continue;
                    }
                }
                else
                {
                    // Faces with no material are grouped by category name, so they all merge into
                    // one node.
                    meshDataName = elem.Category.Name;
                }

                Guid nodeId;
                Guid meshDataId;
                // One node and one mesh data per material name: later faces with the same material
                // add triangles to the existing mesh.
                if (materialMap.ContainsKey(meshDataName))
                {
                    nodeId = materialMap[meshDataName];

                    meshDataId = exporter.GetObjectMesh(nodeId);

                    // Inside an instance, mesh data that already belongs to the shared list is not
                    // filled again.
                    if (InstanceManager.InstanceActive)
                    {
                        // sometimes Revit returns invalid faces given a solid.
                        if (Guid.Empty == meshDataId)
                        {
                            continue;
                        }

                        var meshGuids = InstanceManager.GetMeshGuidList();
                        if (meshGuids != null && meshGuids.Contains(meshDataId))
                        {
                            continue;
                        }
                    }
                }
                else
                {
                    nodeId = exporter.MakeGuidFromText(elem.UniqueId + subName + meshDataName); // ensure name is unique for solid
                    exporter.CreateObject(nodeId, meshDataName);

                    if(useMaterialTag)
                    exporter.AddTagToObject(ExportRevitToM6.TAG_MATERIALNAME_CAD, meshDataName, nodeId);


                    materialMap[meshDataName] = nodeId;
                    materialNodeIds.Add(nodeId);
                    if (material != null && !bIsPiping)
                    {
                        ExportRevitToM6.ExportNodeColor(elem, nodeId, material, meshDataName); // Apply color to our object
                    }
                    else
                    {
                        ExportRevitToM6.ExportNodeColor(elem, nodeId, f.GraphicsStyleId, elem.Category.Name);
                    }

                    if (InstanceManager.InstanceActive)
                    {
                        Guid sharedId = InstanceManager.GetMeshInstance();

                        // check if InstanceMesh exists for the symbol on another iteration
                        // if meshDataId has already been made for this symbol, let's reuse it
                        if (!sharedId.Equals(Guid.Empty))
                        {
                            // A shared mesh from an earlier occurrence of the symbol is reused,
                            // and no triangles are added for this face.
                            exporter.SetObjectWithMesh(nodeId, sharedId);
                            continue;
                        }

                        // prepare to create mesh data for every symbol
                        // AND create new "share instance" so it will be
                        // instanced for the remaining times that this DWG is referenced
                        string concat = InstanceManager.InstanceSymbolElement.Id + InstanceManager.InstanceSymbolElement.UniqueId + meshDataName + InstanceManager.InstanceSubMeshIndex;
                        meshDataId = exporter.MakeGuidFromText(concat);
                        sharedMeshDataIds.Add(meshDataId);
                    }
                    else
                    {
                        meshDataId = exporter.MakeGuidFromText(elem.UniqueId + subName + meshDataName + "meshdata");
                    }

                    processedMeshDataIds.Add(meshDataId); // only need to calc transforms if the mesh was reset
                    exporter.SetObjectWithMesh(nodeId, meshDataId);
                }

                // Faces that fail to triangulate are logged, and their node stays without
                // triangles.
                Autodesk.Revit.DB.Mesh mesh = f.Triangulate();

                if (mesh != null)
                {
                    if (f is PlanarFace)
                        Exporter_Mesh.exportPlanarMesh(mesh, meshDataId, scaling);
                    else
                        Exporter_Mesh.exportMesh(mesh, meshDataId, scaling);
                }
                else
                {
                    exporter.LogInfo(subName + " has no mesh for face material " + meshDataName);
                }
            }

            // Postprocessing for Walls            
            #region ROTATION fixing
            if (elem is Wall)
            {
                var wall = (Wall)elem;

                // Any failure while correcting rotation is ignored, and the faces keep their
                // original geometry.
                try
                {
                    var Orientation = wall.Orientation;
                    var yaw = Vector3.vector2DtoRadians(Orientation.X, Orientation.Y);

                    // we want to unwind any x-y rotation that is being applied now that we have all faces
                    Matrix invRotMat = Matrix.CreateRotationZ(-yaw);

                    Matrix rotMat = Matrix.CreateRotationZ(yaw);

                    HashSet<Guid> processedIds = new HashSet<Guid>();

                    // fix the rotation for all 'faces' that are part of the Wall by applying the inverse rotation
                    foreach (var nodeId in materialNodeIds)
                    {
                        var objMeshGuid = exporter.GetObjectMesh(nodeId);
                        // This replaces the node transform, and mat is concatenated onto it
                        // further down.
                        exporter.SetObjectTransform(nodeId, rotMat);

                        if (processedIds.Contains(objMeshGuid)) // make sure we don't inverse the sweep twice as some preprocesser findings may share meshes
                        {
                            continue;
                        }

                        exporter.TransformVertices(objMeshGuid, invRotMat);
                        processedIds.Add(objMeshGuid);
                    }
                }
                catch (Exception)
                {
                }
            }
            #endregion

            // Postprocess mesh data, registering shared instances
            foreach (var nodeId in materialNodeIds)
            {
                Guid meshDataGuid = exporter.GetObjectMesh(nodeId);
                // Each mesh data is exported and registered once, even when several nodes point to
                // it.
                if (processedMeshDataIds.Contains(meshDataGuid))
                {
                    processedMeshDataIds.Remove(meshDataGuid);
                    if (sharedMeshDataIds.Contains(meshDataGuid))
                        InstanceManager.AddShareInstance(meshDataGuid);
                    exporter.ExportMesh(meshDataGuid); // apply final transformations to mesh data
                }
            }                

            // Generic postprocessing to group material nodes if necessary
            if (materialNodeIds.Count == 1)
            {
                exporter.PostConcatObjectTransform(materialNodeIds[0], mat);
                nodeIdList.Add(materialNodeIds[0]);
            }
            else if (materialNodeIds.Count > 1)
            {
                Guid nodeId = exporter.MakeGuidFromText(elem.UniqueId + subName + "group"); // ensure name is unique for solid
                exporter.CreateObject(nodeId, subName);
                exporter.SetObjectTransform(nodeId, mat);

                foreach (var childId in materialNodeIds)
                    exporter.AddObjectToParent(childId, nodeId);

                nodeIdList.Add(nodeId);
            }
        }
    }
}
