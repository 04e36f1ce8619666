/*
 * Puts a tray icon for the test runner process on screen, with the manager URL as its tooltip. The
 * Stop item ends the message loop, and a double-click opens a dialog with the server's properties.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AlneRio.TestRunner.Server
{
	public class TestRunnerControl : System.Windows.Forms.UserControl
	{
	    TestRunnerServer _server;
		
		private System.Windows.Forms.NotifyIcon TestRunnerNotifyIcon;
		private System.Windows.Forms.ContextMenu TestRunnerContextMenu;
		private System.Windows.Forms.MenuItem StopMenuItem;
		
		private System.ComponentModel.IContainer components;
	    
		public TestRunnerControl(TestRunnerServer server)
		{
		    InitializeComponent();
		    
		    // The icon is a manifest resource scoped to this type's namespace; if it is absent,
		    // the Icon constructor throws.
		    System.IO.Stream iconStream = GetType().Assembly.GetManifestResourceStream(GetType(), "launch.ico");
            Icon icon = new Icon(iconStream);
            TestRunnerNotifyIcon.Icon = icon;
            TestRunnerNotifyIcon.Text = server.TestRunnerManagerURL;
		    
		    _server = server;
		}

		protected override void Dispose( bool disposing )
		{
			if(disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
	
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(TestRunnerControl));
			this.TestRunnerNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.TestRunnerContextMenu = new System.Windows.Forms.ContextMenu();
			this.StopMenuItem = new System.Windows.Forms.MenuItem();
			this.TestRunnerNotifyIcon.ContextMenu = this.TestRunnerContextMenu;
			this.TestRunnerNotifyIcon.Text = "Test Runner";
			this.TestRunnerNotifyIcon.Visible = true;
			this.TestRunnerNotifyIcon.DoubleClick += new System.EventHandler(this.TestRunnerNotifyIcon_DoubleClick);
			this.TestRunnerContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																								   this.StopMenuItem});
			this.StopMenuItem.Index = 0;
			this.StopMenuItem.Text = "Stop";
			this.StopMenuItem.Click += new System.EventHandler(this.StopMenuItem_Click);
			this.Name = "TestRunnerControl";
			this.Size = new System.Drawing.Size(150, 130);
		}

	    private void StopMenuItem_Click(object sender, System.EventArgs e) {
	        // Application.Run in TestRunnerServer then returns, the control is disposed and the
	        // process exits.
	        Application.Exit();
	    }
		
		private void TestRunnerNotifyIcon_DoubleClick(object sender, System.EventArgs e) {
		    using (TestRunnerServerForm form = new TestRunnerServerForm(_server)) {
		        form.ShowDialog(this);
		    }
		}
	}
}
