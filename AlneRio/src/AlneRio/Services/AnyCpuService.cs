/*
 * Decides whether an assembly file should be run in a 32-bit process. It reads the file's
 * processor architecture from AssemblyName through reflection, and for architecture-neutral
 * assemblies it falls back to the AnyCPU32Bit option.
 */
namespace AlneRio.Services {
	using System.ComponentModel;
	using System.Reflection;
	using AlneRio.Options;

	public class AnyCpuService : Component {
		public AnyCpuService()
			: this(new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot)) {
		}

		public AnyCpuService(OptionPageProperties optionPageProperties) {
			this.optionPageProperties = optionPageProperties;
			// The property is looked up by reflection. If it is absent, every file reports None
			// and is treated as requiring x86.
			processorArchitectureProperty = typeof(AssemblyName).GetProperty("ProcessorArchitecture");
		}

		public bool Is32Bit(string file) {
			bool required;
			return Is32Bit(file, out required);
		}

		/// <summary>
		/// required tells whether the assembly itself fixes the bitness. Only MSIL and unmapped
		/// values leave the choice to the option.
		/// </summary>
		public bool Is32Bit(string file, out bool required) {
			switch (getProcessorArchitecture(file)) {
				case ProcessorArchitecture.IA64:
				case ProcessorArchitecture.Amd64:
					required = true;
					return false;
				case ProcessorArchitecture.None:
				case ProcessorArchitecture.X86:
					required = true;
					return true;
				default:
					required = false;
					return optionPageProperties.AnyCPU32Bit;
			}
		}

		private ProcessorArchitecture getProcessorArchitecture(string file) {
			if (processorArchitectureProperty == null) {
				return ProcessorArchitecture.None;
			}
			// GetAssemblyName reads the manifest of the file without loading the assembly, and it
			// throws for files that are not assemblies.
			AssemblyName name = AssemblyName.GetAssemblyName(file);
			return (ProcessorArchitecture) processorArchitectureProperty.GetValue(name, null);
		}

		/// <summary>
		/// The member order matches System.Reflection.ProcessorArchitecture (None = 0 through Amd64
		/// = 4), so the boxed value casts across. Arm (5) has no member here and falls into the
		/// default branch.
		/// </summary>
		private enum ProcessorArchitecture {
			None,
			MSIL,
			X86,
			IA64,
			Amd64,
		}

		private OptionPageProperties optionPageProperties;
		private PropertyInfo processorArchitectureProperty;
	}
}
