/// <summary>
/// Holds the assembly name, build configuration and version strings as compile-time constants for
/// the assembly attributes in AssemblyInfo.cs. The private constructor prevents instances.
/// </summary>
internal sealed class ThisAssembly {
    internal const string AssemblyVersion = "5.0.0.0";
    internal const string AssemblyFileVersion = "5.0.18100.49234";
    internal const string AssemblyInformationalVersion = "5.0.18100-beta+g52c098c41c";
    internal const string AssemblyName = "AlneRio.Options";
    internal const string AssemblyConfiguration = "Release";
    internal const string RootNamespace = "AlneRio.Options";

    private ThisAssembly() {
    }
}
