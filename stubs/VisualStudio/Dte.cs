// Part of the Visual Studio stand-in: the DTE, its windows (documents, Output, Error List, Task
// List, Solution Explorer), the status bar, commands, events and the solution build.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EnvDTE;
using EnvDTE80;

namespace VisualStudio
{
    public class Dte : StandIn
    {
        public const string StandardCommandSet97 = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
        public const int BuildSelection = 892;

        public SolutionStandIn SolutionModel;
        public readonly List<DocumentStandIn> DocumentList = new List<DocumentStandIn>();
        public readonly OutputWindowStandIn Output;
        public readonly WindowStandIn OutputWindow, ErrorListWindow, TaskListWindow, SolutionExplorerWindow;
        public readonly StatusBarStandIn StatusBarModel = new StatusBarStandIn();
        public readonly ErrorListStandIn ErrorList = new ErrorListStandIn();
        public readonly TaskListStandIn TaskList;
        public readonly CommandsStandIn CommandTable;
        public readonly EventsStandIn EventsModel = new EventsStandIn();
        public readonly UIHierarchyStandIn SolutionExplorer;
        public readonly Dictionary<Guid, object> Services = new Dictionary<Guid, object>();
        WindowStandIn active;
        public DocumentStandIn LastDocument;
        public PackageCommands Package;

        public Dte() : base(typeof(DTE), typeof(_DTE), typeof(DTE2), typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider))
        {
            Output = new OutputWindowStandIn(this);
            TaskList = new TaskListStandIn(this);
            SolutionExplorer = new UIHierarchyStandIn(this);
            CommandTable = new CommandsStandIn(this);
            DebuggerModel = new DebuggerStandIn(this);
            OutputWindow = new WindowStandIn(this, Constants.vsWindowKindOutput, "Output", Output);
            ErrorListWindow = new WindowStandIn(this, "{D78612C7-9962-4B83-95D9-268046DAD23A}", "Error List", ErrorList);
            TaskListWindow = new WindowStandIn(this, Constants.vsWindowKindTaskList, "Task List", TaskList);
            SolutionExplorerWindow = new WindowStandIn(this, Constants.vsWindowKindSolutionExplorer, "Solution Explorer", SolutionExplorer);
            Active = SolutionExplorerWindow;
        }

        /// <summary>
        /// 17.0, or the version that VisualStudioVersion names, as if that Visual Studio were started.
        /// </summary>
        public string Version => Environment.GetEnvironmentVariable("VisualStudioVersion") ?? "17.0";
        public string Name => "Microsoft Visual Studio";
        /// <summary>
        /// Edition is fixed to Enterprise and Mode to design mode, whereas Visual Studio reports
        /// its own edition and switches mode while debugging.
        /// </summary>
        public string Edition => "Enterprise";
        public string RegistryRoot => @"Software\Microsoft\VisualStudio\" + Version;
        public vsIDEMode Mode => vsIDEMode.vsIDEModeDesign;
        public object DTE => Proxy;
        public object Solution => SolutionModel?.Proxy;
        public object StatusBar => StatusBarModel.Proxy;
        public object Commands => CommandTable.Proxy;
        public object Events => EventsModel.Proxy;
        public object MainWindow => new WindowStandIn(this, "{MainWindow}", "Visual Studio", null).Proxy;
        /// <summary>
        /// The active window; the active document is the one that was active last.
        /// </summary>
        public WindowStandIn Active
        {
            get => active;
            set { active = value; LastDocument = value.Document ?? LastDocument; }
        }

        public object ActiveWindow => Active.Proxy;
        public object ActiveDocument => LastDocument?.Proxy;
        public object Documents => new Items(typeof(Documents), () => DocumentList, d => ((DocumentStandIn)d).Name).Proxy;
        public object Windows => new WindowsStandIn(this).Proxy;
        /// <summary>
        /// ToolWindows and SourceControl are null here, whereas Visual Studio returns objects for
        /// them.
        /// </summary>
        public object ToolWindows => null;
        public object ItemOperations => new ItemOperationsStandIn(this).Proxy;
        public object SourceControl => null;
        public readonly DebuggerStandIn DebuggerModel;
        public object Debugger => DebuggerModel.Proxy;

        public object ActiveSolutionProjects => SelectedProjects().Select(p => p.Proxy).ToArray();
        public object SelectedItems => new Items(typeof(SelectedItems),
            () => Selection().Select(o => (StandIn)new SelectedItemStandIn(o))).Proxy;

        /// <summary>
        /// What the user has selected: the active document's item, or Solution Explorer's items.
        /// </summary>
        public IEnumerable<StandIn> Selection() => Active.Document != null
            ? new StandIn[] { Active.Document.Item }
            : SolutionExplorer.Selected.Select(item => item.Target);

        public IEnumerable<ProjectStandIn> SelectedProjects() => Selection()
            .Select(o => o as ProjectStandIn ?? (o as ProjectItemStandIn)?.Project).Where(p => p != null).Distinct();

        public void ExecuteCommand(string commandName, string commandArgs)
        {
            // File.SaveAll does nothing here, matching the documents' Save, which writes no file;
            // commandArgs are never passed on, unlike Visual Studio, which hands them to the
            // command.
            if (commandName == "File.SaveAll") return;
            CommandTable.Find(commandName).Run(null);
        }

        public DocumentStandIn FindDocument(string path) => DocumentList.FirstOrDefault(d => d.FullName == path);

        /// <summary>
        /// Opens a document in a window; like Visual Studio, this does not activate the window.
        /// </summary>
        public DocumentStandIn OpenDocument(ProjectItemStandIn item)
        {
            var document = FindDocument(item.FullPath);
            if (document == null)
            {
                document = new DocumentStandIn(this, item);
                DocumentList.Add(document);
            }
            return document;
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            // riid is ignored and the registered service's IUnknown is returned; a Guid missing
            // from Services gives the failure code, with no other provider asked.
            ppvObject = Services.TryGetValue(guidService, out var service) ? Marshal.GetIUnknownForObject(service) : IntPtr.Zero;
            return ppvObject == IntPtr.Zero ? unchecked((int)0x80004002) : 0;
        }

        /// <summary>
        /// Builds the given projects with dotnet build, writing to the Output window's Build pane.
        /// </summary>
        public bool Build(IEnumerable<ProjectStandIn> projects)
        {
            // Unlike Visual Studio's own build, each project runs through dotnet build in turn,
            // with no configuration passed, so dotnet's default applies; its output and errors go
            // to the Build pane.
            var build = SolutionModel.Build;
            build.State = vsBuildState.vsBuildStateInProgress;
            EventsModel.BuildEventsModel.RaiseOnBuildBegin();
            var pane = Output.Pane("Build");
            int failed = 0;
            foreach (var project in projects)
            {
                pane.OutputString("------ Build started: Project: " + project.Name + " ------" + Environment.NewLine);
                var info = new ProcessStartInfo("dotnet", "build \"" + project.FullPath + "\" -nologo -v q")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (var process = System.Diagnostics.Process.Start(info))
                {
                    pane.OutputString(process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd());
                    process.WaitForExit();
                    if (process.ExitCode != 0) failed++;
                }
            }
            build.LastBuildInfo = failed;
            build.State = vsBuildState.vsBuildStateDone;
            StatusBarModel.Text = failed == 0 ? "Build succeeded" : "Build failed";
            return failed == 0;
        }
    }

    public class WindowsStandIn : StandIn
    {
        readonly Dte dte;

        public WindowsStandIn(Dte dte) : base(typeof(EnvDTE.Windows), typeof(System.Collections.IEnumerable))
        {
            this.dte = dte;
        }

        IEnumerable<WindowStandIn> all() => new[] { dte.OutputWindow, dte.ErrorListWindow, dte.TaskListWindow, dte.SolutionExplorerWindow }
            .Concat(dte.DocumentList.Select(d => d.Window));

        public int Count => all().Count();
        public System.Collections.IEnumerator GetEnumerator() => all().Select(w => w.Proxy).ToList().GetEnumerator();

        public object Item(object index) =>
            (all().FirstOrDefault(w => string.Equals(w.ObjectKind, index as string, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No window " + index)).Proxy;
    }

    public class WindowStandIn : StandIn
    {
        readonly Dte dte;
        readonly StandIn content;
        public readonly DocumentStandIn Document;

        public WindowStandIn(Dte dte, string objectKind, string caption, StandIn content, DocumentStandIn document = null) : base(typeof(Window))
        {
            this.dte = dte;
            ObjectKind = objectKind;
            Caption = caption;
            this.content = content;
            Document = document;
        }

        public string ObjectKind { get; }
        public string Kind => Document != null ? "Document" : "Tool";
        public string Caption { get; }
        public bool Visible { get; set; } = true;
        public bool AutoHides => false;
        /// <summary>
        /// HWnd is always zero here, as there is no native window.
        /// </summary>
        public IntPtr HWnd => IntPtr.Zero;
        public vsWindowType Type => Document != null ? vsWindowType.vsWindowTypeDocument : vsWindowType.vsWindowTypeToolWindow;
        public object Object => content?.Proxy;
        public object DTE => dte.Proxy;
        public void Activate() => dte.Active = this;
        public object get_Document() => Document?.Proxy;
        /// <summary>
        /// Close does nothing: the window stays in Windows and its document in DocumentList, unlike
        /// Visual Studio, which closes it.
        /// </summary>
        public void Close(vsSaveChanges saveChanges) { }
    }

    public class StatusBarStandIn : StandIn
    {
        public StatusBarStandIn() : base(typeof(StatusBar))
        {
        }

        public string Text { get; set; } = "";
        public bool Highlighted;
        public void Highlight(bool highlight) => Highlighted = highlight;
        public void Clear() { Text = ""; Highlighted = false; }
        /// <summary>
        /// Animate and Progress ignore their arguments and change nothing here.
        /// </summary>
        public void Animate(bool on, object animationType) { }
        public void Progress(bool inProgress, string label, int amountCompleted, int total) { }
    }

    public class OutputWindowStandIn : StandIn
    {
        readonly Dte dte;
        public readonly List<OutputWindowPaneStandIn> Panes = new List<OutputWindowPaneStandIn>();

        public OutputWindowStandIn(Dte dte) : base(typeof(OutputWindow))
        {
            this.dte = dte;
        }

        public OutputWindowPaneStandIn Pane(string name)
        {
            lock (Panes)
            {
                var pane = Panes.FirstOrDefault(p => p.Name == name);
                if (pane == null) Panes.Add(pane = new OutputWindowPaneStandIn(dte, name));
                return pane;
            }
        }

        public object OutputWindowPanes => new PanesStandIn(this).Proxy;
        public object ActivePane => Panes.FirstOrDefault()?.Proxy;
        public object Parent => dte.OutputWindow.Proxy;
    }

    public class PanesStandIn : StandIn
    {
        readonly OutputWindowStandIn output;

        public PanesStandIn(OutputWindowStandIn output) : base(typeof(OutputWindowPanes), typeof(System.Collections.IEnumerable))
        {
            this.output = output;
        }

        public int Count => output.Panes.Count;
        public System.Collections.IEnumerator GetEnumerator() => output.Panes.Select(p => p.Proxy).ToList().GetEnumerator();
        public object Add(string name) => output.Pane(name).Proxy;
        public object Item(object index) =>
            (output.Panes.FirstOrDefault(p => p.Name == index as string) ?? throw new ArgumentException("No pane " + index)).Proxy;
    }

    public class OutputWindowPaneStandIn : StandIn
    {
        readonly Dte dte;
        public readonly StringBuilder Text = new StringBuilder();
        readonly TextDocumentStandIn textDocument;
        readonly List<TaskItemStandIn> items = new List<TaskItemStandIn>();

        public OutputWindowPaneStandIn(Dte dte, string name) : base(typeof(OutputWindowPane))
        {
            this.dte = dte;
            Name = name;
            textDocument = new TextDocumentStandIn(() => { lock (Text) return Text.ToString(); }, null);
        }

        public string Name { get; }
        /// <summary>
        /// A new GUID is made on every read, whereas a Visual Studio pane keeps one identifier.
        /// </summary>
        public string Guid => "{" + System.Guid.NewGuid() + "}";
        public object TextDocument => textDocument.Proxy;
        public object DTE => dte.Proxy;
        public void OutputString(string text) { lock (Text) Text.Append(text); }

        /// <summary>
        /// Clearing the pane also takes away the Error List and Task List items that it put there.
        /// </summary>
        public void Clear()
        {
            lock (Text) Text.Clear();
            lock (items)
            {
                lock (dte.ErrorList.Items) dte.ErrorList.Items.RemoveAll(items.Contains);
                lock (dte.TaskList.Items) dte.TaskList.Items.RemoveAll(items.Contains);
                items.Clear();
            }
        }

        public void Activate() { }
        public void ForceItemsToTaskList() { }

        /// <summary>
        /// The text goes to the pane; the item goes to the Error List, or to the Task List when
        /// its priority is low, and belongs to the pane.
        /// </summary>
        public void OutputTaskItemString(string text, vsTaskPriority priority, string subCategory, vsTaskIcon icon,
            string fileName, int line, string description, bool force)
        {
            OutputString(text);
            var item = new TaskItemStandIn(dte, subCategory, description, fileName, line, priority);
            lock (items) items.Add(item);
            if (priority == vsTaskPriority.vsTaskPriorityLow)
                dte.TaskList.Add(item);
            else
                dte.ErrorList.Add(item);
        }
    }

    public class TaskItemStandIn : StandIn
    {
        readonly Dte dte;

        public TaskItemStandIn(Dte dte, string category, string description, string fileName, int line, vsTaskPriority priority) : base(typeof(TaskItem))
        {
            this.dte = dte;
            Category = category;
            Description = description;
            FileName = fileName;
            Line = line;
            Priority = priority;
        }

        public string Category { get; }
        /// <summary>
        /// SubCategory is always empty and Displayed always true here.
        /// </summary>
        public string SubCategory => "";
        public string Description { get; }
        public string FileName { get; }
        public int Line { get; }
        public vsTaskPriority Priority { get; }
        public bool Displayed => true;
        public object DTE => dte.Proxy;
        public void Delete() => dte.TaskList.Items.Remove(this);

        /// <summary>
        /// Navigating an item: the Task List's TaskNavigated handlers are asked first.
        /// </summary>
        public void Navigate()
        {
            bool handled = false;
            dte.EventsModel.TaskListEventsModel.RaiseTaskNavigated(this, ref handled);
            if (!handled && FileName != null && File.Exists(FileName))
            {
                var item = dte.SolutionModel.FindItem(FileName);
                if (item != null)
                {
                    var document = dte.OpenDocument(item);
                    document.SelectionModel.MoveToLineAndOffset(Line, 1, false);
                    dte.Active = document.Window;
                }
            }
        }

        public override string ToString() => (FileName != null && Line > 0 ? FileName + "(" + Line + "): " : FileName != null ? FileName + ": " : "") + Description?.Split('\n')[0].TrimEnd();
    }

    public class ErrorListStandIn : StandIn
    {
        public readonly List<TaskItemStandIn> Items = new List<TaskItemStandIn>();

        public ErrorListStandIn() : base(typeof(ErrorList))
        {
        }

        public void Add(TaskItemStandIn item) { lock (Items) Items.Add(item); }
        /// <summary>
        /// ErrorItems is null here, while Visual Studio returns the collection of the Error List's
        /// entries.
        /// </summary>
        public object ErrorItems => null;
    }

    public class TaskListStandIn : StandIn
    {
        readonly Dte dte;
        public readonly List<TaskItemStandIn> Items = new List<TaskItemStandIn>();

        public TaskListStandIn(Dte dte) : base(typeof(TaskList))
        {
            this.dte = dte;
        }

        public void Add(TaskItemStandIn item) { lock (Items) Items.Add(item); }
        public object TaskItems => new TaskItemsStandIn(dte, this).Proxy;
        public object DTE => dte.Proxy;
    }

    public class TaskItemsStandIn : StandIn
    {
        readonly Dte dte;
        readonly TaskListStandIn taskList;

        public TaskItemsStandIn(Dte dte, TaskListStandIn taskList) : base(typeof(TaskItems), typeof(System.Collections.IEnumerable))
        {
            this.dte = dte;
            this.taskList = taskList;
        }

        public int Count => taskList.Items.Count;
        public System.Collections.IEnumerator GetEnumerator() { lock (taskList.Items) return taskList.Items.Select(i => i.Proxy).ToList().GetEnumerator(); }
        public object Item(object index) => taskList.Items[(int)index - 1].Proxy;

        /// <summary>
        /// icon, checkable, canUserDelete, flushItem and subCategory are ignored.
        /// </summary>
        public object Add(string category, string subCategory, string description, vsTaskPriority priority, object icon,
            bool checkable, string file, int line, bool canUserDelete, bool flushItem)
        {
            var item = new TaskItemStandIn(dte, category, description, file, line, priority);
            taskList.Add(item);
            return item.Proxy;
        }
    }

    public class SolutionBuildStandIn : StandIn
    {
        readonly SolutionStandIn solution;

        public SolutionBuildStandIn(SolutionStandIn solution) : base(typeof(SolutionBuild))
        {
            this.solution = solution;
        }

        public vsBuildState State = vsBuildState.vsBuildStateNotStarted;
        public vsBuildState BuildState => State;
        public int LastBuildInfo { get; set; }
        public object ActiveConfiguration => new SolutionConfigurationStandIn(solution).Proxy;
        public object Parent => solution.Proxy;
        /// <summary>
        /// waitForBuildToFinish is ignored, as the build always finishes before returning;
        /// BuildProject also ignores the configuration it is given.
        /// </summary>
        public void Build(bool waitForBuildToFinish) => solution.Dte.Build(solution.ProjectList);
        public void BuildProject(string solutionConfiguration, string projectUniqueName, bool waitForBuildToFinish) =>
            solution.Dte.Build(solution.ProjectList.Where(p => p.UniqueName == projectUniqueName));
    }

    public class SolutionConfigurationStandIn : StandIn
    {
        readonly SolutionStandIn solution;

        public SolutionConfigurationStandIn(SolutionStandIn solution) : base(typeof(SolutionConfiguration))
        {
            this.solution = solution;
        }

        /// <summary>
        /// The name is always Debug, unlike Visual Studio, where it follows the chosen
        /// configuration.
        /// </summary>
        public string Name => "Debug";

        /// <summary>
        /// Every project of the solution is built in its configuration.
        /// </summary>
        public object SolutionContexts => new Items(typeof(EnvDTE.SolutionContexts),
            () => solution.ProjectList.Select(p => (StandIn)new Fake(new Dictionary<string, Func<object[], object>> {
                ["get_ProjectName"] = a => p.UniqueName,
                ["get_ShouldBuild"] = a => true,
            }, typeof(SolutionContext))), c => ((SolutionContext)c.Proxy).ProjectName).Proxy;
    }

    public class SelectedItemStandIn : StandIn
    {
        readonly StandIn target;

        public SelectedItemStandIn(StandIn target) : base(typeof(SelectedItem))
        {
            this.target = target;
        }

        public object Project => (target as ProjectStandIn)?.Proxy;
        public object ProjectItem => (target as ProjectItemStandIn)?.Proxy;
        public string Name => (target as ProjectStandIn)?.Name ?? (target as ProjectItemStandIn)?.Name;
    }

    public class ItemOperationsStandIn : StandIn
    {
        readonly Dte dte;

        public ItemOperationsStandIn(Dte dte) : base(typeof(ItemOperations))
        {
            this.dte = dte;
        }

        public object OpenFile(string fileName, string viewKind)
        {
            // viewKind is ignored; a file that FindItem does not find is printed to the console
            // and null is returned, whereas Visual Studio opens it in an editor and returns its
            // window.
            var item = dte.SolutionModel.FindItem(fileName);
            if (item == null)
            {
                // A file outside the solution, such as a report, is shown by its own viewer.
                Console.WriteLine("devenv: opened " + fileName + ": " + File.ReadAllText(fileName).Trim());
                return null;
            }
            var document = dte.OpenDocument(item);
            dte.Active = document.Window;
            return document.Window.Proxy;
        }
    }
}
