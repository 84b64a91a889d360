/*
 * Wraps a native exporter library through P/Invoke so managed code can build and export a model
 * tree of objects, meshes, transforms, colours, tags and properties. The constructor tells the
 * native side where this assembly lives and then creates the native exporter, and Dispose deletes
 * it, so every other call belongs between those two. The class keeps no managed state: each method
 * forwards to one native function, sometimes after packing its arguments. Strings, Guids and
 * 16-double transform arrays go in, and native pointers that come back are copied into managed
 * strings, Guid lists or Matrix values. The wrapper never releases those pointers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Text;

public class RALDEVANModelExporter : IDisposable
{
    /// <summary>
    /// Every import below names this one library, so the first native call, setLibraryPath in the
    /// constructor, is resolved by the platform's normal DLL search.
    /// </summary>
    private const string importDLL = "ModelExporterUI_Interop.dll";

    [DllImport(importDLL)]
    private static extern void setLibraryPath(string path);

    [DllImport(importDLL)]
    private static extern void createModelExporter(string hostApp, string pluginVersion);

    [DllImport(importDLL)]
    private static extern void deleteModelExporter();

    /// <summary>
    /// MarshalAs I1 reads the returned bool as one byte, matching a one-byte native bool rather
    /// than the default four-byte Win32 BOOL. The other bool imports use the same attribute.
    /// </summary>
    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool validateSession();

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern void logError(string str);

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern void logWarning(string str);

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern void logInfo(string str);

    /// <summary>
    /// With the default DllImport CharSet, sourceFile and sourceUnits are sent as ANSI strings.
    /// paramInfo is sent as UTF-16 because of its LPWStr attribute, so only the parameter text
    /// keeps characters outside the system code page.
    /// </summary>
    [DllImport(importDLL)]
    private static extern void addExportFile(string sourceFile, Guid sourceFingerprint, string sourceUnits
        , [MarshalAs(UnmanagedType.LPWStr)] string paramInfo);

    [DllImport(importDLL)]
    private static extern void setupExportFiles();

    /// <summary>
    /// Returns a pointer to a UTF-16, newline-separated list of files, or a null pointer;
    /// SelectExportFiles reads it with PtrToStringUni and treats null as cancellation.
    /// </summary>
    [DllImport(importDLL)]
    private static extern IntPtr selectExportFiles();

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool openTransaction(string sourceFile);

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool commitTransaction(string revisionNote);

    [DllImport(importDLL)]
    private static extern void abortTransaction();

    /// <summary>
    /// Returns a pointer that GetSourceSiteTransformOfPreviousVersion reads as 16 consecutive
    /// doubles.
    /// </summary>
    [DllImport(importDLL)]
    private static extern IntPtr getSourceSiteTransformOfPreviousVersion();

    [DllImport(importDLL)]
    private static extern void setSourceSiteTransform(double[] m);

    [DllImport(importDLL)]
    private static extern Int32 getExportVisibilitySetting(string sourceFile);

    [DllImport(importDLL)]
    private static extern Int32 getExportLocationSetting();

    [DllImport(importDLL)]
    private static extern void setExportLocationSetting(Int32 loc);

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool getExportLinesSetting(string sourceFile);

    [DllImport(importDLL)]
    private static extern Guid getModelId();

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool idAlreadyExists(Guid id);

    /// <summary>
    /// The object name goes across as UTF-16, while identifiers such as uniqueId in
    /// setObjectSourceIntegerAndUniqueIds go across as ANSI.
    /// </summary>
    [DllImport(importDLL)]
    private static extern void createObject(Guid id, [MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport(importDLL)]
    private static extern void renameObject(Guid id, [MarshalAs(UnmanagedType.LPWStr)] string newName);

    [DllImport(importDLL)]
    private static extern IntPtr getObjectName(Guid id);

    [DllImport(importDLL)]
    private static extern void setObjectSourceIntegerAndUniqueIds(Guid id, Int32 integerId, string uniqueId);

    [DllImport(importDLL)]
    private static extern void addObjectToParent(Guid id, Guid parentId);

    [DllImport(importDLL)]
    private static extern Guid getObjectParent(Guid id);

    /// <summary>
    /// Returns a pointer to numChildren Guids laid out one after another; GetChildren walks that
    /// block 16 bytes at a time.
    /// </summary>
    [DllImport(importDLL)]
    private static extern IntPtr getChildren(Guid id, out Int32 numChildren);

    [DllImport(importDLL)]
    private static extern void setObjectTransform(Guid id, double[] columnMajor4x4);

    [DllImport(importDLL)]
    private static extern void postConcatObjectTransform(Guid id, double[] columnMajor4x4);

    [DllImport(importDLL)]
    private static extern void preConcatObjectTransform(Guid id, double[] columnMajor4x4);

    [DllImport(importDLL)]
    private static extern IntPtr getObjectTransform(Guid id);

    [DllImport(importDLL)]
    private static extern void setObjectColor(Guid id, Int32 r, Int32 g, Int32 b, Int32 a);

    [DllImport(importDLL)]
    private static extern void setColorName(Int32 r, Int32 g, Int32 b, Int32 a, [MarshalAs(UnmanagedType.LPWStr)] string name);
    
    [DllImport(importDLL)]
    private static extern void addTagToObject([MarshalAs(UnmanagedType.LPWStr)] string tagName, [MarshalAs(UnmanagedType.LPWStr)] string tagValue, Guid id);

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objectHasTagName(Guid id, [MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport(importDLL)]
    private static extern Int32 getExportVisiblityOption(string sourceFile);

    /// <summary>
    /// The text is marshalled as ANSI, so characters that the system code page cannot represent are
    /// replaced before the native side sees them.
    /// </summary>
    [DllImport(importDLL)]
    private static extern Guid makeGuidFromText(string text);

    [DllImport(importDLL)]
    private static extern void transformVertices(Guid meshId, double[] m);

    /// <summary>
    /// The returned Int32 is the index that AddTriangle later uses to refer to this vertex;
    /// addNormal returns indices in the same way for the normal arguments.
    /// </summary>
    [DllImport(importDLL)]
    private static extern Int32 addVertex(Guid meshId, double x, double y, double z);

    [DllImport(importDLL)]
    private static extern void addLine(Guid meshId, double x1, double y1, double z1, double x2, double y2, double z2);

    [DllImport(importDLL)]
    private static extern void addGridLine([MarshalAs(UnmanagedType.LPWStr)] string label, double x1, double y1, double z1, double x2, double y2, double z2);

    [DllImport(importDLL)]
    private static extern void addGridLevel([MarshalAs(UnmanagedType.LPWStr)] string name, double elevation);

    [DllImport(importDLL)]
    private static extern Int32 addNormal(Guid meshId, float x, float y, float z);

    [DllImport(importDLL)]
    private static extern void smoothTriangleNormals(Guid id, Int32 startTriangleIndex, Int32 endTriangleIndex);

    [DllImport(importDLL)]
    private static extern void addTriangle(Guid meshId, Int32 v1Index, Int32 v2Index, Int32 v3Index);

    [DllImport(importDLL)]
    private static extern void addTriangleWithNormals(Guid meshId, Int32 v1Index, Int32 v2Index, Int32 v3Index
        , Int32 n1Index, Int32 n2Index, Int32 n3Index);

    [DllImport(importDLL)]
    private static extern Int32 getTriangleCount(Guid meshId);

    [DllImport(importDLL)]
    private static extern void createCylinder(Guid meshId, float height, float radius, Int32 divisions);

    [DllImport(importDLL)]
    private static extern void setObjectWithMesh(Guid id, Guid meshId);

    [DllImport(importDLL)]
    private static extern Guid getObjectMesh(Guid id);

    [DllImport(importDLL)]
    private static extern void exportMesh(Guid meshId);

    [DllImport(importDLL)]
    private static extern Guid cloneObjectTree(Guid sourceId, string uniqueInstanceName);

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool isPropertyCategorySelected([MarshalAs(UnmanagedType.LPWStr)] string cat);

    [DllImport(importDLL)]
    private static extern void addObjectProperty(Guid nodeId, [MarshalAs(UnmanagedType.LPWStr)] string cat
        , [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string val);

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool hasError();

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool isNewExport(string sourceFile);

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool isExportSelected();

    [DllImport(importDLL)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool isStopped();

    [DllImport(importDLL)]
    private static extern void updateProgressLabel(string sourcefile, [MarshalAs(UnmanagedType.LPWStr)] string label);

    [DllImport(importDLL)]
    private static extern void updateProgress(string sourcefile, Int32 count, Int32 endCount);

    [DllImport(importDLL)]
    private static extern Int32 getGuidGenerationMode();

    /// <summary>
    /// Sets the library path before createModelExporter, so the native side knows the folder it
    /// runs from by the time the exporter is built.
    /// </summary>
    public RALDEVANModelExporter(string hostApp, string pluginVersion)
    {
        // Uses the directory of this managed assembly, so the native library is expected to sit
        // beside it.
        setLibraryPath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        createModelExporter(hostApp, pluginVersion);
    }

    /// <summary>
    /// Deletes the native exporter built in the constructor. The class has no finalizer, so this
    /// happens only when Dispose is called explicitly or through a using block.
    /// </summary>
    public void Dispose()
    {
        deleteModelExporter();
    }

    public bool ValidateSession()
    {
        return validateSession();
    }

    public void LogError(string str)
    {
        logError(str);
    }

    public void LogWarning(string str)
    {
        logWarning(str);
    }

    public void LogInfo(string str)
    {
        logInfo(str);
    }

    /// <summary>
    /// Flattens paramsInfo into newline-terminated text: the entry count, then for each key the
    /// key, its value count and each value. For example {"Walls": {"Height","Area"}} becomes
    /// "1\nWalls\n2\nHeight\nArea\n", with the values in HashSet enumeration order. A null
    /// dictionary sends an empty string, and a null value set throws at Value.Count.
    /// </summary>
    public void AddExportFile(string sourceFile, Guid sourceFingerprint, string sourceUnits
        , Dictionary<string, HashSet<string>> paramsInfo)
    {
        var sb = new StringBuilder();
        if (paramsInfo != null)
        {
            // Counts come before their items so the native reader knows how many lines follow.
            // Keys and values must therefore contain no '\n', or the line counts no longer line
            // up.
            sb.Append(paramsInfo.Count);
            sb.Append('\n');
            foreach (var a in paramsInfo)
            {
                sb.Append(a.Key);
                sb.Append('\n');
                sb.Append(a.Value.Count);
                sb.Append('\n');
                foreach (var b in a.Value)
                {
                    sb.Append(b);
                    sb.Append('\n');
                }
            }
        }
        addExportFile(sourceFile, sourceFingerprint, sourceUnits, sb.ToString());
    }

    public void SetupExportFiles()
    {
        setupExportFiles();
    }

    /// <summary>
    /// Returns false with an empty list when the native selection gives a null pointer. Otherwise
    /// it returns true, and the list holds one entry per '\n'-separated name, so "a\nb" gives ["a",
    /// "b"]. An empty result string also returns true, with an empty list.
    /// </summary>
    public bool SelectExportFiles(out List<string> exportFiles)
    {
        exportFiles = new List<string>();
        IntPtr s = selectExportFiles();
        if (IntPtr.Zero == s)
        {
            // Process was cancelled
            return false;
        }

        string result = Marshal.PtrToStringUni(s);
        if (result.Length > 0)
        {
            // Split keeps empty entries, so a trailing or doubled '\n' in the native string shows
            // up as an empty file name in the list.
            exportFiles = new List<string>(result.Split('\n'));
        }

        return true;
    }

    public bool IsNewExport(string sourceFile)
    {
        return isNewExport(sourceFile);
    }

    public bool OpenTransaction(string sourceFile)
    {
        return openTransaction(sourceFile);
    }

    public bool CommitTransaction(string revisionNote)
    {
        return commitTransaction(revisionNote);
    }

    /// <summary>
    /// Commits with an empty revision note; it is otherwise the same as the overload that takes a
    /// note.
    /// </summary>
    public bool CommitTransaction()
    {
        return commitTransaction(String.Empty);
    }

    public void AbortTransaction()
    {
        abortTransaction();
    }

    public Guid GetModelId()
    {
        return getModelId();
    }

    public bool IsExportSelected()
    {
        return isExportSelected();
    }

    public int GetExportVisibilitySetting(string sourceFile)
    {
        return getExportVisibilitySetting(sourceFile);
    }

    /// <summary>
    /// The location setting comes back as a raw Int32 and is passed back the same way by
    /// SetExportLocationSetting; no meaning is attached to its values here.
    /// </summary>
    public int GetExportLocationSetting()
    {
        return getExportLocationSetting();
    }

    public void SetExportLocationSetting(int loc)
    {
        setExportLocationSetting(loc);
    }

    public bool GetExportLinesSetting(string sourceFile)
    {
        return getExportLinesSetting(sourceFile);
    }

    public bool IsStopped()
    {
        return isStopped();
    }

    public bool IdAlreadyExists(Guid id)
    {
        return idAlreadyExists(id);
    }

    public void CreateObject(Guid id, string name)
    {
        createObject(id, name);
    }

    public void RenameObject(Guid id, string newName)
    {
        renameObject(id, newName);
    }

    /// <summary>
    /// PtrToStringUni returns null when the native side gives a null pointer, so callers can
    /// receive null instead of a name.
    /// </summary>
    public string GetObjectName(Guid id)
    {
        return Marshal.PtrToStringUni(getObjectName(id));
    }

    public void SetObjectSourceIntegerAndUniqueIds(Guid id, Int32 integerId, string uniqueId)
    {
        setObjectSourceIntegerAndUniqueIds(id, integerId, uniqueId);
    }

    public void AddObjectToParent(Guid id, Guid parentId)
    {
        addObjectToParent(id, parentId);
    }

    public Guid GetObjectParent(Guid id)
    {
        return getObjectParent(id);
    }

    /// <summary>
    /// Copies each Guid out of native memory into a managed list, so the result stays usable after
    /// the next native call. With three children it reads at offsets 0, 16 and 32. A count of zero
    /// or less returns an empty list without touching the pointer.
    /// </summary>
    public List<Guid> GetChildren(Guid id)
    {
        var result = new List<Guid>();

        Int32 numItems = 0;
        IntPtr p = getChildren(id, out numItems);
        for (int i = 0; i < numItems; ++i)
        {
            result.Add((Guid)Marshal.PtrToStructure(p, typeof(Guid)));
            p += Marshal.SizeOf(typeof(Guid));
        }
        return result;
    }

    /// <summary>
    /// The Matrix is flattened with AsDoubleArray and sent as the array the native side names
    /// columnMajor4x4. The Post and Pre variants below send the same array to different native
    /// functions.
    /// </summary>
    public void SetObjectTransform(Guid id, Matrix trans)
    {
        setObjectTransform(id, trans.AsDoubleArray());
    }

    public void PostConcatObjectTransform(Guid id, Matrix trans)
    {
        postConcatObjectTransform(id, trans.AsDoubleArray());
    }

    public void PreConcatObjectTransform(Guid id, Matrix trans)
    {
        preConcatObjectTransform(id, trans.AsDoubleArray());
    }

    /// <summary>
    /// Copies exactly 16 doubles from the native pointer into a fresh array and builds a Matrix
    /// from them, the reverse of AsDoubleArray.
    /// </summary>
    public Matrix GetObjectTransform(Guid id)
    {
        var ptr = getObjectTransform(id);
        var arr = new double[16];
        Marshal.Copy(ptr, arr, 0, 16);

        return new Matrix(arr);
    }

    /// <summary>
    /// Reads the previous version's site transform with the same 16-double copy as
    /// GetObjectTransform.
    /// </summary>
    public Matrix GetSourceSiteTransformOfPreviousVersion()
    {
        var ptr = getSourceSiteTransformOfPreviousVersion();
        var arr = new double[16];
        Marshal.Copy(ptr, arr, 0, 16);

        return new Matrix(arr);
    }

    public void SetSourceSiteTransform(Matrix m)
    {
        setSourceSiteTransform(m.AsDoubleArray());
    }

    /// <summary>
    /// Color components are bytes, so each channel reaches the native side as an Int32 from 0 to
    /// 255, alpha included. SetColorName sends them the same way.
    /// </summary>
    public void SetObjectColor(Guid id, Color c)
    {
        setObjectColor(id, c.R, c.G, c.B, c.A);
    }

    public void SetColorName(Color c, string name)
    {
        setColorName(c.R, c.G, c.B, c.A, name);
    }

    public void AddTagToObject(string tagName, string tagValue, Guid id) 
    {
        addTagToObject(tagName, tagValue, id);
    }

    public bool ObjectHasTagName(Guid id, string name)
    {
        return objectHasTagName(id, name);
    }

    public void TransformVertices(Guid meshId, Matrix m)
    {
        transformVertices(meshId, m.AsDoubleArray());
    }

    /// <summary>
    /// Forwards through the Vector3 overload so both overloads reach the native side through one
    /// call.
    /// </summary>
    public Int32 AddVertex(Guid meshId, double x, double y, double z)
    {
        return AddVertex(meshId, new Vector3(x, y, z));
    }

    public Int32 AddVertex(Guid meshId, Vector3 v)
    {
        return addVertex(meshId, v.X, v.Y, v.Z);
    }

    public void AddLine(Guid meshId, Vector3 v1, Vector3 v2)
    {
        addLine(meshId, v1.X, v1.Y, v1.Z, v2.X, v2.Y, v2.Z);
    }

    public void AddGridLine(string label, Vector3 v1, Vector3 v2)
    {
        addGridLine(label, v1.X, v1.Y, v1.Z, v2.X, v2.Y, v2.Z);
    }

    public void AddGridLevel(string name, double elevation)
    {
        addGridLevel(name, elevation);
    }

    /// <summary>
    /// Normals are sent as floats while vertices are sent as doubles; the returned index is what
    /// the normal arguments of AddTriangle expect.
    /// </summary>
    public Int32 AddNormal(Guid meshId, float x, float y, float z)
    {
        return addNormal(meshId, x, y, z);
    }

    public void SmoothTriangleNormals(Guid meshId, Int32 startTriangleIndex, Int32 endTriangleIndex)
    {
        smoothTriangleNormals(meshId, startTriangleIndex, endTriangleIndex);
    }

    /// <summary>
    /// Smooths the whole mesh by passing an inclusive range from 0 to count - 1. A mesh with 10
    /// triangles gives 0..9, and an empty mesh sends 0..-1 unchanged to the native side.
    /// </summary>
    public void SmoothTriangleNormals(Guid meshId)
    {
        var count = getTriangleCount(meshId);
        smoothTriangleNormals(meshId, 0, count - 1);
    }

    public void AddTriangle(Guid meshId, Int32 v1Index, Int32 v2Index, Int32 v3Index)
    {
        addTriangle(meshId, v1Index, v2Index, v3Index);
    }

    /// <summary>
    /// Reuses one normal index for all three corners, so the whole triangle shares a single normal.
    /// </summary>
    public void AddTriangle(Guid meshId, Int32 v1Index, Int32 v2Index, Int32 v3Index, Int32 faceNormalIndex)
    {
        addTriangleWithNormals(meshId, v1Index, v2Index, v3Index, faceNormalIndex, faceNormalIndex, faceNormalIndex);
    }

    /// <summary>
    /// Takes a separate normal index for each corner, in the same order as the vertex indices.
    /// </summary>
    public void AddTriangle(Guid meshId, Int32 v1Index, Int32 v2Index, Int32 v3Index
        , Int32 n1Index, Int32 n2Index, Int32 n3Index)
    {
        addTriangleWithNormals(meshId, v1Index, v2Index, v3Index, n1Index, n2Index, n3Index);
    }

    public Int32 GetTriangleCount(Guid meshId)
    {
        return getTriangleCount(meshId);
    }

    public void CreateCylinder(Guid meshId, float height, float radius, Int32 divisions)
    {
        createCylinder(meshId, height, radius, divisions);
    }

    public void SetObjectWithMesh(Guid id, Guid meshId)
    {
        setObjectWithMesh(id, meshId);
    }

    public Guid GetObjectMesh(Guid id)
    {
        return getObjectMesh(id);
    }

    public void ExportMesh(Guid meshId)
    {
        exportMesh(meshId);
    }

    /// <summary>
    /// The clone's Guid comes from the native side; uniqueInstanceName is sent as an ANSI string.
    /// </summary>
    public Guid CloneObjectTree(Guid sourceId, string uniqueInstanceName)
    {
        return cloneObjectTree(sourceId, uniqueInstanceName);
    }

    public bool IsPropertyCategorySelected(string cat)
    {
        return isPropertyCategorySelected(cat);
    }

    /// <summary>
    /// Property names and values are sent as UTF-16. IsPropertyCategorySelected lets a caller check
    /// a category before adding properties to it.
    /// </summary>
    public void AddObjectProperty(Guid nodeId, string cat, string name, string val)
    {
        addObjectProperty(nodeId, cat, name, val);
    }

    public bool HasError()
    {
        return hasError();
    }

    public void UpdateProgressLabel(string sourcefile, string label)
    {
        updateProgressLabel(sourcefile, label);
    }

    /// <summary>
    /// Forwards count and endCount unchanged; nothing here checks that count stays within endCount.
    /// </summary>
    public void UpdateProgress(string sourcefile, int count, int endCount)
    {
        updateProgress(sourcefile, count, endCount);
    }

    /// <summary>
    /// The Guid is produced entirely on the native side from the ANSI-marshalled text.
    /// </summary>
    public Guid MakeGuidFromText(string text)
    {
        return makeGuidFromText(text);
    }

    /// <summary>
    /// Returns the native mode as a raw Int32; no meaning is given to its values in this class.
    /// </summary>
    public Int32 GetGuidGenerationMode()
    {
        return getGuidGenerationMode();
    }
}
