using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
namespace TortaTec.EnvDte
{
using System.Collections.Generic;

	internal class XProjUtilities
	{
		/// <summary>
		/// Determines if the file in question is a .net core assembly, 
		/// as opposed to a .net framework assembly, by looking for the "deps.json"
		/// file. https://github.com/dotnet/cli/issues/4036
		/// </summary>
		internal static bool IsNetCoreAssembly( string assemblyFile )
		{
			// For example, foo.dll is checked as foo.deps.json.
			string testRunnerBaseFileName = Path.ChangeExtension(assemblyFile,"deps.json");
			return File.Exists(testRunnerBaseFileName);
		}

		internal static string GetXProjAssemblyPath( Project project )
		{
			string assemblyPath = findBuiltItem( project ); 
			if( assemblyPath==null )
			{
				return null;
			}
			return findWithOrWithoutRidDirectory(assemblyPath);
		}

		private static string findBuiltItem( Project project )
		{
			OutputGroup group = project.ConfigurationManager.ActiveConfiguration.OutputGroups.Item( "Built" );
			// Only the first URL of the "Built" group is used. If the group is empty, the result
			// is null.
			foreach( string inUrl in (object[])group.FileURLs )
			{
				// Uri.LocalPath unescapes the path, unlike toLocalPath.
				return new Uri(inUrl).LocalPath;
			}
			return null;
		}

		// if path is <project>/bin/debug/net462/foo.dll, 
		// searches in the following order:
		// <project>/bin/debug/net462/win7-x64/foo.dll
		// <project>/bin/debug/net462/win7-x64/foo.exe
		// <project>/bin/debug/net462/foo.dll
		// <project>/bin/debug/foo.dll
		private static string findWithOrWithoutRidDirectory( string path )
		{
			string dir = Path.GetDirectoryName(path);
			string fileName = Path.GetFileName(path);

			string result = findWithOrWithoutRidDirectory( dir, fileName );
			if( result != null ) 
			{
				return result;
			}

			// The project system may report an output file that is named
			// after the directory following 'bin' rather than after the
			// assembly, so look for an assembly with that name as well.
			string nameAfterBin = findNameAfter(path,"bin");
			if( nameAfterBin != null )
			{
				// If the output path has no "bin" segment, this second search is skipped.
				result = findWithOrWithoutRidDirectory( dir, nameAfterBin + ".dll" );
				if( result != null )
				{
					return result;
				}
			}

			// couldn't find it in rid directories
			return path;
		}
		
		private static string findNameAfter( string path, string afterName )
		{
			// Segments are walked from the leaf toward the root. For example, x\bin\Debug\a.dll
			// returns "x", the folder holding "bin".
			while( !string.IsNullOrEmpty(path) )
			{
				string name = Path.GetFileName(path);
				path = Path.GetDirectoryName(path);
				if( name == afterName ) 
				{
					return Path.GetFileName(path);
				}
			}
			return null;
		}

		/// <summary>
		/// Looks for fileName in dir and the default RID directory in dir.
		/// May return a path that has the extension changed to .dll
		/// </summary>
		private static string findWithOrWithoutRidDirectory( string dir, string fileName )
		{
			string cliBuildExe = Path.Combine( dir, fileName );
			// Only this one runtime identifier folder is probed.
			string defaultRuntime = "win7-x64";
			string ridDir = Path.Combine( dir, defaultRuntime );
			string ridCliBuildAssembly = Path.Combine(ridDir, fileName );
			string ridCliBuildDll = Path.ChangeExtension( ridCliBuildAssembly, "dll" );
			if( File.Exists(ridCliBuildDll))
			{
				Trace.WriteLine("Found DLL in default RID directory: " + ridCliBuildDll );
				return ridCliBuildDll;
			}
			string ridCliBuildExe = Path.ChangeExtension( ridCliBuildAssembly, "exe" );
			if( File.Exists(ridCliBuildExe))
			{
				Trace.WriteLine("Found EXE in default RID directory: " + ridCliBuildExe );
				return ridCliBuildExe;
			}

			string cliBuildDll = Path.ChangeExtension( cliBuildExe, "dll" );
			if( File.Exists(cliBuildDll))
			{
				Trace.WriteLine("Found DLL in target directory: " + cliBuildDll );
				return cliBuildDll;
			}
			string cliBuildActualExe = Path.ChangeExtension( cliBuildExe, "exe" );
			if( File.Exists(cliBuildActualExe))
			{
				Trace.WriteLine("Found EXE in target directory: " + cliBuildActualExe );
				return cliBuildActualExe;
			}

			// maybe framework .net build. We search up a 
			// dir level to find it too.
			if( File.Exists(cliBuildExe))
			{
				return cliBuildExe;
			}

			// A bare file name with no directory cannot be searched for any higher up.
			if( string.IsNullOrEmpty(dir) )
			{
				return null;
			}

			// in .net framework we have bin\foo.dll, but in 
			// cli-build we have bin\debug\net462\foo.dll. In other words
			// dir of bin\debug\net462 is bin\debug. In cli-build,
			// we want to search further back than we do for .net
			// framework.
			string parentDir = Path.GetDirectoryName(dir); // now we have bin/debug
			// Only one level up is tried, and only with the unchanged file name.
			string realAssembly = Path.Combine( parentDir, fileName );
			if( File.Exists(realAssembly))
			{
				Trace.WriteLine("Found in parent (framework) directory: " + realAssembly );
				return realAssembly;
			}

			// found nothing.
			return null;
		}

		/// <summary>
		/// Reads the references out of a response file, which is 
		/// basically just a list of arguments passed to csc.exe.
		/// </summary>
		internal static IList<string> RspToReferences(string rspText)
		{
			List<string> results = new List<string>();
			foreach( string line in toLines(rspText) )
			{
				// Only lines beginning exactly with "--reference:" count, with no trimming and no
				// quote handling.
				if( !line.StartsWith( "--reference:" ))
				{
					continue;
				}
				string reference = line.Substring( "--reference:".Length );
				results.Add( reference );
			}
			return results;
		}

		private static IEnumerable<string> toLines( string text )
		{
			var stringReader = new StringReader( text );
			string line;
			while( (line = stringReader.ReadLine()) != null )
			{
				yield return line;
			}
		}

		private class File
		{
			/// <summary>
			/// These are static fields rather than methods, so the file-system calls can be swapped
			/// out. Inside this class, File refers to this nested type instead of System.IO.File.
			/// </summary>
			internal static Func<string, bool> Exists = new Func<string, bool>( path => System.IO.File.Exists( path ) );
			internal static Func<string, string> ReadAllText = new Func<string, string>( path => System.IO.File.ReadAllText( path ) );

			internal delegate TResult Func<in T, out TResult>( T arg );
		}
	}
}
