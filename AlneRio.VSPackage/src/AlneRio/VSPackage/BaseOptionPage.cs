/*
 * A Visual Studio options page that delegates to a tools-options page object created from a type
 * name. The constructor creates that object, so it exists before the shell asks for Window. The
 * object serves as the page's window, OnAfterCreated(null) does the loading and OnOK does the
 * saving.
 */
using System;
using Microsoft.VisualStudio.Shell;
using Win32Window = System.Windows.Forms.IWin32Window;

namespace AlneRio.VSPackage
{
    public class BaseOptionPage : DialogPage
    {
        private EnvDTE.IDTToolsOptionsPage page;

        public BaseOptionPage(string typeName)
        {
            this.page = this.createOptionsPage(typeName);
        }

        private EnvDTE.IDTToolsOptionsPage createOptionsPage(string typeName)
        {
            // For a type outside this assembly the name must be assembly-qualified; an unknown
            // name gives null, and CreateInstance then throws.
            var type = Type.GetType(typeName);
            var obj = Activator.CreateInstance(type);
            return (EnvDTE.IDTToolsOptionsPage)obj;
        }

        protected override Win32Window Window
        {
            // The options object itself must implement IWin32Window, or this cast throws.
            get { return (Win32Window)this.page; }
        }

        public override void LoadSettingsFromStorage()
        {
            this.page.OnAfterCreated(null);
        }

        public override void SaveSettingsToStorage()
        {
            this.page.OnOK();
        }
    }
}
