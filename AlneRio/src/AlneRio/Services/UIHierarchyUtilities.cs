/*
 * Finds items in an EnvDTE UIHierarchy tree by backslash-separated path while keeping the user's
 * view intact. GetProjectItem tries a direct lookup first, then a walk that expands collapsed
 * nodes as needed, then a lookup with the first path segment removed. The expanding walk runs
 * inside a RestoreSelectedItems scope, which puts back the selection and active window on dispose.
 * The walk restores each node's expanded state itself.
 */
using System;
using EnvDTE;
using System.Diagnostics;

namespace AlneRio.Services {
    public class UIHierarchyUtilities {
        /// <summary>
        /// Captures the selected items and active window at construction. Use it in a using block
        /// so that Dispose restores them.
        /// </summary>
        public class RestoreSelectedItems : IDisposable {
            DTE dte;
            Window activeWindow;

            readonly Array selectedItems;

            public RestoreSelectedItems(UIHierarchy hierarchy) {
                this.dte = hierarchy.DTE;
                this.activeWindow = this.dte.ActiveWindow;
                this.selectedItems = (Array)hierarchy.SelectedItems;
            }

            public void Dispose() {                          
                vsUISelectionType selectionType = vsUISelectionType.vsUISelectionTypeSelect;
                
                // The first item replaces the current selection, and each later one is toggled in,
                // rebuilding the original multi-selection.
                foreach (UIHierarchyItem hierarchyItem in selectedItems) {
                    hierarchyItem.Select(selectionType);
                    selectionType = vsUISelectionType.vsUISelectionTypeToggle;
                }
                
                if (this.dte.ActiveWindow != this.activeWindow) {
                    this.activeWindow.Activate();
                }
            }

            /// <summary>
            /// Lets a caller change which window Dispose reactivates.
            /// </summary>
            public Window ActiveWindow {
                set { activeWindow = value; }
            }
        }

        /// <summary>
        /// Throws only when all three lookups return null.
        /// </summary>
        public static UIHierarchyItem GetProjectItem(UIHierarchy hierarchy, string projectItemName) {
            UIHierarchyItem item = findItem(hierarchy, projectItemName);
            if (item != null) {
                return item;
            }

            item = findItemExpanding(hierarchy, projectItemName);
            if (item != null) {
                Trace.WriteLine("Found after expanding search: " + projectItemName);
                return item;
            }

            item = findItemProjectOnly(hierarchy, projectItemName);
            if (item != null) {
                Trace.WriteLine("Found after project search: " + projectItemName);
                return item;
            }

            throw new Exception("Couldn't find project item: " + projectItemName);
        }

        /// <summary>
        /// Example: "Sln\Proj\a.cs" looks up Sln, then Proj among its children, then a.cs. If a
        /// child isn't found under a collapsed parent, the parent is selected, the default action
        /// is run and the lookup is retried. Returns the last part's item, or null at the first
        /// part that can't be found.
        /// </summary>
        static UIHierarchyItem findItemExpanding(UIHierarchy hierarchy, string projectItemName) {
            using (new RestoreSelectedItems(hierarchy)) {
                UIHierarchyItem item = null;

                UIHierarchyItems items = hierarchy.UIHierarchyItems;
                string[] parts = projectItemName.Split('\\');

                UIHierarchyItem[] partItems = new UIHierarchyItem[parts.Length];
                bool[] expandedState = new bool[parts.Length];

                for (int i = 0; i < parts.Length; ++i) {
                    string name = parts[i];
                    UIHierarchyItem found = findItem(items, name);
                    if (found == null && item != null && !item.UIHierarchyItems.Expanded) {
                        item.Select(vsUISelectionType.vsUISelectionTypeSelect);
                        hierarchy.DoDefaultAction();
                        found = findItem(items, name);
                    }
                    item = found;
                    if (item == null) {
                        break;
                    }
                    items = item.UIHierarchyItems;
                    partItems[i] = item;
                    // Records each node's expanded state as it was when reached, before the next
                    // step may expand it.
                    expandedState[i] = items.Expanded;
                }

                // Restore the expanded state.
                for (int i = 0; i < parts.Length; ++i) {
                    // Walks from the deepest found node up to the root. Nodes whose state changed
                    // get the default action again, and parts never reached stay null and are
                    // skipped.
                    int j = parts.Length - i - 1;
                    
                    UIHierarchyItem partItem = partItems[j];
                    if (partItem == null) {
                        continue;
                    }

                    bool expanded = expandedState[j];
                    if (partItem.UIHierarchyItems.Expanded != expanded) {
                        partItem.Select(vsUISelectionType.vsUISelectionTypeSelect);
                        hierarchy.DoDefaultAction();
                    }
                }

                return item;
            }
        }

        static UIHierarchyItem findItemProjectOnly(UIHierarchy hierarchy, string projectItemName) {
            // With no backslash, IndexOf gives -1 and the whole name is kept. "Sln\Proj\a.cs"
            // becomes "Proj\a.cs".
            int index = projectItemName.IndexOf('\\');
            projectItemName = projectItemName.Substring(index + 1);
            return findItem(hierarchy, projectItemName);
        }

        /// <summary>
        /// Both overloads turn the ArgumentException raised for a missing item into null, so
        /// callers test for null instead.
        /// </summary>
        static UIHierarchyItem findItem(UIHierarchy hierarchy, string path) {
            try {
                return hierarchy.GetItem(path);
            } catch (ArgumentException) {
                return null;
            }
        }

        static UIHierarchyItem findItem(UIHierarchyItems items, string name) {
            try {
                return items.Item(name);
            } catch (ArgumentException) {
                return null;
            }
        }
    }
}
