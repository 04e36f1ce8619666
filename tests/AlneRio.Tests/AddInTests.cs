/*
 * Connects the NET add-in to a DTE built with Fake, giving it an output pane whose text is
 * collected in output and a window lookup that hands out the output window or the task list, then
 * drives QueryStatus and Exec as Visual Studio would. xunit makes a new instance for each test, so
 * every test gets its own freshly connected add-in. Fake records the names of the calls it
 * receives, and the tests read those records to see which services hooked into the DTE.
 */
using System;
using System.Text;
using EnvDTE;
using Extensibility;
using Xunit;

namespace AlneRio.Tests
{
	/// <summary>
	/// The add-in connected with its shipped configuration to a fake DTE.
	/// </summary>
	public class AddInTests
	{
		readonly DTE dte = Fake.Of<DTE>();
		readonly NET addIn = new NET();
		readonly StringBuilder output = new StringBuilder();

		public AddInTests()
		{
			Fake.Get(dte).On("get_Version", _ => "17.0");
			var pane = Fake.Of<OutputWindowPane>();
			// Everything the add-in writes to its pane ends up in output.
			Fake.Get(pane).On("OutputString", args => output.Append(args[0]));
			var outputWindow = Fake.Of<OutputWindow>();
			Fake.Get(outputWindow.OutputWindowPanes).On("Add", args => pane);
			var taskList = Fake.Of<TaskList>();
			// Each lookup gives a new fake window. The output window kind gets the output window,
			// and every other kind gets the task list.
			Fake.Get(dte.Windows).On("Item", args =>
			{
				var window = Fake.Of<Window>();
				object windowObject = (string)args[0] == Constants.vsWindowKindOutput ? (object)outputWindow : taskList;
				Fake.Get(window).On("get_Object", _ => windowObject);
				return window;
			});
			var addInInstance = Fake.Of<AddIn>();
			// The commands queried below all start with this ProgID followed by a dot.
			Fake.Get(addInInstance).On("get_ProgID", _ => "AlneRio.NET");
			Array custom = null;
			addIn.OnConnection(dte, ext_ConnectMode.ext_cm_AfterStartup, addInInstance, ref custom);
		}

		vsCommandStatus queryStatus(string command)
		{
			// The status starts as supported and enabled, so a status the add-in leaves untouched
			// reads back as both.
			var status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
			object text = null;
			addIn.QueryStatus(command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			return status;
		}

		bool exec(string command)
		{
			object variantIn = null, variantOut = null;
			bool handled = false;
			// handled tells whether the add-in took the command; an unknown one leaves it false.
			addIn.Exec(command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
			return handled;
		}

		[Fact]
		public void OnConnection_CreatesAndSitesEveryService()
		{
			var calls = Fake.Get(dte).Calls;
			Assert.Contains("add_OnBuildBegin", calls);      // VSTestListener
			Assert.Contains("add_TaskNavigated", calls);     // TaskListService
			Assert.Contains("get_MainWindow", calls);        // ReflectorService
			// Abort is hidden while nothing runs (VSTestRunner); Repeat Test Run is disabled
			// until a run has happened (TestRunnersService, VSTestRunner, TestTargetService).
			Assert.Equal(vsCommandStatus.vsCommandStatusInvisible, queryStatus("AlneRio.NET.Abort"));
			// Supported without Enabled is how a disabled command reads back.
			Assert.Equal(vsCommandStatus.vsCommandStatusSupported, queryStatus("AlneRio.NET.RepeatTestRun"));
		}

		[Fact]
		public void ExecBuild_RaisesTheBuildCommand()
		{
			var buildCommand = Fake.Of<Command>();
			// The Build command needs an available command with an ID; the test then expects
			// "Raise" among the calls the DTE fake recorded.
			Fake.Get(buildCommand).On("get_IsAvailable", _ => true).On("get_ID", _ => 892);
			Fake.Get(dte.Commands).On("Item", _ => buildCommand);

			Assert.True(exec("AlneRio.NET.Build"));
			Assert.Contains("Raise", Fake.Get(dte).Calls);
		}

		[Fact]
		public void QueryStatus_HidesATestWithCommandWhoseRunnerIsUnavailable()
		{
			// TypeMock's runner is there only where TypeMock is installed.
			Assert.Equal(vsCommandStatus.vsCommandStatusInvisible | vsCommandStatus.vsCommandStatusUnsupported, queryStatus("AlneRio.NET.TypeMock"));
			Assert.Equal(vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported, queryStatus("AlneRio.NET.Client"));
		}

		[Fact]
		public void UnknownCommand_IsUnsupportedAndNotHandled()
		{
			Assert.False(exec("AlneRio.NET.Unknown"));
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, queryStatus("AlneRio.NET.Unknown"));
			// A command without the add-in's prefix is unsupported as well.
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, queryStatus("Other.Build"));
		}
	}
}
