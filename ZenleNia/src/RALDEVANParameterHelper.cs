/*
 * Binds two shared text parameters to elements of the active document, using a shared parameter
 * file kept beside the add-in's assembly. The constructor stores the Revit application objects and
 * the assembly's folder, and AddRALDEVANParameters uses all of them when it runs. The user's own
 * shared parameter file setting is swapped out only for the length of that call.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ZenleNia
{
    partial class RALDEVANParameterHelper
    {
        public static readonly string PARAMETER_NAME_USER_TAG_VALUE = "RALDEVAN_Tag";
        public static readonly string PARAMETER_NAME_NAME_OVERRIDE = "RALDEVAN_NameOverride";
        private static readonly string PARAMETER_NAME_PROJECT_GUID = "RALDEVAN_ProjectId";
        private static readonly string PARAMETER_NAME_PROJECT_VERSION = "RALDEVAN_VersionId";
        private static readonly string SHARED_PARAMETER_GROUP_NAME = "RALDEVAN_Definition_Group";
        /// <summary>
        /// Combined with executingDir, so the file sits beside the add-in assembly rather than
        /// wherever the user's setting points.
        /// </summary>
        private static readonly string SHARED_PARAMETER_FILE_NAME = "RALDEVAN_SharedParameterFile.txt";

        private UIApplication uiApp;
        private Autodesk.Revit.ApplicationServices.Application application;
        /// <summary>
        /// Set once in the constructor and used by AddRALDEVANParameters to build the shared
        /// parameter file path.
        /// </summary>
        private string executingDir = null;

        public RALDEVANParameterHelper(UIApplication application)
        {
            this.uiApp = application;
            this.application = application.Application;

            // Location is the full path of the loaded DLL, and GetDirectoryName strips the file
            // name to leave its folder.
            string dllPath = Assembly.GetExecutingAssembly().Location;
            executingDir = Path.GetDirectoryName(dllPath);
        }

        /// <summary>
        /// Temporarily points the application at a shared parameter file beside the DLL, creating
        /// an empty file if it is missing. It binds the definitions to every bindable category in
        /// the Text group, then restores the user's original file path.
        /// </summary>
        internal void AddRALDEVANParameters()
        {
            // Kept so the finally block can put the user's setting back.
            string origSharedParamFileName = application.SharedParametersFilename;
            string sharedParamFile = Path.Combine(executingDir, SHARED_PARAMETER_FILE_NAME);

            if (!File.Exists(sharedParamFile))
            {
                // File.Create returns an open stream, and closing it at once releases the handle
                // so Revit can open the empty file next.
                File.Create(sharedParamFile).Close();
            }

            try
            {
                // OpenSharedParameterFile reads whichever file this property names, so the path
                // must be set before that call.
                application.SharedParametersFilename = sharedParamFile;
                DefinitionFile defFile = application.OpenSharedParameterFile();
                // Each definition in the returned array is bound to elements in the loop below.
                Definition[] defs = GetOrCreateDefinitions(defFile, SHARED_PARAMETER_GROUP_NAME,
                    new string[]
                        {
                            PARAMETER_NAME_NAME_OVERRIDE,
                            PARAMETER_NAME_USER_TAG_VALUE
                        });

                // One category set is built and shared by both definitions.
                CategorySet categorySet = application.Create.NewCategorySet();
                Categories cats = uiApp.ActiveUIDocument.Document.Settings.Categories;
                foreach (Category cat in cats)
                {
                    // Categories that reject bound parameters would make the binding fail, so they are
                    // left out.
                    if (cat.AllowsBoundParameters)
                        categorySet.Insert(cat);
                }

                // An instance binding gives each element its own value, rather than one value per
                // type.
                InstanceBinding instanceBinding = application.Create.NewInstanceBinding(categorySet);
                BindingMap bindingMap = uiApp.ActiveUIDocument.Document.ParameterBindings;
                // Definitions whose Insert returned false, kept for the report shown afterwards.
                List<Definition> failedDefs = new List<Definition>();
                foreach (Definition def in defs)
                {
                    // Insert returns false if the definition is already bound, among other cases.
                    // Failures are reported rather than thrown.
                    if (!bindingMap.Insert(def, instanceBinding, 
                                   BuiltInParameterGroup.PG_TEXT))
                        failedDefs.Add(def);
                }

                if (failedDefs.Count == 0)
                {
                    MessageBox.Show("All ElraLia parameters are accessible in the Text group of Instance Properties.", "ElraLia Exporter", MessageBoxButtons.OK);
                }
                else
                {
                    // Lists each failed definition's name on its own tab-indented line inside the
                    // failure message.
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (Definition def in failedDefs)
                        sb.AppendLine("\t" + def.Name);
                    MessageBox.Show("Not all ElraLia parameters were successfully added. The following parameters failed:\n" + sb.ToString() +
                        "It is possible that these ElraLia parameters have already been added to some of the objects. Please contact ElraLia support for further help.",
                        "ElraLia Exporter", MessageBoxButtons.OK);
                }
            }
            finally
            {
                // The user's file is restored whether or not binding succeeded.
                application.SharedParametersFilename = origSharedParamFileName;
            }
        }
    }
}
