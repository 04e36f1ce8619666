// Part of the Visual Studio stand-in: Solution Explorer, a tree of the solution, its projects and
// their items, with a selection.
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;

namespace VisualStudio
{
    public class UIHierarchyStandIn : StandIn
    {
        readonly Dte dte;
        public readonly List<UIHierarchyItemStandIn> Selected = new List<UIHierarchyItemStandIn>();
        UIHierarchyItemStandIn root;

        public UIHierarchyStandIn(Dte dte) : base(typeof(UIHierarchy))
        {
            this.dte = dte;
        }

        public UIHierarchyItemStandIn Root => root ?? (root = new UIHierarchyItemStandIn(this, null, dte.SolutionModel));
        public object UIHierarchyItems => new Items(typeof(EnvDTE.UIHierarchyItems), () => new[] { Root }, i => ((UIHierarchyItemStandIn)i).Name).Proxy;
        public object SelectedItems => Selected.Select(i => i.Proxy).ToArray();
        public object DTE => dte.Proxy;

        /// <summary>
        /// An item by its path, "Solution\Project\Folder\File".
        /// </summary>
        public UIHierarchyItemStandIn Find(string path)
        {
            var names = path.Split('\\');
            if (!string.Equals(names[0], Root.Name, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("No item " + path);
            var item = Root;
            foreach (var name in names.Skip(1))
                item = item.Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No item " + path);
            return item;
        }

        public object GetItem(string names) => Find(names).Proxy;
    }

    public class UIHierarchyItemStandIn : StandIn
    {
        readonly UIHierarchyStandIn hierarchy;
        readonly UIHierarchyItemStandIn parent;
        public readonly StandIn Target;
        List<UIHierarchyItemStandIn> children;

        public UIHierarchyItemStandIn(UIHierarchyStandIn hierarchy, UIHierarchyItemStandIn parent, StandIn target) : base(typeof(UIHierarchyItem))
        {
            this.hierarchy = hierarchy;
            this.parent = parent;
            Target = target;
        }

        public List<UIHierarchyItemStandIn> Children => children ?? (children =
            (Target is SolutionStandIn solution ? solution.ProjectList.Cast<StandIn>()
            : Target is ProjectStandIn project ? project.Items
            : ((ProjectItemStandIn)Target).Children).Select(t => new UIHierarchyItemStandIn(hierarchy, this, t)).ToList());

        public string Name => Target is SolutionStandIn solution ? solution.Name : Target is ProjectStandIn project ? project.Name : ((ProjectItemStandIn)Target).Name;
        public object Object => Target.Proxy;
        public object UIHierarchyItems => new Items(typeof(EnvDTE.UIHierarchyItems), () => Children, i => ((UIHierarchyItemStandIn)i).Name) { Parent = Proxy }.Proxy;
        public object Collection => parent?.UIHierarchyItems ?? hierarchy.UIHierarchyItems;
        public bool IsSelected => hierarchy.Selected.Contains(this);

        public void Select(vsUISelectionType how)
        {
            if (how == vsUISelectionType.vsUISelectionTypeSelect || how == vsUISelectionType.vsUISelectionTypeSetCaret)
                hierarchy.Selected.Clear();
            if (how == vsUISelectionType.vsUISelectionTypeToggle && IsSelected)
                hierarchy.Selected.Remove(this);
            else if (!IsSelected)
                hierarchy.Selected.Add(this);
        }
    }
}
