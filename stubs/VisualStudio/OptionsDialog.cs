// Part of the Visual Studio stand-in: Tools > Options, showing one page of a package, as the
// user changes its controls and presses OK.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace VisualStudio
{
    public static class OptionsDialog
    {
        /// <summary>
        /// Shows the page that the package registers under "Category\Page", sets each control
        /// named by its text (or by its name) to the value given (true or false for check boxes
        /// and option buttons), presses OK and prints the page. The page's window outlives the
        /// dialog, as Visual Studio keeps it for the whole session.
        /// </summary>
        public static void Show(Package package, string categoryAndPage, List<string> settings)
        {
            var names = categoryAndPage.Split('\\');
            var registration = package.GetType().GetCustomAttributes<ProvideOptionPageAttribute>()
                .Single(a => a.CategoryName == names[0] && a.PageName == names[1]);
            var page = (DialogPage)typeof(Package).GetMethod("GetDialogPage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(package, new object[] { registration.PageType });
            var window = (Control)typeof(DialogPage).GetProperty("Window", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            var form = new Form { Text = "Options - " + categoryAndPage, Width = 480, Height = 420 };
            form.Controls.Add(window);
            form.Shown += (sender, e) =>
            {
                foreach (var setting in settings)
                {
                    var pair = setting.Split(new[] { '=' }, 2);
                    var control = controls(window).FirstOrDefault(c => c.Text == pair[0] || c.Name == pair[0])
                        ?? throw new ArgumentException("No control " + pair[0]);
                    if (control is CheckBox checkBox) checkBox.Checked = bool.Parse(pair[1]);
                    else if (control is RadioButton radioButton) radioButton.Checked = bool.Parse(pair[1]);
                    else control.Text = pair[1];
                }
                page.SaveSettingsToStorage();
                Console.WriteLine("------ Options: " + categoryAndPage + " ------");
                foreach (var control in controls(window))
                {
                    if (control is CheckBox checkBox) Console.WriteLine((checkBox.Checked ? "[x] " : "[ ] ") + control.Text);
                    else if (control is RadioButton radioButton) Console.WriteLine((radioButton.Checked ? "(o) " : "( ) ") + control.Text);
                    else if (control is TextBox) Console.WriteLine(control.Name + ": " + control.Text + (control.Enabled ? "" : " (disabled)"));
                }
                form.Controls.Remove(window);
                form.Close();
            };
            Application.Run(form);
        }

        static IEnumerable<Control> controls(Control parent) =>
            parent.Controls.Cast<Control>().OrderBy(c => c.TabIndex).SelectMany(c => new[] { c }.Concat(controls(c)));
    }
}
