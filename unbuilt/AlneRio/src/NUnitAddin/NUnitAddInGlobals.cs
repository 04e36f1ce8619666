/*
 * Groups string constants used as names: one program identifier, a set of test runner names and a
 * set of command names, all internal to the assembly.
 */
namespace NUnitAddin
{
	internal class NUnitAddInGlobals
	{		
		public const string ProgId = "NUnitAddIn.ManagedAddIn.Connect";
	}
	
	/// <summary>
	/// Client, Default, Mono, Rotor, Net10, Net11 and Net12 carry the same text as in
	/// NUnitAddInCommands, so a bare string cannot show which set it came from.
	/// </summary>
	internal class NUnitAddInTestRunners
	{
		public const string Server = "Server";
		public const string Client = "Client";
		public const string Debug = "Debug";
		public const string Default = "Default";
		public const string Mono = "Mono";
		public const string Rotor = "Rotor";
		public const string Net10 = "Net10";
		public const string Net11 = "Net11";
		public const string Net12 = "Net12";
	}
	
	internal class NUnitAddInCommands
	{
		public const string Help = "Help";
		public const string Debugger = "Debugger";
		public const string Client = "Client";
		public const string DTE = "DTE";
		public const string Default = "Default";
		public const string NUnit = "NUnit";
		public const string Mono = "Mono";
		public const string Rotor = "Rotor";
		public const string Net10 = "Net10";
		public const string Net11 = "Net11";
		public const string Net12 = "Net12"; 
		public const string Build = "Build";
		public const string Abort = "Abort";
		public const string Project = "Project";
		public const string Solution = "Solution";
	}
}
