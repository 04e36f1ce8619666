/// <summary>
/// Compile-time constants giving this assembly's version strings, name, build configuration,
/// strong-name public key and token, and root namespace. Because they are const, their values are
/// copied into any code that reads them. The class is sealed and has a private constructor, so it
/// only holds constants and cannot be instantiated.
/// </summary>
internal sealed class ThisAssembly
{
    internal const string AssemblyVersion = "5.0.0.0";
    internal const string AssemblyFileVersion = "5.0.18100.49234";
    internal const string AssemblyInformationalVersion = "5.0.18100-beta+g52c098c41c";
    internal const string AssemblyName = "AlneRio.VSPackage";
    internal const string AssemblyConfiguration = "Release";
    internal const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010063ba74350a5ba6515691959e388c9d8d605c421512c701723ebd10b123e7d52b06aeb771c6239c4c178210f911044d993a75c0d81876dbb1edbc068e88038d54c9785c873b4a25d9a397624450c7f0529cc1bef49c567d034baf69db123e5e5970366b24ac8d0c053c32690d13e46ec182ea1661fb19e9b1a9d6b313881259ab";
    internal const string PublicKeyToken = "9a03605e3734fabd";
    internal const string RootNamespace = "AlneRio.VSPackage";
    private ThisAssembly()
    {
    }
}
