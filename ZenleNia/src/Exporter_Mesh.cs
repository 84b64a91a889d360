using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace ZenleNia
{
    class Exporter_Mesh
    {
        /// <summary>
        /// Exports a mesh object.  These are found as a result of FreeFormElements which do not expose a Solid in their geometry graph
        /// </summary>
        internal static void Go(string elementName, int objectNum, List<Guid> nodeIdList, Autodesk.Revit.DB.Element elem, Autodesk.Revit.DB.Mesh mesh, Transform t, bool useMaterialTag)
        {
            // objectNum keeps sub-meshes of the same element apart, for example "Door|Mesh-2".
            string subName = elementName + "|Mesh-" + objectNum.ToString();

            // construct identifier for exported mesh data
            Guid meshDataId = ExportRevitToM6.exporter.MakeGuidFromText(elem.UniqueId + subName + "meshdata");

            // get transform
            Vector3 scale;
            Matrix mat = ExportRevitToM6.ConvertTransform(t, out scale);

            //Export mesh data.  If unsuccessful, return
            if (!exportMesh(mesh, meshDataId, scale))
            {
                // An empty mesh produces no node and is not added to the list.
                return;
            }

            // finish w/ export of mesh node, mesh data has been exported already
            Guid nodeId = ExportRevitToM6.exporter.MakeGuidFromText(elem.UniqueId + subName);
            ExportRevitToM6.exporter.CreateObject(nodeId, subName);
            ExportRevitToM6.exporter.SetObjectWithMesh(nodeId, meshDataId);
            ExportRevitToM6.exporter.SetObjectTransform(nodeId, mat);
            nodeIdList.Add(nodeId);

            // The non-short-circuit &, so elem.Category is read even when useMaterialTag is false.
            if( CategoryHelper.IsLightingFixture( elem.Category ) & useMaterialTag)
            {
                string category = elem.Category.Name + " Mesh";
                ExportRevitToM6.exporter.AddTagToObject(ExportRevitToM6.TAG_MATERIALNAME_CAD, category, nodeId);
            }
            ExportRevitToM6.ExportNodeColor(elem, mesh.MaterialElementId, nodeId);

            // Term mesh batch
			ExportRevitToM6.exporter.ExportMesh ( meshDataId );
		}

		/// <summary>
		/// May complete work needed to prepare and write mesh data
		/// </summary>
		/// <param name="mesh"></param>
		/// <param name="meshDataId"></param>
		/// <param name="scaling"></param>
		/// <returns></returns>
		public static bool exportMesh(Autodesk.Revit.DB.Mesh mesh, Guid meshDataId, Vector3 scaling)
        {
            // Non-planar meshes get smoothed normals; the counters record how many meshes of each
            // kind were written.
            if (!processMesh(mesh, false, meshDataId, scaling))
                return false;
            ExportRevitToM6.nonplanarMeshCount++;
            return true;
        }

        public static bool exportPlanarMesh(Autodesk.Revit.DB.Mesh mesh, Guid meshDataId, Vector3 scaling)
        {
            if (!processMesh(mesh, true, meshDataId, scaling))
                return false;
            ExportRevitToM6.planarMeshCount++;
            return true;
        }

        /// <summary>
        /// Exports mesh data aka the vertices and triangle indices for a previously created mesh model node
        /// </summary>
        /// <returns></returns>
        private static bool processMesh(Autodesk.Revit.DB.Mesh mesh, bool isPlanar, Guid meshDataId, Vector3 scaling)
        {
            // A mesh with no triangles writes nothing and returns false.
            if (mesh.NumTriangles < 1)
            {
                ExportRevitToM6.exporter.LogWarning("processMesh() called w/ empty Mesh");
                return false;
            }

            int numVertices = mesh.Vertices.Count; // mesh.Vertices allows us to index via array indices
            // Maps Revit vertex indices to exporter vertex indices, because the mesh data may
            // already hold vertices from other faces.
            int[] vertexIndices = new int[numVertices];

            // For the current mesh, keep track of its vertices now being indexed.
            int currVertexIndex = 0;

            //Loop through the vertices inside the mesh.
            foreach(Autodesk.Revit.DB.XYZ v in mesh.Vertices)
            {
                // Vertices are scaled here, not through the node transform.
                vertexIndices[currVertexIndex++] = ExportRevitToM6.exporter.AddVertex(meshDataId, v.X * scaling.X, v.Y * scaling.Y, v.Z * scaling.Z);
            }

            if (!isPlanar)
            {
                int trianglesBegin = ExportRevitToM6.exporter.GetTriangleCount(meshDataId);
                // Inclusive range of the triangles just added; for example, 10 existing and 4 new
                // gives 10 to 13.
                int trianglesEnd = trianglesBegin + mesh.NumTriangles - 1;

                for (int n = 0; n < mesh.NumTriangles; n++)
                {
                    MeshTriangle triangle = mesh.get_Triangle(n);

                    int vertexIndexA = (int)triangle.get_Index(0);
                    int vertexIndexB = (int)triangle.get_Index(1);
                    int vertexIndexC = (int)triangle.get_Index(2);
                    int a = vertexIndices[vertexIndexA];
                    int b = vertexIndices[vertexIndexB];
                    int c = vertexIndices[vertexIndexC];

                    ExportRevitToM6.exporter.AddTriangle(meshDataId, a, b, c);                    
                }

                // Only this face's triangles are smoothed; earlier faces in the same mesh data are
                // left as they were.
                ExportRevitToM6.exporter.SmoothTriangleNormals(meshDataId, trianglesBegin, trianglesEnd);
            }
            else
            {
                // Planar faces keep flat normals, so no smoothing is done.
                for (int n = 0; n < mesh.NumTriangles; n++)
                {
                    MeshTriangle triangle = mesh.get_Triangle(n);

                    int vertexIndexA = (int)triangle.get_Index(0);
                    int vertexIndexB = (int)triangle.get_Index(1);
                    int vertexIndexC = (int)triangle.get_Index(2);
                    int a = vertexIndices[vertexIndexA];
                    int b = vertexIndices[vertexIndexB];
                    int c = vertexIndices[vertexIndexC];

                    ExportRevitToM6.exporter.AddTriangle(meshDataId, a, b, c);
                }
            }

            return true;
        }
    }
}
