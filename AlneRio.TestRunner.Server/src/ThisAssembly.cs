/*
 * Holds the assembly's identity as compile-time constants: versions, name, build configuration,
 * strong-name public key and token, and root namespace. The private constructor prevents
 * instances.
 */
using System.Diagnostics;

internal sealed class ThisAssembly {
    internal const string AssemblyVersion = "5.0.0.0";
    internal const string AssemblyFileVersion = "5.0.18100.49234";
    internal const string AssemblyInformationalVersion = "5.0.18100-beta+g52c098c41c";
    internal const string AssemblyName = "AlneRio.TestRunner.Server";
    internal const string AssemblyConfiguration = "Debug";

    internal const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010065b41e4b62a379ae19844d3ecea45c58deff421f8af455d5c1ea115e715dca9d9d6d5c03181d6c82da605a5807f7d7f94531ab830de6bada5207068ea084eced8a5357dbd47fd369e9d74df22da87ea5b9b8167355bd12d7bc7e57b0412395815fc4a31b81082b7eae01e8f181829d9088aaaf132530f09858966fc53a637c9e";
    /// <summary>
    /// The token is the short form derived from PublicKey, so the two change together.
    /// </summary>
    internal const string PublicKeyToken = "50ecb853f8c6b8d2";

    internal const string RootNamespace = "AlneRio.TestRunner.Server";

    private ThisAssembly() {
    }
}
