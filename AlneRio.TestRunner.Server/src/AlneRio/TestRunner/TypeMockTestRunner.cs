/*
 * A ClientTestRunner that is available only when RegistryUtilities.FindHKMU finds an InstallDir
 * value under the TypeMock.NET key; the base checks then apply as well.
 */
using AlneRio.Services;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Client;
using AlneRio.TestRunner.Framework;

namespace AlneRio.TestRunner {
	public class TypeMockTestRunner : ClientTestRunner {
		public TypeMockTestRunner() {
		}

		public override bool Available {
			get {
				string regValue = RegistryUtilities.FindHKMU(@"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir");
				if (regValue == null) {
					return false;
				}
				return base.Available;
			}
		}
	}
}
