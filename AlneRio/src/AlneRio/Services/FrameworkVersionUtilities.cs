/*
 * Picks the runtime version string to use for a project. On IDE versions before 10.0 it returns
 * runtimeVersion unchanged. Otherwise it parses the project's TargetFrameworkMoniker: .NET
 * Framework targets v2.0 through v3.5 map to Version2 and v4.x maps to Version4. .NET Standard,
 * .NET Core, matching and unknown targets keep runtimeVersion, and warnings go to the listener
 * where the moniker is missing or not understood.
 */
namespace AlneRio.Services {
	using System;
	using EnvDTE;
	using Internal.Rothko;

	public class FrameworkVersionUtilities {
		public const string Version2 = "v2.0.50727";
		public const string Version4 = "v4.0.30319";

		public static string GetFrameworkVersion(IFileFacade fileFacade, Project project, string runtimeVersion,
		                                         IWarningListener warningListener) {
			Version ideVersion = new Version(project.DTE.Version);
			if (ideVersion < new Version("10.0")) {
				/* VS2008 or earlier */
				return runtimeVersion;
			}
			Property property = tryItem(project.Properties, "TargetFrameworkMoniker");
			if (property == null) {
				warningListener.WriteLine("Couldn't find 'TargetFrameworkMoniker' property.");
				return runtimeVersion;
			}
			string moniker = (string) property.Value;
			// For example, ".NETFramework,Version=v4.7.2" parses to Name ".NETFramework" and
			// Version "v4.7.2".
			var parsedMoniker = new TargetFrameworkMoniker(moniker);
			if (parsedMoniker.Version == null) {
				warningListener.WriteLine("Couldn't find 'Version' in TargetFrameworkMoniker: " + moniker);
				return runtimeVersion;
			} else if (parsedMoniker.Name == ".NETStandard") {
				string csprojFilePath = project.FullName;
				string csprojFile = fileFacade.ReadAllText(csprojFilePath, null);
				// For .NET Standard, the project file text is only checked for this element, and a
				// warning is written if it is missing. runtimeVersion is returned either way.
				if (csprojFile.Contains("<CopyLocalLockFileAssemblies>") == false) {
					warningListener.WriteLine(AlneRioServicesResources.NetStandardMissingElementMessage);
				}
				return runtimeVersion;
			} else if (parsedMoniker.Name == ".NETCoreApp") {
				return runtimeVersion;
			} else if (runtimeVersion.StartsWith(parsedMoniker.Version + ".")) {
				return runtimeVersion;
			} else {
				switch (parsedMoniker.Version) {
					case "v2.0":
					case "v3.0":
					case "v3.5":
						// The 3.0 and 3.5 frameworks run on the 2.0 runtime, so all three map to
						// Version2.
						return Version2;
					default:
						if (parsedMoniker.Version.StartsWith("v4.")) {
							return Version4;
						}
						break;
				}
				warningListener.WriteLine("Unknown .NET Framework Version: " + parsedMoniker.Version);
				return runtimeVersion;
			}
		}

		/// <summary>
		/// Any exception from Item is taken to mean that the project has no such property.
		/// </summary>
		private static Property tryItem(Properties properties, string name) {
			try {
				return properties.Item(name);
			} catch {
				return null;
			}
		}

		private class TargetFrameworkMoniker {
			public TargetFrameworkMoniker(string moniker) {
				// Pairs are split on ',' and then on '='. A part with no '=' sets Name, and other
				// keys or pairs with more than one '=' are ignored. Properties not found stay
				// null.
				string[] pairs = moniker.Split(',');
				foreach (string pair in pairs) {
					string[] parts = pair.Split('=');
					switch (parts.Length) {
						case 1:
							Name = parts[0];
							break;
						case 2:
							string key = parts[0];
							string value = parts[1];
							switch (key) {
								case "Version":
									Version = value;
									break;
								case "Profile":
									Profile = value;
									break;
							}
							break;
					}
				}
			}

			public string Name { get; }

			public string Version { get; }

			public string Profile { get; }
		}
	}
}
