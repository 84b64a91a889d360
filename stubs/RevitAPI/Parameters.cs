// Stand-in for Revit's API (RevitAPI.dll): shared-parameter files and parameter bindings, only as
// far as the ZenleNia add-in uses them.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps shared-parameter groups, definitions and bindings only in memory, with nothing written
    /// to a file. The type given to ExternalDefinitionCreationOptions and the group given to
    /// BindingMap.Insert are dropped, and bindings are matched by definition name.
    /// </summary>
    public enum ParameterType
    {
        Text
    }

    public class Definition
    {
        public Definition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ParameterType type)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Definitions
    {
        private readonly List<Definition> items = new List<Definition>();

        public Definition get_Item(string name)
        {
            return items.FirstOrDefault(d => d.Name == name);
        }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            var definition = new Definition(options.Name);
            items.Add(definition);
            return definition;
        }
    }

    public class DefinitionGroup
    {
        public DefinitionGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class DefinitionGroups
    {
        private readonly List<DefinitionGroup> items = new List<DefinitionGroup>();

        public DefinitionGroup get_Item(string name)
        {
            return items.FirstOrDefault(g => g.Name == name);
        }

        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            items.Add(group);
            return group;
        }
    }

    public class DefinitionFile
    {
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> items = new List<Category>();

        public bool Insert(Category category)
        {
            if (items.Contains(category))
                return false;
            items.Add(category);
            return true;
        }

        public IEnumerator<Category> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Binding
    {
    }

    public class ElementBinding : Binding
    {
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
    }

    /// <summary>
    /// Binds parameter definitions, by name, to a document's categories.
    /// </summary>
    public class BindingMap
    {
        private readonly Dictionary<string, Binding> items = new Dictionary<string, Binding>();

        /// <summary>
        /// False when the definition is already bound; the existing binding stays.
        /// </summary>
        public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup)
        {
            if (items.ContainsKey(key.Name))
                return false;
            items.Add(key.Name, item);
            return true;
        }

        public Binding get_Item(Definition key)
        {
            Binding binding;
            items.TryGetValue(key.Name, out binding);
            return binding;
        }
    }
}
