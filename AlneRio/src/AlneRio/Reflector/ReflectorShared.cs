/*
 * Defines the variable name used for the IDE's main window handle.
 */
namespace AlneRio.Reflector {
	internal class ReflectorShared {
		public const string WINDOW_HANDLE_VARIABLE_NAME = "DTE_MainWindow";
	}
}
