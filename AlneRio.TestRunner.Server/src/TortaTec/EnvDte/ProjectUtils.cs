/*
 * Finds where a project's built assembly lives, builds backslash-separated display names for
 * projects, and enumerates the projects of a solution or selection. GetAssemblyPath joins the
 * project directory, an output folder read from the active configuration (macros expanded by
 * ExpandMacros) and the first .dll or .exe of the "Built" output group. ProjectVisitor walks
 * solutions and selections, descending through solution folders, and raises ProjectVisited for
 * every other project; ProjectCollector gathers these in visit order for FindProjectsInSolution
 * and FindSelectedProjects. Many helpers catch exceptions and answer null or false instead of
 * throwing.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using EnvDTE;

namespace TortaTec.EnvDte
{
    /// <summary>
    /// A couple of utility methods for dealing with projects and assemblies
    /// </summary>
    internal static class ProjectUtils
    {
        /// <summary>
        /// Only COMException is turned into a traced null; an ApplicationException from
        /// ExpandMacros or the Exception from toLocalPath still reaches the caller.
        /// </summary>
        public static string GetAssemblyPath(Project project)
        {
            try
            {
                return getAssemblyPath(project);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                Trace.WriteLine(e);
                return null;
            }
        }



        /// <summary>
        /// Returns null as soon as the configuration manager, active configuration, output folder
        /// or output file name is missing. For project file C:\src\App\App.csproj, OutputPath
        /// "bin\Debug\" and output App.dll, the result is C:\src\App\bin\Debug\App.dll.
        /// </summary>
        private static string getAssemblyPath(Project project)
        {
            string assemblyPath;
            ConfigurationManager configMgr = project.ConfigurationManager;
            if (configMgr == null) return null;

            Configuration activeCfg = configMgr.ActiveConfiguration;
            if (activeCfg == null) return null;

            Properties cfgProps = activeCfg.Properties;
            string outputDir;
            if (cfgProps != null)
            {
                // OutputPath is used as given; only the OutputDirectory fallback goes through
                // ExpandMacros.
                outputDir = PropertyUtils.GetPropertyString(cfgProps, "OutputPath");
                if (outputDir == null)
                {
                    outputDir = PropertyUtils.GetPropertyString(cfgProps, "OutputDirectory");
                    if (outputDir == null) return null;
                    outputDir = ExpandMacros(project, outputDir);
                }
            }
            else
                outputDir = Path.Combine(@"bin", activeCfg.ConfigurationName);

            string outputFileName = GetOutputFileName(project);
            if (outputFileName == null) return null;

            string projectDir = GetProjectDirectory(project);

            // If outputDir is rooted, Path.Combine discards projectDir and the absolute folder
            // wins; GetFullPath then resolves any ".." segments.
            assemblyPath = Path.Combine(projectDir, outputDir);
            assemblyPath = Path.Combine(assemblyPath, outputFileName);
            return Path.GetFullPath(assemblyPath);
        }

        /// <summary>
        /// Project kinds other than the one case below use the quick upward walk over
        /// ParentProjectItem; that kind instead searches the whole solution from the top.
        /// </summary>
        public static string ToProjectItemName( Project project )
        {
            string solutionName = (string)project.DTE.Solution.Properties.Item( "Name" ).Value;
            switch ( project.Kind )
            {
                // F#
                case "{f2a71f9b-5d33-465a-a702-920d77279786}":
                    return slowGetProjectItemName( project, solutionName );
                
                default:
                    return getProjectItemName( project, solutionName );
            }
        }

        /// <summary>
        /// Tries each top-level entry of the solution in turn and returns the first name found, or
        /// null when the project is nowhere in the tree.
        /// </summary>
        private static string slowGetProjectItemName( Project project, string solutionName )
        {
            Solution solution = project.DTE.Solution;
            foreach ( Project childProject in solution )
            {
                string projectName = slowGetProjectItemName( project, solutionName, childProject );
                if ( projectName != null )
                {
                    return projectName;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search: path grows by one shortened name per level, a match is decided by
        /// areSame, and only project items whose Object is a Project are descended into. With
        /// solution "Sln", folder "Tests" and project "Core.Tests", the result is
        /// "Sln\Tests\Core.Tests".
        /// </summary>
        private static string slowGetProjectItemName( Project project, string path, Project childProject )
        {
            string projectName = path + "\\" + toShortProjectName( childProject.Name );

            if ( areSame( childProject, project ) )
            {
                return projectName;
            }

            foreach ( ProjectItem projectItem in childProject.ProjectItems )
            {
                Project subProject = projectItem.Object as Project;
                if ( subProject == null )
                {
                    continue;
                }

                string name = slowGetProjectItemName( project, projectName, subProject );

                if ( name != null )
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// Projects count as the same when Kind, Name and FileName all match; if reading any of
        /// them throws, the pair is treated as different.
        /// </summary>
        private static bool areSame( Project projectA, Project projectB )
        {
            try
            {
                if (projectA.Kind != projectB.Kind) return false;
                if (projectA.Name != projectB.Name) return false;
                if (projectA.FileName != projectB.FileName) return false;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the name bottom-up: each ancestor's shortened name is prepended with a backslash,
        /// then the solution name goes in front, so "App" inside "Folder" in solution "Sln" gives
        /// "Sln\Folder\App".
        /// </summary>
        private static string getProjectItemName( Project project, string solutionName )
        {
            string projectItemName = "";

            Project aProject = project;
            while ( true )
            {
                if ( projectItemName.Length != 0 )
                {
                    projectItemName = "\\" + projectItemName;
                }

                string projectName = aProject.Name;
                projectName = toShortProjectName( projectName );
                projectItemName = projectName + projectItemName;
                if ( aProject.ParentProjectItem == null )
                {
                    break;
                }
                aProject = aProject.ParentProjectItem.ContainingProject;
            }
            projectItemName = solutionName + "\\" + projectItemName;
            return projectItemName;
        }

        /// <summary>
        /// Names without a root pass through unchanged. A rooted name such as
        /// "C:\work\App\App.fsproj" keeps its root and its last folder only: root "C:\", folder
        /// "App", result "C:\...\App\".
        /// </summary>
        private static string toShortProjectName( string projectName )
        {
            string projectRoot = Path.GetPathRoot( projectName );
            if ( projectRoot == null || projectRoot.Length == 0 )
            {
                return projectName;
            }

            string projectDir = Path.GetDirectoryName( projectName );
            string projectPath = Path.GetFileName( projectDir );

            return string.Format( @"{0}...\{1}\", projectRoot, projectPath );
        }

        /// <summary>
        /// True only for the platform names "x86" and ".NET"; every other name, and any exception
        /// while reading it, gives false.
        /// </summary>
        public static bool Is32Bit( Project project )
        {
            try
            {
                switch ( project.ConfigurationManager.ActiveConfiguration.PlatformName )
                {
                    case "x86":
                    case ".NET":
                        return true;

                    default:
                        return false;
                }
            }
            catch ( Exception e )
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Only $(SolutionDir) and $(ConfigurationName) are replaced; if any "$(" is left
        /// afterwards, an ApplicationException names the first one. With the solution at
        /// C:\src\A.sln and configuration Debug, "$(SolutionDir)bin\$(ConfigurationName)" becomes
        /// "C:\src\bin\Debug".
        /// </summary>
        internal static string ExpandMacros( Project project, string str )
        {
            // Build Macros: http://msdn.microsoft.com/en-us/library/c02as0cs.aspx

            string solutionPath = (string)project.DTE.Solution.Properties.Item( "Path" ).Value;
            // The added backslash lets "$(SolutionDir)bin" join as "C:\src\bin" instead of
            // "C:\srcbin".
            string solutionDir = Path.GetDirectoryName( solutionPath ) + @"\";
            
            str = str.Replace( "$(SolutionDir)", solutionDir );
            
            string configurationName = project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
            str = str.Replace( "$(ConfigurationName)", configurationName );
            
            int macroPos = str.IndexOf( "$(" );
            if ( macroPos != -1 )
            {
                int endPos = str.IndexOf( ")", macroPos + 1 );
                // The name runs from "$(" up to but not including ")", e.g. "$(Platform" for
                // "$(Platform)"; with no closing parenthesis, endPos is -1 and Substring throws
                // ArgumentOutOfRangeException instead.
                string macroName = str.Substring( macroPos, endPos - macroPos );

                throw new ApplicationException( "Can't expand unknown macro '" + macroName + "' in '" + str + "'" );
            }

            return str;
        }

        public static string GetProjectDirectory( Project project )
        {
            return Path.GetDirectoryName( project.FullName );
        }

        /// <summary>
        /// Returns only the file name of the first "Built" output whose name ends in .dll or .exe,
        /// compared case-insensitively through ToLower; null when the manager, configuration, group
        /// or such a file is missing.
        /// </summary>
        public static string GetOutputFileName( Project project )
        {
            ConfigurationManager configMgr = project.ConfigurationManager;
            if ( configMgr == null ) return null;

            Configuration cfg = configMgr.ActiveConfiguration;
            if ( cfg == null ) return null;

            OutputGroup group = GetOutputGroup( cfg.OutputGroups, "Built" );
            if ( group == null ) return null;

            foreach ( string fileUrl in (object[])group.FileURLs )
            {
                string localPath = toLocalPath( fileUrl );
                string fileName = Path.GetFileName( localPath );
                if ( fileName.ToLower().EndsWith( ".dll" ) || fileName.ToLower().EndsWith( ".exe" ) )
                {
                    return fileName;
                }
            }
            return null;
        }

        static string toLocalPath( string fileUrl )
        {
            string prefix = "file:///";
            if ( fileUrl.IndexOf( prefix ) != 0 )
            {
                throw new Exception( "Expected URL to start with '" + prefix + "'" );
            }

            return fileUrl.Substring( prefix.Length );
        }

        /// <summary>
        /// Linear search with an exact, case-sensitive name comparison; null when no group matches.
        /// </summary>
        public static OutputGroup GetOutputGroup( OutputGroups groups, string canonicalName )
        {
            foreach ( OutputGroup group in groups )
            {
                if ( group.CanonicalName == canonicalName )
                {
                    return group;
                }
            }
            return null;
        }

        /// <summary>
        /// For each selected item, tries its Project and then its ProjectItem's ContainingProject,
        /// swallowing exceptions from either; the first non-null project ends the loop, and null is
        /// returned when none is found.
        /// </summary>
        public static Project SelectedProject( DTE dte )
        {
            Project project = null;
            foreach ( SelectedItem item in dte.SelectedItems )
            {
                try
                {
                    project = item.Project;
                    if ( project != null ) break;
                }
                catch ( Exception ) { }

                try
                {
                    ProjectItem projectItem = item.ProjectItem;
                    if ( projectItem != null )
                    {
                        project = projectItem.ContainingProject;
                        if ( project != null ) break;
                    }
                }
                catch ( Exception ) { }
            }

            return project;
        }

        /// <summary>
        /// Keeps, in input order, only paths that exist and load as managed assemblies; a null path
        /// from GetAssemblyPath fails File.Exists, and any exception skips just that project.
        /// </summary>
        public static string[] GetPathsForProjects( Project[] projects )
        {
            ArrayList paths = new ArrayList();

            foreach ( Project project in projects )
            {
                try
                {
                    string path = GetAssemblyPath( project );
                    if ( File.Exists( path ) && IsAssembly( path ) )
                    {
                        paths.Add( path );
                    }
                }
                catch ( Exception e )
                { 
                    Debug.WriteLine( e );
                }
            }

            return (string[])paths.ToArray( typeof( string ) );
        }

        /// <summary>
        /// Any failure, including a missing or unreadable file, counts as not an assembly.
        /// </summary>
        public static bool IsAssembly( string path )
        {
            try
            {
                AssemblyName name = AssemblyName.GetAssemblyName( path );
                if ( name == null )
                {
                    return false;
                }
                return true;
            }
            catch ( Exception )
            { 
                // "The given file was not a managed assembly" means it's not a .NET assembly - that's all we're checking for 
                return false;
            }
        }

        /// <summary>
        /// Gathers every non-folder project reachable from the solution's top level; a project
        /// whose visit throws is traced and left out.
        /// </summary>
        public static Project[] FindProjectsInSolution( Solution solution )
        {
            ProjectVisitor visitor = new ProjectVisitor();
            ProjectCollector collector = new ProjectCollector();
            visitor.ProjectVisited += collector.ProjectVisited;
            visitor.VisitSolution( solution );
            return collector.Projects;
        }

        /// <summary>
        /// Only selected items that are projects themselves are collected; selected files inside a
        /// project add nothing, and exceptions are not caught here.
        /// </summary>
        public static Project[] FindSelectedProjects( SelectedItems selectedItems )
        {
            ProjectVisitor visitor = new ProjectVisitor();
            ProjectCollector collector = new ProjectCollector();
            visitor.ProjectVisited += collector.ProjectVisited;
            visitor.VisitSelectedItems( selectedItems );
            return collector.Projects;
        }

        delegate void ProjectVisitedEventHandler( Project project );

        /// <summary>
        /// Collects visited projects in order; Projects copies them into a new array on each read.
        /// </summary>
        class ProjectCollector
        {
            public void ProjectVisited( Project project )
            {
                projectList.Add( project );
            }

            public Project[] Projects
            {
                get
                {
                    Project[] projects = new Project[ projectList.Count ];
                    for ( int i=0; i<projects.Length; i++ )
                    {
                        projects[i] = (Project)projectList[i];
                    }
                    return projects;
                }
            }

            private ArrayList projectList = new ArrayList();
        }

        class ProjectVisitor
        {
            public event ProjectVisitedEventHandler ProjectVisited;

            const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

            public void VisitSolution( Solution solution )
            {
                Projects projects = solution.Projects;
                // Count is read once, and Item is called with i + 1 because the Projects
                // collection is 1-based; the per-item try lets the remaining projects be visited
                // after one fails.
                int n = projects.Count;
                for ( int i=0; i<n; i++ )
                {
                    try
                    {
                        Project project = projects.Item( i + 1 );
                        VisitProject( project );
                    }
                    catch ( Exception e )
                    {
                        Trace.WriteLine(e);
                    }
                }
            }

            public void VisitSelectedItems( SelectedItems selectedItems )
            {
                foreach ( SelectedItem selectedItem in selectedItems )
                {
                    VisitSelectedItem( selectedItem );
                }
            }

            public void VisitSelectedItem( SelectedItem selectedItem )
            {
                Project project = selectedItem.Project;
                if ( project != null )
                {
                    VisitProject( project );
                }
            }

            public void VisitProject( Project project )
            {
                // Solution folders are not reported themselves; their items are searched for
                // nested projects, so folders inside folders are flattened too.
                if ( project.Kind == PROJECT_KIND_SOLUTION_FOLDER )
                {
                    VisitProjectItems( project.ProjectItems );
                }
                else
                {
                    OnProjectVisited( project );
                }
            }

            public void VisitProjectItems( ProjectItems projectItems )
            {
                foreach ( ProjectItem projectItem in projectItems )
                {
                    VisitProjectItem( projectItem );
                }
            }

            public void VisitProjectItem( ProjectItem projectItem )
            {
                // Items whose Object is not a Project, such as plain files, are skipped.
                Project project = projectItem.Object as Project;
                if ( project != null )
                {
                    VisitProject( project );
                }
            }

            protected void OnProjectVisited( Project project )
            {
                // With no subscriber, the visit simply reports nothing.
                if ( ProjectVisited != null )
                {
                    ProjectVisited( project );
                }
            }
        }
    }
}
