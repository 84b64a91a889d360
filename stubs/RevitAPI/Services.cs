// Stand-in for Revit's API (RevitAPI.dll): the application, its events and attributes, and the
// structural and architectural elements that the ZenleNia add-in reads.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// Holds the application's documents and shared-parameter files in memory: both are cached by
    /// full path. The three ControlledApplication events are declared, but nothing here raises
    /// them.
    /// </summary>
    public class Application
    {
        /// <summary>
        /// Shared-parameter files keep their groups and definitions, by file name, for the
        /// life of the process.
        /// </summary>
        private static readonly Dictionary<string, DefinitionFile> sharedParameterFiles = new Dictionary<string, DefinitionFile>();
        private readonly Dictionary<string, Document> documents = new Dictionary<string, Document>();

        public string SharedParametersFilename { get; set; } = "";
        public Creation.Application Create { get; } = new Creation.Application();

        /// <summary>
        /// Null when the file named by SharedParametersFilename does not exist.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            // Only the file's existence is checked; its contents are never read, so every group
            // and definition comes from Create calls made during the process.
            if (!File.Exists(SharedParametersFilename))
                return null;
            var name = Path.GetFullPath(SharedParametersFilename);
            if (!sharedParameterFiles.ContainsKey(name))
                sharedParameterFiles.Add(name, new DefinitionFile());
            return sharedParameterFiles[name];
        }

        /// <summary>
        /// Opens one of the stand-in's plain-text model files (see ModelFile); a file already
        /// open gives the same document.
        /// </summary>
        public Document OpenDocumentFile(string fileName)
        {
            var path = Path.GetFullPath(fileName);
            if (!documents.ContainsKey(path))
                documents.Add(path, ModelFile.Load(this, path));
            return documents[path];
        }
    }

    public class ControlledApplication
    {
        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentCreatingEventArgs> DocumentCreating;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet()
        {
            return new CategorySet();
        }

        public InstanceBinding NewInstanceBinding(CategorySet categories)
        {
            return new InstanceBinding { Categories = categories };
        }

        public Options NewGeometryOptions()
        {
            return new Options();
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpeningEventArgs : EventArgs
    {
    }

    public class DocumentCreatingEventArgs : EventArgs
    {
    }

    public class DocumentClosingEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual
    }

    public enum RegenerationOption
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option)
        {
            Option = option;
        }

        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    public class AnalysisDisplayStyle : Element
    {
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum MultiplanarOption
    {
        IncludeOnlyPlanarCurves,
        IncludeAllMultiplanarCurves
    }

    public class RebarBendData
    {
        public double BarDiameter { get; set; }
    }

    public class RebarShapeDrivenAccessor
    {
        private readonly Curve distributionPath;

        internal RebarShapeDrivenAccessor(Curve distributionPath)
        {
            this.distributionPath = distributionPath;
        }

        public Curve GetDistributionPath()
        {
            return distributionPath;
        }
    }

    /// <summary>
    /// What a bar and a bar of an area or path reinforcement share here (they are unrelated types in
    /// Revit). Bars have no geometry of their own: they are read through their centerlines.
    /// </summary>
    public abstract class RebarBase : Element
    {
        public List<Curve> Centerlines { get; set; } = new List<Curve>();
        public Curve DistributionPath { get; set; }
        public double BarDiameter { get; set; }
        public int NumberOfBarPositions { get; set; } = 1;

        public RebarBendData GetBendData()
        {
            return new RebarBendData { BarDiameter = BarDiameter };
        }
    }

    public class Rebar : RebarBase
    {
        public RebarShapeDrivenAccessor GetShapeDrivenAccessor()
        {
            return new RebarShapeDrivenAccessor(DistributionPath);
        }

        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex)
        {
            // All five arguments are ignored: every bar position and every hook or bend setting
            // gives the same stored Centerlines list, whereas Revit returns the curves of the
            // given position.
            return Centerlines;
        }
    }

    public class RebarInSystem : RebarBase
    {
        public Curve GetDistributionPath()
        {
            return DistributionPath;
        }

        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius)
        {
            // The three arguments are ignored here as well.
            return Centerlines;
        }
    }

    public class AreaReinforcement : Element
    {
        public List<ElementId> RebarInSystemIds { get; set; } = new List<ElementId>();

        public IList<ElementId> GetRebarInSystemIds()
        {
            return RebarInSystemIds;
        }
    }

    public class PathReinforcement : Element
    {
        public List<ElementId> RebarInSystemIds { get; set; } = new List<ElementId>();

        public IList<ElementId> GetRebarInSystemIds()
        {
            return RebarInSystemIds;
        }
    }
}
