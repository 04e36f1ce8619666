/*
 * A background-loaded Visual Studio package that connects a separate add-in assembly and routes
 * its own menu commands to it. InitializeAsync switches to the main thread, gets the DTE, finds
 * the add-in assembly next to this assembly or through a registry value, and then creates and
 * connects an AddInObject. Both IOleCommandTarget methods resolve each command GUID and ID to a
 * DTE Command and forward its LocalizedName to the add-in. Until addInObject is set, both report
 * every command as not supported. The package also registers GeneralOptionPage under "AlneRio.Net"
 * / "General".
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Extensibility;
using Task = System.Threading.Tasks.Task;

namespace AlneRio.VSPackage
{
    internal static class GuidList
    {
        /// <summary>
        /// Kept as a const string so it can be used in the Guid attribute below.
        /// </summary>
        public const string guidAlneRioPkgString = "bca1b950-36b0-45ae-a30a-2c12aeec3b2a";
    }

    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideOptionPage(typeof(GeneralOptionPage), "AlneRio.Net", "General", 0, 0, true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}", Microsoft.VisualStudio.Shell.PackageAutoLoadFlags.BackgroundLoad)]
    [InstalledProductRegistration("AlneRio.Net", "Zero friction testing for Visual Studio", "4.3", IconResourceID = 400)]  // Retrieved by Help/About and Registration dialogs
    [Guid(GuidList.guidAlneRioPkgString)]
    public sealed class AlneRioPackage : AsyncPackage, IOleCommandTarget
    {
        /// <summary>
        /// Used both to probe the install directory and to build the path that is loaded.
        /// </summary>
        private const string AddInAssemblyFileName = "AlneRio.dll";
        /// <summary>
        /// Full name of the type that AddInObject looks up in that assembly.
        /// </summary>
        private const string AddInTypeName = "AlneRio.NET";
        private DTE dte;
        private AddInObject addInObject;

        public AlneRioPackage()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture,
                "Entering constructor for: {0}", this.ToString()));
        }

        protected override async Task InitializeAsync(CancellationToken cancellationToken,
            IProgress<ServiceProgressData> progress)
        {
            // Any exception is traced and swallowed, so a failed load leaves addInObject null and
            // the commands unsupported instead of failing package load.
            try
            {
                // When initialized, we are using a background thread.
                await this.JoinableTaskFactory.SwitchToMainThreadAsync();

                // It is only later we can get the MPF services.
                this.dte = (DTE)await GetServiceAsync(typeof(SDTE));

                // Times the lookup and connect and traces them under the caller's label; the early
                // returns below still dispose it.
                using (new TraceTimer())
                {
                    deleteAddInCommands(this.dte);

                    string installDir = findInstallDir();
                    // Null means neither this assembly's folder nor the registry gave a directory.
                    if (installDir == null)
                    {
                        dte.StatusBar.Text = "Couldn't find 'InstallDir' for AlneRio.Net";
                        return;
                    }
                    string assemFile = Path.Combine(installDir, AddInAssemblyFileName);
                    if (!File.Exists(assemFile))
                    {
                        dte.StatusBar.Text = "Couldn't find: " + assemFile;
                        return;
                    }
                    // The constructor loads and instantiates the add-in, and Connect then hands it
                    // the DTE.
                    addInObject = new AddInObject(dte, assemFile, AddInTypeName);
                    addInObject.Connect();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Without a connected add-in no command is supported.
            if (this.addInObject == null)
            {
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            }
            Command command = this.findCommand(pguidCmdGroup, nCmdID);
            // The command's input, such as the cref of GoToCref, goes on to the add-in.
            object input = pvaIn == IntPtr.Zero ? null : Marshal.GetObjectForNativeVariant(pvaIn);
            // The add-in's handled flag is not used; once connected, Exec returns 0 (S_OK).
            this.addInObject.Exec(command.LocalizedName, (vsCommandExecOption)nCmdexecopt, input);
            return 0;
        }

        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            if (this.addInObject == null)
            {
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            }
            // Each of the cCmds entries gets its cmdf overwritten with the add-in's
            // vsCommandStatus flags; pCmdText is left unchanged.
            for (int i = 0; i < cCmds; i++)
            {
                Command command = this.findCommand(pguidCmdGroup, prgCmds[i].cmdID);
                prgCmds[i].cmdf = (uint)this.addInObject.QueryStatus(command.LocalizedName);
            }
            return 0;
        }

        private Command findCommand(Guid pguidCmdGroup, uint nCmdID)
        {
            // Builds the brace-wrapped upper-case form, so bca1b950-36b0-… becomes
            // "{BCA1B950-36B0-…}" before the DTE lookup by GUID and ID.
            string guid = "{" + pguidCmdGroup.ToString().ToUpper() + "}";
            return this.dte.Commands.Item(guid, (int)nCmdID);
        }

        /// <summary>
        /// Prefers the folder that holds this package's assembly when AlneRio.dll sits beside it;
        /// otherwise returns the registry InstallDir value, or null if that is absent as well.
        /// </summary>
        private static string findInstallDir()
        {
            string currentDir = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);
            if (File.Exists(Path.Combine(currentDir, AddInAssemblyFileName)))
            {
                return currentDir;
            }

            return findHKLMSoftware32Value("TortaTec\\AlneRio.NET",
                "InstallDir");
        }

        private static string findHKLMSoftware32Value(
            string keyName, string valueName)
        {
            // Registry.GetValue takes the full key path, root name included, and returns the
            // default given here (null) when the key or value is missing; the native view is read
            // first, then the Wow6432Node view used by 32-bit programs on 64-bit Windows.
            string hklmSoftware = @"HKEY_LOCAL_MACHINE\SOFTWARE";

            string v = (string) Registry.GetValue(
                Path.Combine(hklmSoftware, keyName), valueName, null);
            if (v != null) return v;

            return (string) Registry.GetValue(
                Path.Combine(hklmSoftware, "Wow6432Node", keyName),
                valueName, null);
        }

        private static void deleteAddInCommands(DTE dte)
        {
            // The outer catch traces failures from enumerating dte.Commands itself.
            try
            {
                foreach (Command command in dte.Commands)
                {
                    // The per-command catch traces a failing command and lets the loop go on to
                    // the next one.
                    try
                    {
                        // Only commands named with the "AlneRio.NET." prefix and carrying the GUID
                        // below reach the trace line.
                        if (!command.Name.StartsWith("AlneRio.NET.")) continue;
                        string commandGuid = command.Guid;
                        if (commandGuid != "{1E58696E-C90F-11D2-AAB2-00C04F688DDE}")
                            continue;
                        Trace.WriteLine("Delete: " + command.Name + ", "
                            + command.Guid + ", " + command.ID);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex);
                    }
                }
            }
            catch (Exception ex2)
            {
                Trace.WriteLine(ex2);
            }
        }
    }
}
