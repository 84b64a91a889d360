/*
 * Keeps static, process-wide state so that instances of the same symbol can share mesh IDs during
 * export. Open pushes a state for a symbol element and Close pops it, which allows nested
 * instances. The mesh and symbol members work on the top state and throw InvalidOperationException
 * if nothing is open. Mesh GUIDs are stored per symbol UniqueId: AddShareInstance appends them in
 * order, and GetMeshInstance later hands them back in that same order using the state's sub-mesh
 * counter. Reset clears everything between exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZenleNia
{
    internal class InstanceManager
    {
        private static bool instanceActive;
        /// <summary>
        /// Keyed by the symbol element's UniqueId. Each list holds that symbol's mesh GUIDs in the
        /// order they were added.
        /// </summary>
        private static Dictionary<string, List<Guid>> instanceMap;
        private static Dictionary<Guid, List<KeyValuePair<Guid,string>>> subdividedMeshesMap;
        private static Stack<InstanceState> instanceStateStack;
        private static HashSet<Guid> checkedMeshIds;

        static InstanceManager()
        {
            instanceActive = false;
            instanceStateStack = new Stack<InstanceState>();
            instanceMap = new Dictionary<string, List<Guid>>();
            subdividedMeshesMap = new Dictionary<Guid, List<KeyValuePair<Guid, string>>>();
            checkedMeshIds = new HashSet<Guid>();
        }

        /// <summary>
        /// Starts the sub-mesh counter at 0, so recording or reading begins with the first mesh of
        /// the symbol.
        /// </summary>
        internal static void Open(Element symbolElement)
        {        
            InstanceState state = new InstanceState();
            instanceStateStack.Push(state);            
            instanceActive = true;
            state.CurrentSubMeshIndex = 0;
            state.SymbolElement = symbolElement;
        }

        /// <summary>
        /// Pops the innermost state. InstanceActive stays true while outer instances are still
        /// open, and popping an empty stack throws InvalidOperationException.
        /// </summary>
        internal static void Close(string symbolId)
        { 
            InstanceState state = instanceStateStack.Pop();
            if (state.CurrentSubMeshIndex == 0)
            {
                // We never encountered a shared instance. No need to retain any info about this instance
            }

            instanceActive = instanceStateStack.Count > 0;
        }

        internal static List<Guid> GetMeshGuidList()
        {
            InstanceState state = instanceStateStack.Peek();
            List<Guid> meshGuidList;
            instanceMap.TryGetValue(state.SymbolElement.UniqueId, out meshGuidList);
            return meshGuidList;
        }

        /// <summary>
        /// Returns the next stored GUID and advances the counter. Example: with three stored GUIDs,
        /// calls return them at index 0, 1 and 2, and the fourth call returns Guid.Empty.
        /// Guid.Empty also comes back when the symbol has no list.
        /// </summary>
        internal static Guid GetMeshInstance()
        {
            InstanceState state = instanceStateStack.Peek();
            List<Guid> meshGuidList;
            instanceMap.TryGetValue(state.SymbolElement.UniqueId, out meshGuidList);
            if (meshGuidList == null)
                return Guid.Empty;
            if (state.CurrentSubMeshIndex >= meshGuidList.Count)
                return Guid.Empty;
            
            return meshGuidList[state.CurrentSubMeshIndex++];
        }

        internal static int InstanceSubMeshIndex
        {
            get 
            {
                return instanceStateStack.Peek().CurrentSubMeshIndex;
            }
        }

        internal static Element InstanceSymbolElement
        {
            get
            {
                return instanceStateStack.Peek().SymbolElement;
            }
        }

        /// <summary>
        /// Invariant: the counter must equal the list length, so GUIDs are appended strictly in
        /// sequence. Example: a list with 2 GUIDs accepts a new one only at index 2, then the
        /// counter becomes 3. Any other index throws.
        /// </summary>
        internal static void AddShareInstance(Guid meshGuid)
        {
            InstanceState state = instanceStateStack.Peek();
            List<Guid> meshGuidList;
            instanceMap.TryGetValue(state.SymbolElement.UniqueId, out meshGuidList);
            if (meshGuidList == null)
            {
                meshGuidList = new List<Guid>();
                instanceMap.Add(state.SymbolElement.UniqueId, meshGuidList);
            }
            if (state.CurrentSubMeshIndex != meshGuidList.Count)
                throw new Exception("unexpected meshIndex: " + state.CurrentSubMeshIndex);

            meshGuidList.Add(meshGuid);
            state.CurrentSubMeshIndex++;
        }

        internal static bool InstanceActive
        {
            get { return instanceActive; }
        }

        internal static int InstanceStateStackCount
        {
            get { return instanceStateStack.Count; }
        }

        /// <summary>
        /// Clears all static maps and the stack, including any states still open.
        /// </summary>
        internal static void Reset()
        {
            instanceActive = false;
            instanceMap.Clear();
            instanceStateStack.Clear();
            checkedMeshIds.Clear();
            subdividedMeshesMap.Clear();
        }
    }

    /// <summary>
    /// Per-open-instance record of the symbol element and the sub-mesh counter. The counter starts
    /// at -1 but Open sets it to 0.
    /// </summary>
    internal class InstanceState
    {
        private Element symbolElement;
        public Element SymbolElement
        {
            get { return symbolElement; }
            set { symbolElement = value; }
        }
        public int CurrentSubMeshIndex
        {
            get { return currentSubMeshIndex; }
            set { currentSubMeshIndex = value; }
        }
        private int currentSubMeshIndex = -1;
    }
}
