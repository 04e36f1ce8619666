/*
 * Checks that the general options page saves its controls to HKCU on OnOK and that a new page
 * loads them back in OnAfterCreated. OptionPageProperties reads the stored values in between, and
 * the options key is deleted afterwards.
 */
using System.Windows.Forms;
using AlneRio.Options;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests
{
	[Collection("Options")]
	public class OptionsPageTests
	{
		/// <summary>
		/// Finds the named control anywhere in the page's control tree; no match throws
		/// IndexOutOfRangeException at [0].
		/// </summary>
		static T control<T>(Control page, string name) where T : Control
		{
			return (T)page.Controls.Find(name, true)[0];
		}

		[Fact]
		public void GeneralPage_SavesAndReloadsItsValuesInHKCU()
		{
			try
			{
				using (var page = new OptionsPage())
				{
					page.OnAfterCreated(null);
					// Unchecking the new-process box is expected to read back as CacheProcess
					// false.
					control<CheckBox>(page, "NewProcCheckBox").Checked = false;
					control<CheckBox>(page, "HideOutputCheckBox").Checked = true;
					control<RadioButton>(page, "excludeCategoriesRadioButton").Checked = true;
					control<TextBox>(page, "CategoriesTextBox").Text = "Slow;Database";
					// Choosing the default 64-bit button is expected to store AnyCPU32Bit as
					// false.
					control<RadioButton>(page, "default64BitRadioButton").Checked = true;
					page.OnOK();
				}

				var properties = new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
				Assert.False(properties.CacheProcess);
				Assert.True(properties.HideOutput);
				Assert.Equal("exclude", properties.CategoriesFilter);
				Assert.Equal("Slow;Database", properties.Categories);
				Assert.False(properties.AnyCPU32Bit);

				using (var page = new OptionsPage())
				{
					page.OnAfterCreated(null);
					Assert.False(control<CheckBox>(page, "NewProcCheckBox").Checked);
					Assert.True(control<CheckBox>(page, "HideOutputCheckBox").Checked);
					Assert.True(control<RadioButton>(page, "excludeCategoriesRadioButton").Checked);
					// With the exclude filter loaded, the categories box is expected to be
					// enabled.
					Assert.True(control<TextBox>(page, "CategoriesTextBox").Enabled);
					Assert.True(control<RadioButton>(page, "default64BitRadioButton").Checked);
				}
			}
			finally
			{
				// False lets cleanup run without error if nothing was saved.
				Registry.CurrentUser.DeleteSubKeyTree(OptionPageProperties.OptionsRegistryRoot, false);
			}
		}
	}
}
