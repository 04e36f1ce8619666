/*
 * Names the environment variable that findParentDTE reads for the parent window handle.
 */
namespace AlneRio.Reflector {
	internal class ReflectorShared
	{
		public const string WINDOW_HANDLE_VARIABLE_NAME = "DTE_MainWindow";
		
		public ReflectorShared()
		{
		}
	}
}
