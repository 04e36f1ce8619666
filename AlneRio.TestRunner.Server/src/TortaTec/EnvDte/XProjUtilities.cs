/*
 * Locates a project's built assembly by probing candidate folders, and pulls reference paths out
 * of response-file text. GetXProjAssemblyPath takes the local path of the first "Built" output and
 * hands it to findWithOrWithoutRidDirectory. That method probes a fixed "win7-x64" subfolder, then
 * the output folder, then its parent, and falls back to the unchanged path. All existence checks
 * go through the nested File class, whose assignable delegates default to System.IO.File.
 */
using System;
using System.IO;
using System.Collections.Generic;
using EnvDTE;
using System.Diagnostics;

namespace TortaTec.EnvDte
{
    internal class XProjUtilities
    {
        /// <summary>
        /// Inside XProjUtilities this name hides System.IO.File, which is why the defaults spell
        /// out the full name.
        /// </summary>
        internal class File
        {
            private File(){}

            internal static Func<string,bool> Exists = (path) => System.IO.File.Exists(path);
            internal static Func<string, string> ReadAllText = (path) => System.IO.File.ReadAllText(path);
        }

        internal static bool IsNetCoreAssembly(string assemblyFile)
        {
            // For "App.dll" this checks for "App.deps.json" beside it.
            var jsonPath = Path.ChangeExtension(assemblyFile, "deps.json");
            return File.Exists(jsonPath);
        }

        internal static string GetXProjAssemblyPath(Project project)
        {
            var builtItem = findBuiltItem(project);
            if (builtItem == null) return null;

            return findWithOrWithoutRidDirectory(builtItem);
        }

        private static string findBuiltItem(Project project)
        {
            var group = project.ConfigurationManager.ActiveConfiguration.OutputGroups.Item("Built");
            var builtItems = (object[])group.FileURLs;
            foreach (var builtItem in builtItems)
            {
                return new Uri((string)builtItem).LocalPath;
            }
            return null;
        }

        private static string findWithOrWithoutRidDirectory(string path)
        {
            var dir = Path.GetDirectoryName(path);
            var fileName = Path.GetFileName(path);
            var result = findWithOrWithoutRidDirectory(dir, fileName);
            if (result != null)
            {
                return result;
            }

            // Reached only when the item's own name matched nothing; for ...\MyApp\bin\Debug\x.dll
            // this probes for MyApp.dll in the same folders.
            var afterBin = findNameAfter(path, "bin");
            if (afterBin != null)
            {
                result = findWithOrWithoutRidDirectory(dir, afterBin + ".dll");
                if (result != null)
                {
                    return result;
                }
            }

            // With nothing found, the original path comes back, so this overload never returns
            // null for a non-null input.
            return path;
        }

        /// <summary>
        /// Walks up one segment at a time; when a segment equals afterName exactly, returns the
        /// name of the folder containing it. "C:\src\MyApp\bin\Debug\x.dll" with "bin" gives
        /// "MyApp"; with no such segment, the walk ends at the root and returns null.
        /// </summary>
        private static string findNameAfter(string path, string afterName)
        {
            while (!string.IsNullOrEmpty(path))
            {
                var pathName = Path.GetFileName(path);
                path = Path.GetDirectoryName(path);
                if (pathName == afterName)
                {
                    return Path.GetFileName(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Probe order: dir\win7-x64 with .dll then .exe, dir with .dll then .exe, dir with
        /// fileName unchanged, and last the parent of dir with fileName unchanged. The extension is
        /// replaced, not appended, so "x.pdb" is probed as "x.dll" and "x.exe".
        /// </summary>
        private static string findWithOrWithoutRidDirectory(string dir, string fileName)
        {
            var originalPath = Path.Combine(dir, fileName);
            var ridDirName = "win7-x64";
            var ridDirPath = Path.Combine(dir, ridDirName);
            var ridPath = Path.Combine(ridDirPath, fileName);

            var ridDirPathWithDll = Path.ChangeExtension(ridPath, "dll");
            if (File.Exists(ridDirPathWithDll))
            {
                Trace.WriteLine($"Found DLL in default RID directory: {ridDirPathWithDll}");
                return ridDirPathWithDll;
            }

            var ridDirPathWithExe = Path.ChangeExtension(ridPath, "exe");
            if (File.Exists(ridDirPathWithExe))
            {
                Trace.WriteLine($"Found EXE in default RID directory: {ridDirPathWithExe}");
                return ridDirPathWithExe;
            }

            var fileNameWithDll = Path.ChangeExtension(originalPath, "dll");
            if (File.Exists(fileNameWithDll))
            {
                Trace.WriteLine($"Found DLL in target directory: {fileNameWithDll}");
                return fileNameWithDll;
            }

            var fileNameWithExe = Path.ChangeExtension(originalPath, "exe");
            if (File.Exists(fileNameWithExe))
            {
                Trace.WriteLine($"Found EXE in target directory: {fileNameWithExe}");
                return fileNameWithExe;
            }

            if (File.Exists(originalPath))
            {
                return originalPath;
            }

            // An empty dir has no parent to try, so the search ends here.
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }

            // Go up a level and try again for frameworks:
            var parentDir = Path.GetDirectoryName(dir);
            var parentDirPath = Path.Combine(parentDir, fileName);
            if (File.Exists(parentDirPath))
            {
                Trace.WriteLine($"Found in parent (framework) directory: {parentDirPath}");
                return parentDirPath;
            }

            return null;
        }

        /// <summary>
        /// Keeps lines that start exactly with "--reference:" (case-sensitive, no leading spaces)
        /// and returns the rest unchanged, quotes included: "--reference:C:\libs\A.dll" yields
        /// "C:\libs\A.dll".
        /// </summary>
        internal static IList<string> RspToReferences(string rspText)
        {
            var result = new List<string>();
            foreach (var line in toLines(rspText))
            {
                if (!line.StartsWith("--reference:"))
                {
                    continue;
                }

                var libpath = line.Substring("--reference:".Length);
                result.Add(libpath);
            }

            return result;
        }

        /// <summary>
        /// Lazy iterator; StringReader ends lines at \r, \n or \r\n, and a null text throws only
        /// when enumeration starts.
        /// </summary>
        private static IEnumerable<string> toLines(string text)
        {
            var reader = new System.IO.StringReader(text);
            while (true)
            {
                var line = reader.ReadLine();
                if (line == null)
                {
                    break;
                }

                yield return line;
            }
        }
    }
}
