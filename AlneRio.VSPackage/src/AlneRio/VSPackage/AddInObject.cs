/*
 * Loads a type from an assembly file, creates one instance of it and drives that one object
 * through two COM interfaces: the extensibility interface connects it, and the command-target
 * interface runs commands and reports their status. The constructor does the loading, so it must
 * succeed before anything else is called. Connect hands the instance the DTE and an AddIn object
 * whose only data is the type name. After that, Exec and QueryStatus forward command names to the
 * same instance.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE80;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IExtensibility = Extensibility.IDTExtensibility2;
using EnvDTE;

namespace AlneRio.VSPackage
{
    public class AddInObject
    {
        /// <summary>
        /// AddIn implementation passed to the add-in in OnConnection; ProgID is its only member
        /// that carries a value.
        /// </summary>
        private class AddInFacade : AddIn
        {
            public AddInFacade(string progId)
            {
                this.ProgID = progId;
            }

            /// <summary>
            /// Set once in the constructor from the add-in's type name.
            /// </summary>
            public string ProgID { get; }
            public AddIns Collection
            {
                get { throw new NotImplementedException(); }
            }

            public bool Connected
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public DTE DTE
            {
                get { throw new NotImplementedException(); }
            }

            public string Description
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public string Guid
            {
                get { throw new NotImplementedException(); }
            }


            public string Name
            {
                get { throw new NotImplementedException(); }
            }

            public object Object
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public void Remove()
            {
                throw new NotImplementedException();
            }

            public string SatelliteDllPath
            {
                get { throw new NotImplementedException(); }
            }
        }

        private DTE dte;
        private AddIn addIn;
        private IExtensibility extensibility;
        private IDTCommandTarget commandTarget;

        public AddInObject(DTE dte, string assemblyFile, string typeName)
        {
            this.dte = dte;
            // The AddIn object is built before loading, so it exists even if a later step in this
            // constructor throws.
            this.addIn = new AddInFacade(typeName);
            var assembly = Assembly.LoadFrom(assemblyFile);
            // GetType returns null for an unknown type name, and CreateInstance then throws
            // ArgumentNullException.
            Type type = assembly.GetType(typeName);
            var obj = Activator.CreateInstance(type);
            // Both fields hold the same instance; each cast throws InvalidCastException if the
            // type lacks that interface.
            this.extensibility = (IExtensibility)obj;
            this.commandTarget = (IDTCommandTarget)obj;
        }

        public void Connect()
        {
            // Passed by reference as null; anything the add-in stores in it is discarded.
            Array custom = null;
            // AfterStartup tells the add-in that the IDE is already running when it connects.
            this.extensibility.OnConnection(
                this.dte, Extensibility.ext_ConnectMode.ext_cm_AfterStartup,
                this.addIn, ref custom);
        }

        /// <summary>
        /// The add-in may change customIn and set customOut, but both are dropped; only the handled
        /// flag comes back, and it stays false if the add-in never sets it.
        /// </summary>
        public bool Exec(string cmdName, vsCommandExecOption execOption, object customIn = null)
        {
            object customOut = null;
            bool handled = false;
            this.commandTarget.Exec(cmdName, execOption,
                ref customIn, ref customOut, ref handled);
            return handled;
        }

        public vsCommandStatus QueryStatus(string cmdName)
        {
            vsCommandStatusTextWanted statusText = vsCommandStatusTextWanted.vsCommandStatusTextWantedNone;
            // Seeded as supported and enabled, so a command the add-in leaves untouched reports
            // both flags; with no text requested, commandText is ignored afterwards.
            vsCommandStatus status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            object commandText = "";
            this.commandTarget.QueryStatus(cmdName, statusText,
                ref status, ref commandText);
            return status;
        }
    }
}
