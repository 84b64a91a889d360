/*
 * Runs the export to ElraLia. It refuses to start while another run is active, requires the active
 * document to be saved, and opens an exporter session that is disposed at the end. ExportRevitToM6
 * is handed the application and exporter through static fields. Each export file is registered
 * once, then registered again after the main document is prepared and its parameter names are
 * added. The user then picks files repeatedly, and each picked set is exported.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Reflection;

namespace ZenleNia
{
    [TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class ExportCommand : IExternalCommand
    {
        /// <summary>
        /// Static guard against re-entrant runs. The finally block clears it on every exit inside
        /// the try, including the early returns.
        /// </summary>
        private static bool isRunning;
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (isRunning)
                return Result.Cancelled;  // tell calling layer, we did not complete successfully

            try
            {
                isRunning = true;

                // An unsaved document has an empty PathName, so the run stops and the message is
                // passed back to Revit with the Failed result.
                if (string.IsNullOrEmpty(commandData.Application.ActiveUIDocument.Document.PathName))
                {
                    message = "Please save the Revit file first.";
                    return Result.Failed;
                }

                string addinVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                using (var exporter = new RALDEVANModelExporter("Revit", addinVersion))
                {
                    if (!exporter.ValidateSession())
                        return Result.Cancelled;

                    // ExportRevitToM6 works through these static fields, so they must be set
                    // before any of its methods below are called.
                    ExportRevitToM6.uiApplication = commandData.Application;
                    ExportRevitToM6.exporter = exporter;

                    // Maps each export file's SourceFile string back to its document so the IDs
                    // the user selects can be resolved. A repeated SourceFile would make Add
                    // throw.
                    Dictionary<string,Document> ExportFileID2DocDic = new Dictionary<string,Document>();

                    var exportFiles = ExportRevitToM6.GetExportFiles();
                    foreach (KeyValuePair<Document, ExportFileInfo> kvp in exportFiles)
                    {
                        var ef = kvp.Value;
                        exporter.AddExportFile(ef.SourceFile, ef.SourceFingerprint, ef.SourceUnits, ef.ParamNames);
                        ExportFileID2DocDic.Add(kvp.Value.SourceFile, kvp.Key);
                    }

                    exporter.SetupExportFiles();
                    ExportRevitToM6.PrepareMainDocForExport();

                    // Second pass: with the main document prepared, parameter names are added to
                    // each file's info and the file is registered again with them.
                    foreach (KeyValuePair<Document, ExportFileInfo> kvp in exportFiles)
                    {
                        var doc = kvp.Key;
                        var ef = kvp.Value;
                        ExportRevitToM6.AddParamsToExportFileInfo(doc, ef);
                        exporter.AddExportFile(ef.SourceFile, ef.SourceFingerprint, ef.SourceUnits, ef.ParamNames);
                    }

                    exporter.SetupExportFiles();

                    List<string> exportFileIDList;
                    // Each iteration handles one selection. A selection that fails the
                    // view-settings check is skipped and the user is asked again, and the loop
                    // ends when SelectExportFiles returns false.
                    while (exporter.SelectExportFiles(out exportFileIDList))
                    {
                        if (!ExportRevitToM6.CheckIfRevitViewSettingOkay(exportFileIDList))
                            continue;

                        ExportRevitToM6.isExportSelected = exporter.IsExportSelected();

                        Dictionary<Document, string> selectDocFileIDDic = new Dictionary<Document, string>();
                        foreach (string docID in exportFileIDList)
                        {

                            // The indexer throws KeyNotFoundException if the exporter returns an
                            // ID that was not registered in the first pass.
                            Document doc = ExportFileID2DocDic[docID];
                            selectDocFileIDDic.Add(doc, docID);
                        }

                        ExportRevitToM6.StartExporting(selectDocFileIDDic);
                    }

                    return Result.Succeeded;
                }
            }
            finally
            {
                isRunning = false;
            }
        }
    }
}
