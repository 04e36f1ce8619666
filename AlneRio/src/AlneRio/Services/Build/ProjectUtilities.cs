/*
 * Decides whether a project needs building. It asks the Visual Studio shell for the project's
 * active configuration, runs that configuration's up-to-date check, and then recurses through
 * project references. The constructor gets the solution and build-manager services from the DTE
 * once. Answers are cached by project unique name for as long as the instance lives, so a project
 * referenced by several others is checked only once. Any exception during the check is counted as
 * out of date.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell.Interop;

namespace AlneRio.Services.Build {

	public class ProjectUtilities {

		Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider;
		IVsSolution solution;
		IVsSolutionBuildManager solutionBuildManager;
		/// <summary>
		/// Maps a project's UniqueName to a boxed bool. Hashtable returns null for a missing key,
		/// and cachingIsBuildRequired treats that null as not yet computed.
		/// </summary>
		IDictionary isBuildRequiredCache = new Hashtable();

		public ProjectUtilities(EnvDTE.DTE dte) {
			serviceProvider = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte;
			solution = (IVsSolution)getService(serviceProvider, typeof(SVsSolution));
			solutionBuildManager = (IVsSolutionBuildManager)getService(serviceProvider, typeof(SVsSolutionBuildManager));
		}

		// VS2005-compatible version of 'Microsoft.VisualStudio.Shell.Ole.GetService'
		static object getService(
			Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, Type serviceType) {

			// The service type's GUID goes in as the service ID and the IUnknown ID as the
			// interface. The constructor then casts the wrapped object to the interface it needs.
			Guid iidService = serviceType.GUID;
			Guid iidUnknown = new Guid("{00000000-0000-0000-C000-000000000046}");
			IntPtr ppvObject;

			serviceProvider.QueryService(ref iidService, ref iidUnknown, out ppvObject);

			// The wrapper holds its own reference, so the one that QueryService returned is released.
			object service = Marshal.GetObjectForIUnknown(ppvObject);
			Marshal.Release(ppvObject);
			return service;
		}


		public bool IsBuildRequired(EnvDTE.Project project) {
			return cachingIsBuildRequired(project);
		}

		bool cachingIsBuildRequired(EnvDTE.Project project) {
			string key = project.UniqueName;
			object o = isBuildRequiredCache[key];
			if (o != null) {
				return (bool)o;
			}
			bool required = isBuildRequired(project);
			isBuildRequiredCache[key] = required;
			return required;
		}

		/// <summary>
		/// A project needs building when it is itself out of date, or when any project it
		/// references needs building, checked recursively through the cache. References with no
		/// SourceProject are skipped. A project without a VSProject object is judged on itself
		/// alone.
		/// </summary>
		bool isBuildRequired(EnvDTE.Project project) {
			if (!isUpToDate(project)) {
				return true;
			}
			VSLangProj.VSProject vsProject = project.Object as VSLangProj.VSProject;
			if (vsProject == null) {
				return false;
			}

			foreach (VSLangProj.Reference reference in vsProject.References) {
				EnvDTE.Project sourceProject = reference.SourceProject;
				if (sourceProject == null) continue;
				if (cachingIsBuildRequired(sourceProject)) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns true when there is no active configuration or no buildable configuration. It
		/// returns false when a query fails, when QueryStartUpToDateCheck writes 0 to its first
		/// output, or when StartUpToDateCheck fails, so the project gets built.
		/// </summary>
		bool isUpToDate(EnvDTE.Project project) {
			try {
				IVsHierarchy hierarchy;
				ErrorHandler.ThrowOnFailure(solution.GetProjectOfUniqueName(project.UniqueName, out hierarchy));

				IVsProjectCfg2[] cfgs = new IVsProjectCfg2[1];
				ErrorHandler.ThrowOnFailure(solutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, cfgs));
				if (cfgs[0] == null) {
					return true;
				}

				IVsBuildableProjectCfg buildable;
				ErrorHandler.ThrowOnFailure(cfgs[0].get_BuildableProjectCfg(out buildable));
				if (buildable == null) {
					return true;
				}

				int[] isUpToDate = new int[1];
				int[] hrResult = new int[1];
				if (ErrorHandler.Failed(buildable.QueryStartUpToDateCheck((uint)VsUpToDateCheckFlags.VSUTDCF_DTEEONLY, isUpToDate, hrResult)) || isUpToDate[0] == 0) {
					return false;
				}
				if (ErrorHandler.Failed(buildable.StartUpToDateCheck(null, (uint)VsUpToDateCheckFlags.VSUTDCF_DTEEONLY))) {
					return false;
				}
			}
			catch (Exception ex) {
				// Exceptions raised by ThrowOnFailure end up here. Both branches return false; the
				// F# case differs only in not being traced.
				if (ex is ArgumentException && isFsProject(project)) {
					// Ignore this exception. Occurs in F# projects for some reason.
					return false;
				}
				Trace.WriteLine(ex);
				return false;
			}

			return true;
		}

		static bool isFsProject(EnvDTE.Project project) {
			return new Guid(project.Kind) == new Guid("f2a71f9b-5d33-465a-a702-920d77279786");
		}

		class ErrorHandler {

			/// <summary>
			/// A negative int is a failure: S_OK (0) and S_FALSE (1) succeed, while any value with
			/// the top bit set fails.
			/// </summary>
			public static bool Failed(int hr) {
				return hr < 0;
			}

			public static bool Succeeded(int hr) {
				return hr >= 0;
			}

			public static int ThrowOnFailure(int hr) {
				if (Failed(hr)) {
					Marshal.ThrowExceptionForHR(hr);
				}
				return hr;
			}
		}
	}
}
