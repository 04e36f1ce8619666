// Plain stand-in for .NET Reflector's program: it loads the assemblies and the add-ins named in its
// /configuration file, gives the add-ins the services they ask for, makes a member of a loaded
// assembly the browser's active item (/select:<Namespace.Type>.<Member>) and clicks an add-in's
// button on that item's context menu (/click:<text>), printing what it does; then it ends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Reflector.CodeModel;

namespace Reflector
{
    static class Program
    {
        static int Main(string[] args)
        {
            string option(string name) => args.Where(a => a.StartsWith("/" + name + ":")).Select(a => a.Substring(name.Length + 2)).FirstOrDefault();
            var sections = readConfiguration(option("configuration"));
            var services = new Services();
            var assemblies = entries(sections, "[AssemblyManager]").Where(File.Exists).Select(Assembly.LoadFrom).ToList();
            Console.WriteLine("Reflector stand-in: assemblies " + string.Join(", ", assemblies.Select(a => a.GetName().Name)));
            var packages = new List<IPackage>();
            foreach (var file in entries(sections, "[AddInManager]"))
            {
                foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(t => typeof(IPackage).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var package = (IPackage)Activator.CreateInstance(type, true);
                    package.Load(services);
                    packages.Add(package);
                    Console.WriteLine("Reflector stand-in: loaded add-in " + type.FullName);
                }
            }
            foreach (var bar in services.Bars)
                Console.WriteLine("Reflector stand-in: " + bar.Key + ": " + string.Join(", ", bar.Value.Items.OfType<Button>().Select(b => b.Text)));

            var select = option("select");
            if (select != null)
            {
                // The active item is always a method here, found by its declaring type's full name
                // and its own name; in Reflector the browser's active item can also be a type,
                // field, property, event, module or assembly.
                services.ActiveItem = assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    .Where(m => m.DeclaringType.FullName + "." + m.Name == select).Select(m => new MethodDeclaration(m)).FirstOrDefault();
                Console.WriteLine("Reflector stand-in: selected " + (services.ActiveItem == null ? "nothing" : select));
            }
            var click = option("click");
            if (click != null && services.ActiveItem != null)
            {
                var button = services.Bars["Browser.MethodDeclaration"].Items.OfType<Button>().First(b => b.Text == click);
                try
                {
                    button.Click(button, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Reflector stand-in: " + click + ": " + e.GetType().FullName + ": " + e.Message);
                    return 1;
                }
            }
            packages.ForEach(p => p.Unload());
            return 0;
        }

        static Dictionary<string, List<string>> readConfiguration(string file)
        {
            var sections = new Dictionary<string, List<string>>();
            List<string> values = null;
            foreach (var line in file == null ? new string[0] : File.ReadAllLines(file))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    sections[line] = values = new List<string>();
                else if (line.Length > 0 && values != null)
                    values.Add(Environment.ExpandEnvironmentVariables(line.Trim('"')));
            }
            return sections;
        }

        static IEnumerable<string> entries(Dictionary<string, List<string>> sections, string name) =>
            sections.TryGetValue(name, out var values) ? values : new List<string>();
    }

    class Services : IServiceProvider, ICommandBarManager, ICommandBarCollection, IAssemblyBrowser, IAssemblyCache
    {
        public readonly Dictionary<string, Bar> Bars = new Dictionary<string, Bar>();

        /// <summary>
        /// Only the interfaces that Services itself implements are answered, and any other type
        /// gets null; Reflector also serves others, such as IAssemblyManager, which this stub
        /// leaves null.
        /// </summary>
        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
        public ICommandBarCollection CommandBars => this;
        public ICommandBar this[string identifier] => Bars.TryGetValue(identifier, out var bar) ? bar : Bars[identifier] = new Bar();
        public object ActiveItem { get; set; }
    }

    class Bar : ICommandBar, ICommandBarItemCollection
    {
        public readonly List<ICommandBarItem> Items = new List<ICommandBarItem>();

        ICommandBarItemCollection ICommandBar.Items => this;
        public ICommandBarSeparator AddSeparator() => add(new Separator());
        public ICommandBarButton AddButton(string text, Image image, EventHandler clickHandler) => add(new Button { Text = text, Image = image, Click = clickHandler });
        public void Remove(ICommandBarItem item) => Items.Remove(item);
        T add<T>(T item) where T : ICommandBarItem { Items.Add(item); return item; }
    }

    class Separator : ICommandBarSeparator { }

    class Button : ICommandBarButton
    {
        public string Text;
        public Image Image;
        public EventHandler Click;
    }
}
