/*
 * A dialog, opened by double-clicking the tray icon, whose property grid shows the
 * TestRunnerServer's public properties such as the process ID and manager URL.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace AlneRio.TestRunner.Server
{
	public class TestRunnerServerForm : Form {
	    private PropertyGrid AboutPropertyGrid;

	    private Container components = null;

	    public TestRunnerServerForm(TestRunnerServer server) {
	        InitializeComponent();
	        AboutPropertyGrid.SelectedObject = server;
	    }
		
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		private void InitializeComponent() {
			AboutPropertyGrid = new System.Windows.Forms.PropertyGrid();
			this.SuspendLayout();
			// 
			// AboutPropertyGrid
			// 
			AboutPropertyGrid.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			AboutPropertyGrid.CommandsVisibleIfAvailable = true;
			AboutPropertyGrid.LargeButtons = false;
			AboutPropertyGrid.LineColor = System.Drawing.SystemColors.ScrollBar;
			AboutPropertyGrid.Location = new System.Drawing.Point(8, 8);
			AboutPropertyGrid.Name = "AboutPropertyGrid";
			AboutPropertyGrid.Size = new System.Drawing.Size(440, 192);
			AboutPropertyGrid.TabIndex = 4;
			AboutPropertyGrid.Text = "AboutPropertyGrid";
			AboutPropertyGrid.ViewBackColor = System.Drawing.SystemColors.Window;
			AboutPropertyGrid.ViewForeColor = System.Drawing.SystemColors.WindowText;
			// 
			// TestRunnerServerForm
			// 
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			ClientSize = new System.Drawing.Size(456, 206);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																	  this.AboutPropertyGrid});
			this.Name = "TestRunnerServerForm";
			this.Text = "Test Runner Process Info";
			this.ResumeLayout(false);				
		}
		
		private void TestRunnerManagerLabel_Click(object sender, System.EventArgs e) {
		
		}
	}
}
