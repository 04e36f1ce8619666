using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml;
using EnvDTE;
using Extensibility;

namespace TortaTec.ManagedAddIns {
    /// <summary>
    /// An add-in made of the services and command targets that its XML configuration file, beside
    /// its assembly, names:
    /// <code>
    /// &lt;addIn&gt;
    ///   &lt;services&gt;&lt;service type="Namespace.Type, Assembly" .../&gt;&lt;/services&gt;
    ///   &lt;commands&gt;&lt;command name="Name" type="Namespace.Type, Assembly" .../&gt;&lt;/commands&gt;
    /// &lt;/addIn&gt;
    /// </code>
    /// A type that is an IConfigurationSectionHandler is created and asked to Create the object
    /// from its element; any other type is the object, made by its parameterless constructor.
    /// Every object is sited in one container that answers the DTE and each service by its type.
    /// Command "ProgID.Name" goes to the target of command Name.
    /// </summary>
    public class ManagedAddIn : IDTExtensibility2, IDTCommandTarget {
        AddInContainer container;
        readonly Dictionary<string, IDTCommandTarget> commandTargets = new Dictionary<string, IDTCommandTarget>();
        string commandPrefix;

        /// <summary>
        /// The configuration file: the add-in's assembly file name with ".config" added.
        /// </summary>
        public virtual string ConfigurationFile {
            get { return GetType().Assembly.Location + ".config"; }
        }

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom) {
            commandPrefix = ((AddIn)AddInInst).ProgID + ".";
            container = new AddInContainer((DTE)Application);

            // Loaded from the file, so that each element's BaseURI is the file.
            var configuration = new XmlDocument();
            configuration.Load(ConfigurationFile);

            // Every object is made before any is sited, so a Site setter finds each service it
            // fetches, whatever the order in the file.
            var components = new List<IComponent>();
            foreach (XmlElement element in configuration.DocumentElement.SelectNodes("services/service")) {
                object service = create(element);
                container.AddService(service);
                addComponent(components, service);
            }
            foreach (XmlElement element in configuration.DocumentElement.SelectNodes("commands/command")) {
                object commandTarget = create(element);
                commandTargets[element.GetAttribute("name")] = (IDTCommandTarget)commandTarget;
                addComponent(components, commandTarget);
            }
            foreach (IComponent component in components) {
                container.Add(component);
            }
        }

        static void addComponent(List<IComponent> components, object instance) {
            var component = instance as IComponent;
            if (component != null) {
                components.Add(component);
            }
        }

        object create(XmlElement element) {
            Type type = findType(element.GetAttribute("type"));
            object instance = Activator.CreateInstance(type);
            var handler = instance as IConfigurationSectionHandler;
            if (handler != null) {
                return handler.Create(null, null, element);
            }
            return instance;
        }

        /// <summary>
        /// "Namespace.Type, Assembly": the assembly is the file of that name beside the add-in, so
        /// that it binds in the same load context as the add-in itself.
        /// </summary>
        Type findType(string typeName) {
            int comma = typeName.IndexOf(',');
            string assemblyName = typeName.Substring(comma + 1).Trim();
            string directory = Path.GetDirectoryName(ConfigurationFile);
            Assembly assembly = Assembly.LoadFrom(Path.Combine(directory, assemblyName + ".dll"));
            return assembly.GetType(typeName.Substring(0, comma).Trim(), true);
        }

        IDTCommandTarget findCommandTarget(string commandName) {
            IDTCommandTarget commandTarget = null;
            if (commandName != null && commandPrefix != null && commandName.StartsWith(commandPrefix)) {
                commandTargets.TryGetValue(commandName.Substring(commandPrefix.Length), out commandTarget);
            }
            return commandTarget;
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom) {
            if (container != null) {
                container.Dispose();
                container = null;
            }
            commandTargets.Clear();
        }

        public void OnAddInsUpdate(ref Array custom) {
        }

        public void OnStartupComplete(ref Array custom) {
        }

        public void OnBeginShutdown(ref Array custom) {
        }

        public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled) {
            IDTCommandTarget commandTarget = findCommandTarget(CmdName);
            if (commandTarget != null) {
                commandTarget.Exec(CmdName, ExecuteOption, ref VariantIn, ref VariantOut, ref Handled);
            }
        }

        /// <summary>
        /// A command that the configuration does not name is unsupported.
        /// </summary>
        public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText) {
            IDTCommandTarget commandTarget = findCommandTarget(CmdName);
            if (commandTarget == null) {
                StatusOption = vsCommandStatus.vsCommandStatusUnsupported;
                return;
            }
            commandTarget.QueryStatus(CmdName, NeededText, ref StatusOption, ref CommandText);
        }

        /// <summary>
        /// Answers the DTE, then each service by its own type.
        /// </summary>
        class AddInContainer : Container {
            readonly DTE dte;
            readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

            public AddInContainer(DTE dte) {
                this.dte = dte;
            }

            public void AddService(object service) {
                services[service.GetType()] = service;
            }

            protected override object GetService(Type serviceType) {
                if (serviceType == typeof(DTE) || serviceType == typeof(_DTE)) {
                    return dte;
                }
                object service;
                if (services.TryGetValue(serviceType, out service)) {
                    return service;
                }
                return base.GetService(serviceType);
            }
        }
    }
}
