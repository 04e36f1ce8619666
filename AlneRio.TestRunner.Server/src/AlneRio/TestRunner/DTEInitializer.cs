/*
 * Hands the DTE object from a service provider to another AppDomain. The constructor takes its
 * IUnknown pointer, creates a RemoteDTEInitializer inside that domain and calls SetUp; Dispose
 * calls TearDown. Without a DTE, nothing is created and Dispose does nothing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;
using Marshal=System.Runtime.InteropServices.Marshal;

namespace AlneRio.TestRunner {
    public class DTEInitializer : IDisposable {
		RemoteDTEInitializer remoteDTEInit;

        public DTEInitializer(IServiceProvider serviceProvider, AppDomain domain, string assemblyPath = null)
        {
			object dte = tryGetDTE(serviceProvider);
			if (dte != null) {
				IntPtr pUnk = Marshal.GetIUnknownForObject(dte);

                Type remoteDTEInitType = typeof(RemoteDTEInitializer);
                remoteDTEInit = (RemoteDTEInitializer) domain.CreateInstanceFromAndUnwrap(remoteDTEInitType.Assembly.CodeBase, remoteDTEInitType.FullName);

                remoteDTEInit.SetUp(pUnk, assemblyPath);

          }
		}

		public void Dispose() {
			if (remoteDTEInit != null) {
				remoteDTEInit.TearDown();
			}
		}

		/// <summary>
		/// A null provider or any exception from the lookup counts as no DTE.
		/// </summary>
		static object tryGetDTE(IServiceProvider serviceProvider) {
			try {
				if (serviceProvider == null) {
					return null;
				}

				return getDTE(serviceProvider);
			}
			catch {
				return null;
			}
		}

		static object getDTE(IServiceProvider serviceProvider) {
			return serviceProvider.GetService(typeof(DTE));
		}
	}
}
