namespace NUnitAddin
{
	/// <summary>
	/// Several globals used by the NUnit add-in.
	/// </summary>
	class NUnitAddInGlobals
	{
		/// <summary>
		/// Progid of the COM server coclass.
		/// </summary>
		public const string ProgId = "NUnitAddIn.ManagedAddIn.Connect";
	}

	/// <summary>
	/// Names of the test runners.
	/// </summary>
	class NUnitAddInTestRunners
	{
		/// <summary>
		/// Runner and command names share several values (Client, Default, Mono, Rotor, Net10 to
		/// Net12), so a bare string doesn't tell which set it came from.
		/// </summary>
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

	/// <summary>
	/// Names of the commands.
	/// </summary>
	class NUnitAddInCommands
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
