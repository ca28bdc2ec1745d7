/*
 * Models one node of a named permission tree whose Parent links are left out of JSON. Children are
 * reached by name through the indexer. UpdateHeirarchy restores Parent links top-down after
 * building or deserializing. Node then yields the dotted path from the root, computed once on
 * first read and cached.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
    public class PermissionsTreeNode : IPermissionsTreeNode
    {
        private string _DisplayName = null;

        public string Name { get; set; }

        public string DisplayName
        {
            // A blank or whitespace display name falls back to Name passed through DeCamelCase.
            get => string.IsNullOrWhiteSpace(_DisplayName) ? Name.DeCamelCase() : _DisplayName;
            set
            {
                _DisplayName = value;
            }
        }

        public string Description { get; set; }

        [JsonIgnore]
        public IPermissionsTreeNode Parent { get; set; }
        public IList<IPermissionsTreeNode> Children { get; set; }

        public IPermissionsTreeNode this[string key]
        {
            get => Children.FirstOrDefault(c => c.Name == key);
            set
            {
                // Adds value only when no child already has the name key; value's own Name is not
                // compared with key, and an existing child is not replaced.
                if(!Children.Any(c => c.Name == key))
                {
                    Children.Add(value);
                }
            }
        }

        public PermissionsTreeNode() {
            Children = new List<IPermissionsTreeNode>();
        }

        public void UpdateHeirarchy()
        {
            // Locks the Children list while walking it, then recurses so every descendant points
            // to its parent.
            lock (Children)
            {
                foreach (var child in Children)
                {
                    child.Parent = this;
                    child.UpdateHeirarchy();
                }
            }
        }

        public void Add(PermissionsTreeNode value)
        {
            // Contains compares nodes, not names, so a different node with the same Name can still
            // be added.
            if (!this.Children.Contains(value)) {
               this.Children.Add(value);
            }
        }

        public bool Remove(string node)
        {
            // lets just do children, not parent
            var child = this[node];
            if(child != null)
            {
                Children.Remove(child);
                return true;
            }

            return false;
        }

        public override string ToString() {
            return $"{DisplayName} : {Name} ({Children.Count})";
        }

        private string GetFullNodeName()
        {
            IPermissionsTreeNode next = this;

            var list = new List<string>();

            // Walks up Parent links, inserting each name at the front so names run root first, and
            // drops blank names: root "" then "Core" then "Start" gives "Core.Start".
            do
            {
                list.Insert(0, next.Name);
                next = next.Parent;
            } while (next != null);
            
            return string.Join(".", list.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        string _Node = null;

        public string Node {
            get {

                if (_Node == null)
                {
                    _Node = GetFullNodeName();
                }
                return _Node;
            }
            set => _Node = value;
        }

        public bool ContainsNode(string node)
        {
            return this.Children.Any(c => c.Name == node);
        }
    }
}
