/*
 * Answers questions about Visual Studio projects through EnvDTE: where a project's built assembly
 * will land, a backslash-separated display path for a project, whether its platform is 32-bit, and
 * which projects a solution or selection holds. GetAssemblyPath joins the project directory, the
 * active configuration's output directory and a file name taken from the "Built" output group.
 * Project discovery runs through ProjectVisitor, which raises ProjectVisited per project, and
 * ProjectCollector, which gathers them in visit order. Many methods log or swallow exceptions and
 * return null or false.
 */
using System;
using EnvDTE;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections;
using VSLangProj;

namespace TortaTec.EnvDte
{
	/// <summary>
	/// Utility functions for retrieving information from
	/// projects and other VS items. 
	/// </summary>
	internal static class ProjectUtils
	{
		/// <summary>
		/// Given a project, return the full path to the assembly
		/// it will create if you build. Note that this works even
		/// if you haven't built the project.
		/// </summary>
		public static string GetAssemblyPath( Project project )
		{
			// Only COMException becomes null here; other exceptions still reach the caller, such
			// as the ApplicationException from ExpandMacros or the exception toLocalPath throws.
			try { return getAssemblyPath( project ); }
			catch( System.Runtime.InteropServices.COMException e )
			{
				Trace.WriteLine( e );
				return null;
			}
		}
		private static string getAssemblyPath( Project project )
		{
			ConfigurationManager cfgMgr = project.ConfigurationManager;
			if( cfgMgr == null ) return null;
			Configuration cfg = cfgMgr.ActiveConfiguration;
			if( cfg == null ) return null;

			string outPath;

			Properties props = cfg.Properties;
			if( props != null )
			{
				// OutputPath is tried first and used as is; only the OutputDirectory fallback has
				// its macros expanded. With no configuration properties at all, the path defaults
				// to bin\<configuration name>.
				outPath = PropertyUtils.GetPropertyString( props, "OutputPath" );
				if( outPath == null )
				{
					outPath = PropertyUtils.GetPropertyString( props, "OutputDirectory" );
					if( outPath == null ) return null;
					outPath = ExpandMacros( project, outPath );
				}
			}
			else
			{
				outPath = Path.Combine( "bin", cfg.ConfigurationName );
			}

			string assemblyName = GetOutputFileName( project );
			if( assemblyName == null ) 
			{
				return null;
			}

			string projectDir = GetProjectDirectory( project );

			string path;
			// Path.Combine drops the project directory when outPath is rooted. Example: directory
			// C:\src\App, output path bin\Debug\ and file App.dll give
			// C:\src\App\bin\Debug\App.dll, and GetFullPath then resolves any .. segments.
			path = Path.Combine( projectDir, outPath );
			path = Path.Combine( path, assemblyName );
			return Path.GetFullPath( path );
		}

		public static string ToProjectItemName( Project project )
		{
			// Projects of this one Kind are found by searching the whole solution tree; every
			// other project walks up its ParentProjectItem chain. Both results start with the
			// solution's Name property.
			string solutionName = (string)project.DTE.Solution.Properties.Item( "Name" ).Value;
			switch( project.Kind )
			{
				case "{f2a71f9b-5d33-465a-a702-920d77279786}" :
					return slowGetProjectItemName( project, solutionName);
				default:
					return getProjectItemName( project, solutionName);
			}
		}
		private static string slowGetProjectItemName( Project project, string solutionName )
		{
			Solution solution = project.DTE.Solution;
			foreach( Project child in solution.Projects )
			{
				string name = slowGetProjectItemName( project, solutionName, child );
				if( name != null )
				{
					return name;
				}
			}
			return null;
		}
		private static string slowGetProjectItemName( Project project, string path, Project childProject )
		{
			// The child's short name is appended before the match test, so a match returns a path
			// ending in the found project's name; null means the project is not beneath this
			// child.
			string childPath = path + @"\" + toShortProjectName(childProject.Name);

			if( areSame( childProject, project ))
			{
				return childPath ;
			}
			foreach( ProjectItem childProjectItem in childProject.ProjectItems )
			{
				// Only items whose Object is itself a Project are descended into; ordinary files
				// are skipped.
				Project projectItemProject = childProjectItem.Object as Project;
				if( projectItemProject == null )
				{
					continue;
				}
				string name = slowGetProjectItemName( project, childPath, projectItemProject );
				if( name != null )
				{
					return name;
				}
			}
			return null;
		}

		/// <summary>
		/// Projects count as the same when Kind, Name and FileName all match; any exception while
		/// reading them counts as different.
		/// </summary>
		private static bool areSame( Project projectA, Project projectB )
		{
			try
			{
				if( projectA.Kind != projectB.Kind )
				{
					return false;
				}
				if( projectA.Name != projectB.Name )
				{
					return false;
				}
				if( projectA.FileName != projectB.FileName )
				{
					return false;
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( e );
				return false;
			}
			return true;
		}

		private static string getProjectItemName( Project project, string solutionName )
		{
			string name="";
			Project scan=project;
			// Builds the path from the innermost project outward. Example: project Core inside
			// project Lib in solution Sln gives Core, then Lib\Core, then Sln\Lib\Core once a
			// project with no ParentProjectItem is reached.
			while( true )
			{
				if( name.Length != 0 ) name = @"\" + name;
				string projectName = scan.Name;
				projectName = toShortProjectName(projectName);
				name = projectName + name;
				if( scan.ParentProjectItem == null )
				{
					break;
				}
				scan = scan.ParentProjectItem.ContainingProject;
			}
			name = solutionName + @"\" + name;
			return name ;
		}

		private static string toShortProjectName( string projectName )
		{
			// we just remove the root UNC path because it's
			// usually too long and is invariably the same.
			string root = Path.GetPathRoot( projectName );
			if( root == null || root.Length ==0 )
			{
				return projectName;
			}

			string drive=Path.GetPathRoot(projectName);
			string dirname=Path.GetDirectoryName(projectName);
			string filename=Path.GetFileName(dirname);
			return string.Format(@"{0}...\{1}\",
				drive,filename);
		}

		public static bool Is32Bit( Project project )
		{
			try
			{
				// Platforms x86 and .NET count as 32-bit; any other name, or a failure reaching
				// the active configuration, gives false.
				switch( project.ConfigurationManager.ActiveConfiguration.PlatformName )
				{
					case "x86":
					case ".NET":
						return true;
					default:
						return false;
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( e );
				return false;
			}
		}

		#region Path Gathering functions

		internal static string ExpandMacros( Project project, string str )
		{
			// $(SolutionDir) becomes the directory of the solution's Path property plus a trailing
			// backslash, so a value like $(SolutionDir)bin gets its separator.
			string path = (string) project.DTE.Solution.Properties.Item("Path").Value;
			string solutionDir = Path.GetDirectoryName(path)+@"\";
			str = str.Replace( "$(SolutionDir)", solutionDir );
			string configurationName = project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
			str = str.Replace( "$(ConfigurationName)", configurationName );

			// Any $( left after the two known replacements makes the expansion fail with an
			// ApplicationException rather than returning a partly expanded path.
			int dollarIndex = str.IndexOf("$(");
			if( dollarIndex != -1 )
			{
				int parenIndex = str.IndexOf(")",dollarIndex+1);
				string macro = str.Substring( dollarIndex, parenIndex-dollarIndex );
				throw new ApplicationException("Can't expand unknown macro '" + macro + "' in '" + str + "'");
			}
			return str;
		}

		public static string GetProjectDirectory( Project project )
		{
			return Path.GetDirectoryName( project.FullName );
		}

		/// <summary>
		/// return the output file name for a given project in its
		/// current configuration. It is taken from the first .dll or
		/// .exe file in the "Built" output group.
		/// </summary>
		public static string GetOutputFileName( Project project )
		{
			ConfigurationManager cfgMgr = project.ConfigurationManager;
			if( cfgMgr == null ) return null;

			Configuration cfg = cfgMgr.ActiveConfiguration;
			if( cfg == null ) return null;

			OutputGroup group = GetOutputGroup( cfg.OutputGroups, "Built" );
			if( group != null )
			{
				// The first entry whose file name ends in .dll or .exe, compared
				// case-insensitively through ToLower, wins. Only that name, not its directory, is
				// returned.
				foreach( string inUrl in (object[])group.FileURLs )
				{
					string inPath = toLocalPath(inUrl);
					string inFile = Path.GetFileName(inPath);
					if( inFile.ToLower().EndsWith(".dll")
						|| inFile.ToLower().EndsWith( ".exe" ) )
					{
						return inFile;
					}
				}
			}

			return null;
		}
		private static string toLocalPath( string fileUrl )
		{
			const string fileUrlPrefix = "file:///";
			if( fileUrl.IndexOf(fileUrlPrefix) != 0 )
			{
				throw new Exception( "Expected URL to start with '"+fileUrlPrefix+"'" );
			}
			return fileUrl.Substring(fileUrlPrefix.Length );
		}
		public static OutputGroup GetOutputGroup( OutputGroups groups, string canonicalName )
		{
			foreach( OutputGroup group in groups )
			{
				if( group.CanonicalName == canonicalName )
				{
					return group;
				}
			}
			return null;
		}
		public static Project SelectedProject( DTE dte )
		{
			Project project = null;
			// Takes the first selected item that yields a project, either directly or through a
			// selected project item's containing project. Exceptions from either property are
			// ignored so the next item is tried; null means none matched.
			foreach( SelectedItem item in dte.SelectedItems )
			{
				try
				{
					project = item.Project;
					if( project != null )
					{
						break;
					}
				}
				catch( Exception )
				{
				}
				try
				{
					ProjectItem projectItem = item.ProjectItem;
					if( projectItem != null )
					{
						project = projectItem.ContainingProject;
						if( project != null )
						{
							break;
						}
					}
				}
				catch( Exception )
				{
				}
			}
			return project;
		}

		#endregion

		public static string[] GetPathsForProjects( Project[] projects )
		{
			ArrayList paths = new ArrayList();
			foreach( Project p in projects )
			{
				try
				{
					string path = ProjectUtils.GetAssemblyPath( p );
					// File.Exists returns false for a null path, so projects whose assembly path
					// could not be worked out are left out.
					if( File.Exists(path) && IsAssembly( path ))
						paths.Add(path);
				}
				catch( Exception e )
				{
					Debug.WriteLine( e );
				}
			}
			return (string[]) paths.ToArray(typeof(string));
		}

		public static bool IsAssembly( string path )
		{
			try
			{
				// GetAssemblyName throws for files that are not managed assemblies, which becomes
				// false below.
				AssemblyName an = AssemblyName.GetAssemblyName(path);
				if( an ==null )
				{
					return false;
				}
				return true;
			}
			catch( Exception )
			{
				return false;
			}
		}

		public static Project[] FindProjectsInSolution( Solution solution )
		{
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector();

			visitor.ProjectVisited += new ProjectVisitedEventHandler(collector.ProjectVisited);
			visitor.VisitSolution( solution );
			return collector.Projects;
		}

		public static Project[] FindSelectedProjects( SelectedItems selectedItems )
		{
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector();

			visitor.ProjectVisited += new ProjectVisitedEventHandler(collector.ProjectVisited);
			visitor.VisitSelectedItems( selectedItems );
			return collector.Projects;
		}

		class ProjectCollector
		{
			ArrayList projectList = new ArrayList();

			public void ProjectVisited( Project project )
			{
				projectList.Add( project );
			}
			public Project[] Projects
			{
				get
				{
					// Each read builds a fresh array of the projects gathered so far.
					Project[] projects = new Project[projectList.Count];
					for( int i=0; i<projects.Length; i++ ) projects[i]=(Project)projectList[i];
					return projects;
				}
			}
		}

		private delegate void ProjectVisitedEventHandler( Project project );

		class ProjectVisitor
		{
			private const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

			public void VisitSolution( Solution solution )
			{
				Projects topLevelProjects = solution.Projects;
				int count = topLevelProjects.Count;
				for( int i=0; i<count; i++ )
				{
					try
					{
						// Item is 1-based; a project that fails to load or visit is traced and
						// skipped, so the rest of the solution is still visited.
						Project project = topLevelProjects.Item(i+1);
						VisitProject( project );
					}
					catch( Exception e )
					{
						Trace.WriteLine(e);
						continue;
					}
				}
			}

			public void VisitSelectedItems( SelectedItems selectedItems )
			{
				foreach( SelectedItem selectedItem in selectedItems )
				{
					// Unlike VisitSolution, exceptions here are not caught, so one failing item
					// stops the walk.
					VisitSelectedItem( selectedItem );
				}
			}

			public void VisitSelectedItem( SelectedItem selectedItem )
			{
				Project project = selectedItem.Project;
				if( project != null )
				{
					VisitProject(project);
				}
			}
			public void VisitProject( Project project )
			{
				// Projects of the PROJECT_KIND_SOLUTION_FOLDER kind are never reported themselves;
				// their items are searched for nested projects instead, to any depth.
				if( project.Kind != PROJECT_KIND_SOLUTION_FOLDER )
				{
					OnProjectVisited( project );
				}
				else
				{
					VisitProjectItems( project.ProjectItems );
				}
			}

			public void VisitProjectItems( ProjectItems projectItems )
			{
				foreach( ProjectItem projectItem in projectItems )
				{
					VisitProjectItem( projectItem );
				}
			}

			public void VisitProjectItem( ProjectItem projectItem )
			{
				Project project = projectItem.Object as Project;
				if( project != null )
				{
					VisitProject(project);
				}
			}

			protected void OnProjectVisited( Project project )
			{
				if( ProjectVisited != null )
				{
					ProjectVisited( project );
				}
			}

			public event ProjectVisitedEventHandler ProjectVisited;
		}
	}
}
