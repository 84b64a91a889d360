using Autodesk.Revit.DB;

namespace ZenleNia
{
    partial class RALDEVANParameterHelper
    {
        /// <summary>
        /// Finds or creates the group in the shared-parameter file, then finds or creates a text
        /// definition in it for each name, in the order given.
        /// </summary>
        private static Definition[] GetOrCreateDefinitions(DefinitionFile defFile, string groupName, string[] names)
        {
            DefinitionGroup group = defFile.Groups.get_Item(groupName) ?? defFile.Groups.Create(groupName);
            Definition[] defs = new Definition[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                defs[i] = group.Definitions.get_Item(names[i])
                    ?? group.Definitions.Create(new ExternalDefinitionCreationOptions(names[i], ParameterType.Text));
            }
            return defs;
        }
    }
}
