// Part of the Visual Studio stand-in: the solution services that tell whether a project must be
// built: a project is up to date when its assembly is newer than its project file and sources.
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    public class SolutionServiceStandIn : StandIn
    {
        readonly SolutionStandIn solution;

        public SolutionServiceStandIn(SolutionStandIn solution) : base(typeof(IVsSolution), typeof(IVsSolutionBuildManager))
        {
            this.solution = solution;
        }

        public int GetProjectOfUniqueName(string uniqueName, out IVsHierarchy hierarchy)
        {
            var project = solution.ProjectList.FirstOrDefault(p => p.UniqueName == uniqueName);
            hierarchy = project == null ? null : (IVsHierarchy)new HierarchyStandIn(project).Proxy;
            return project == null ? unchecked((int)0x80070057) : 0;
        }

        public int FindActiveProjectCfg(IntPtr reserved1, IntPtr reserved2, IVsHierarchy project, IVsProjectCfg[] activeConfiguration)
        {
            activeConfiguration[0] = (IVsProjectCfg)new ProjectConfigurationStandIn(From<HierarchyStandIn>(project).Project).Proxy;
            return 0;
        }
    }

    public class HierarchyStandIn : StandIn
    {
        public readonly ProjectStandIn Project;

        public HierarchyStandIn(ProjectStandIn project) : base(typeof(IVsHierarchy))
        {
            Project = project;
        }
    }

    /// <summary>
    /// A project's active configuration, which is also its buildable configuration.
    /// </summary>
    public class ProjectConfigurationStandIn : StandIn
    {
        readonly ProjectStandIn project;

        public ProjectConfigurationStandIn(ProjectStandIn project)
            : base(typeof(IVsProjectCfg2), typeof(IVsProjectCfg), typeof(IVsBuildableProjectCfg))
        {
            this.project = project;
        }

        public int get_BuildableProjectCfg(out IVsBuildableProjectCfg buildable)
        {
            buildable = (IVsBuildableProjectCfg)Proxy;
            return 0;
        }

        public int QueryStartUpToDateCheck(uint options, int[] supported, int[] ready)
        {
            if (supported != null) supported[0] = 1;
            if (ready != null) ready[0] = 1;
            return 0;
        }

        public int StartUpToDateCheck(IVsOutputWindowPane pane, uint options)
        {
            var sources = Directory.EnumerateFiles(project.Directory, "*", SearchOption.AllDirectories)
                .Where(f => !f.Substring(project.Directory.Length).Split(Path.DirectorySeparatorChar).Any(part => part == "bin" || part == "obj"));
            bool upToDate = File.Exists(project.AssemblyPath)
                && sources.All(f => File.GetLastWriteTimeUtc(f) <= File.GetLastWriteTimeUtc(project.AssemblyPath));
            return upToDate ? 0 : unchecked((int)0x80004005);
        }
    }
}
