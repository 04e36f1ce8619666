#define TRACE


/// <summary>
/// Assembly specific versioning information.
/// </summary>
internal sealed class ThisAssembly
{
	/// <summary>
	/// The assembly version (dotted form) of this component.
	/// </summary>
	internal const string AssemblyVersion = "5.0.0.0";

	/// <summary>
	/// The file version (dotted form) of this component.
	/// </summary>
	internal const string AssemblyFileVersion = "5.0.18100.49234";

	/// <summary>
	/// The informational version of this component.
	/// </summary>
	internal const string AssemblyInformationalVersion = "5.0.18100-beta+g52c098c41c";

	/// <summary>
	/// Gets the assembly name of this component.
	/// </summary>
	internal const string AssemblyName = "AlneRio";

	/// <summary>
	/// Gets the assembly configuration of this component.
	/// </summary>
	internal const string AssemblyConfiguration = "Debug";

	/// <summary>
	/// Gets the root namespace of this component.
	/// </summary>
	internal const string RootNamespace = "AlneRio";

	/// <summary>
	/// Prevents a default instance of the ThisAssembly class from being created.
	/// </summary>
	private ThisAssembly()
	{
	}
}
