namespace AlneRio.Configuration {
    using System;
    using Internal.Rothko;

    /// <summary>
    /// The runner configuration as the runner process reads it: the registry runners and the
    /// .tdnet files in its own folder, or in testRunnerConfigPath when one is given.
    /// </summary>
    public class AlneRioConfigurationService {
        readonly string directory;

        public AlneRioConfigurationService(string directory, string testRunnerConfigPath) {
            this.directory = testRunnerConfigPath ?? directory;
        }

        public AlneRioConfiguration GetConfig(IRegistry registry) {
            bool is64Bit = IntPtr.Size == 8;
            return new AlneRioConfiguration(registry, AlneRioConfiguration.RegistryName, is64Bit, new DirectoryInfo(directory));
        }
    }
}
