/*
 * Ribbon command that builds a parameter helper from the running Revit application and has it add
 * its parameters. It returns success once that call returns without throwing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZenleNia
{
    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class AddParameters : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            RALDEVANParameterHelper paramHelper = new RALDEVANParameterHelper(commandData.Application);
            paramHelper.AddRALDEVANParameters();
            return Result.Succeeded;
        }
    }
}
