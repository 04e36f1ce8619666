// Part of the Visual Studio stand-in: the commands, made from the package's command table (.vsct),
// and Visual Studio's own Build.BuildSelection; and the events that the add-in listens to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EnvDTE;

namespace VisualStudio
{
    public class CommandsStandIn : StandIn
    {
        readonly Dte dte;
        public readonly List<CommandStandIn> List = new List<CommandStandIn>();

        public CommandsStandIn(Dte dte) : base(typeof(Commands), typeof(System.Collections.IEnumerable))
        {
            this.dte = dte;
            List.Add(new CommandStandIn(dte, "Build.BuildSelection", new Guid(Dte.StandardCommandSet97), Dte.BuildSelection));
        }

        /// <summary>
        /// Each button of a command table becomes a command named by its CanonicalName.
        /// </summary>
        public void Load(string vsctFile)
        {
            var table = XDocument.Load(vsctFile).Root;
            XNamespace ns = table.Name.Namespace;
            var symbols = table.Element(ns + "Symbols").Elements(ns + "GuidSymbol").ToList();
            foreach (var button in table.Descendants(ns + "Button"))
            {
                var guidSymbol = symbols.Single(s => s.Attribute("name").Value == button.Attribute("guid").Value);
                var id = guidSymbol.Elements(ns + "IDSymbol").Single(s => s.Attribute("name").Value == button.Attribute("id").Value);
                var strings = button.Element(ns + "Strings");
                List.Add(new CommandStandIn(dte, strings.Element(ns + "CanonicalName").Value, new Guid(guidSymbol.Attribute("value").Value),
                    Convert.ToInt32(id.Attribute("value").Value, 16), strings.Element(ns + "LocCanonicalName")?.Value));
            }
        }

        public CommandStandIn Find(string name) => List.FirstOrDefault(c => c.Name == name) ?? throw new ArgumentException("No command " + name);

        public int Count => List.Count;
        public System.Collections.IEnumerator GetEnumerator() => List.Select(c => c.Proxy).ToList().GetEnumerator();

        public object Item(object index, int id) =>
            (index is string guid && id != -1
                ? List.FirstOrDefault(c => c.Id == id && c.Group == new Guid(guid)) ?? throw new ArgumentException("No command " + guid + " " + id)
                : Find((string)index)).Proxy;

        public void Raise(string guid, int id, ref object customIn, ref object customOut) =>
            List.Single(c => c.Group == new Guid(guid) && c.Id == id).Run(customIn);
    }

    public class CommandStandIn : StandIn
    {
        readonly Dte dte;

        public CommandStandIn(Dte dte, string name, Guid group, int id, string localizedName = null) : base(typeof(Command))
        {
            this.dte = dte;
            Name = name;
            Group = group;
            Id = id;
            LocalizedName = localizedName ?? name;
        }

        public readonly Guid Group;
        public readonly int Id;
        public string Name { get; }
        public string LocalizedName { get; }
        public string Guid => Group.ToString("B").ToUpperInvariant();
        public int ID => Id;
        /// <summary>
        /// Build.BuildSelection needs a project in the selection.
        /// </summary>
        public bool IsAvailable => !(Group == new Guid(Dte.StandardCommandSet97) && Id == Dte.BuildSelection) || dte.SelectedProjects().Any();
        public object DTE => dte.Proxy;
        /// <summary>
        /// Delete does nothing in this stub, whereas Visual Studio's Command.Delete removes the
        /// command.
        /// </summary>
        public void Delete() { }

        /// <summary>
        /// Build.BuildSelection builds the selected projects; the package's commands go to the
        /// package, as a click does.
        /// </summary>
        public void Run(object customIn)
        {
            if (Group == new Guid(Dte.StandardCommandSet97) && Id == Dte.BuildSelection)
                dte.Build(dte.SelectedProjects().ToList());
            else
                dte.Package.Exec(Group, (uint)Id, customIn);
        }
    }

    public class EventsStandIn : StandIn
    {
        public readonly BuildEventsStandIn BuildEventsModel = new BuildEventsStandIn();
        public readonly TaskListEventsStandIn TaskListEventsModel = new TaskListEventsStandIn();

        public EventsStandIn() : base(typeof(EnvDTE.Events))
        {
        }

        public object BuildEvents => BuildEventsModel.Proxy;
        /// <summary>
        /// The filter is ignored and one shared source serves every call, whereas Visual Studio
        /// passes to each TaskListEvents only the tasks in its filter's category.
        /// </summary>
        public object get_TaskListEvents(string filter) => TaskListEventsModel.Proxy;
        public object DebuggerEvents => new DebuggerEventsStandIn().Proxy;
    }

    public class BuildEventsStandIn : StandIn
    {
        _dispBuildEvents_OnBuildBeginEventHandler onBuildBegin;

        public BuildEventsStandIn() : base(typeof(EnvDTE.BuildEvents), typeof(_dispBuildEvents_Event))
        {
        }

        public void add_OnBuildBegin(_dispBuildEvents_OnBuildBeginEventHandler handler) => onBuildBegin += handler;
        public void remove_OnBuildBegin(_dispBuildEvents_OnBuildBeginEventHandler handler) => onBuildBegin -= handler;
        public void RaiseOnBuildBegin() => onBuildBegin?.Invoke(vsBuildScope.vsBuildScopeProject, vsBuildAction.vsBuildActionBuild);
    }

    public class TaskListEventsStandIn : StandIn
    {
        _dispTaskListEvents_TaskNavigatedEventHandler taskNavigated;

        public TaskListEventsStandIn() : base(typeof(EnvDTE.TaskListEvents), typeof(_dispTaskListEvents_Event))
        {
        }

        public void add_TaskNavigated(_dispTaskListEvents_TaskNavigatedEventHandler handler) => taskNavigated += handler;
        public void remove_TaskNavigated(_dispTaskListEvents_TaskNavigatedEventHandler handler) => taskNavigated -= handler;
        public void RaiseTaskNavigated(TaskItemStandIn item, ref bool handled) => taskNavigated?.Invoke((TaskItem)item.Proxy, ref handled);
    }

    public class DebuggerEventsStandIn : StandIn
    {
        public DebuggerEventsStandIn() : base(typeof(EnvDTE.DebuggerEvents), typeof(_dispDebuggerEvents_Event))
        {
        }
    }
}
