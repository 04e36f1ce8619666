// Part of the Visual Studio stand-in: the solution and its C# projects, read from the .sln and
// .csproj files on disk (projects, their items and folders, properties, output assembly,
// references).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EnvDTE;

namespace VisualStudio
{
    public class SolutionStandIn : StandIn
    {
        public readonly Dte Dte;
        public readonly string Path;
        public readonly List<ProjectStandIn> ProjectList = new List<ProjectStandIn>();
        public readonly SolutionBuildStandIn Build;

        public SolutionStandIn(Dte dte, string path) : base(typeof(Solution), typeof(_Solution), typeof(System.Collections.IEnumerable))
        {
            Dte = dte;
            Path = System.IO.Path.GetFullPath(path);
            Build = new SolutionBuildStandIn(this);
            var projectLine = new Regex(@"^Project\(""(?<kind>[^""]+)""\)\s*=\s*""(?<name>[^""]+)"",\s*""(?<path>[^""]+\.csproj)""");
            foreach (var line in File.ReadAllLines(Path))
            {
                var match = projectLine.Match(line);
                if (match.Success)
                {
                    string file = System.IO.Path.Combine(Directory, match.Groups["path"].Value.Replace('\\', System.IO.Path.DirectorySeparatorChar));
                    ProjectList.Add(new ProjectStandIn(this, match.Groups["name"].Value, System.IO.Path.GetFullPath(file), match.Groups["kind"].Value));
                }
            }
        }

        public string Directory => System.IO.Path.GetDirectoryName(Path);
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
        public object DTE => Dte.Proxy;
        public object Parent => Dte.Proxy;
        public string FullName => Path;
        public string FileName => Path;
        public bool IsOpen => true;
        public int Count => ProjectList.Count;
        public System.Collections.IEnumerator GetEnumerator() => ProjectList.Select(p => p.Proxy).ToList().GetEnumerator();
        public object Projects => new Items(typeof(Projects), () => ProjectList, p => ((ProjectStandIn)p).Name) { Parent = Proxy }.Proxy;
        public object Item(object index) => new Items(typeof(Projects), () => ProjectList, p => ((ProjectStandIn)p).Name).Item(index);
        public object SolutionBuild => Build.Proxy;
        public object Properties => new PropertiesStandIn(new Dictionary<string, Func<object>> {
            ["Name"] = () => Name,
            ["Path"] = () => Path,
            ["StartupProject"] = () => ProjectList.FirstOrDefault()?.Name,
        }).Proxy;

        public ProjectItemStandIn FindItem(string file) =>
            ProjectList.SelectMany(p => p.AllItems()).FirstOrDefault(i => string.Equals(i.FullPath, System.IO.Path.GetFullPath(file), StringComparison.Ordinal));

        public object FindProjectItem(string fileName) => FindItem(fileName)?.Proxy;
    }

    /// <summary>
    /// Named values, as Project.Properties and Configuration.Properties hold them.
    /// </summary>
    public class PropertiesStandIn : StandIn
    {
        readonly Dictionary<string, Func<object>> values;

        public PropertiesStandIn(Dictionary<string, Func<object>> values) : base(typeof(Properties), typeof(System.Collections.IEnumerable))
        {
            this.values = values;
        }

        public int Count => values.Count;
        public System.Collections.IEnumerator GetEnumerator() => values.Keys.Select(name => new PropertyStandIn(name, values[name]).Proxy).ToList().GetEnumerator();

        public object Item(object index)
        {
            if (index is string name && values.ContainsKey(name))
                return new PropertyStandIn(name, values[name]).Proxy;
            throw new ArgumentException("No property " + index);
        }
    }

    public class PropertyStandIn : StandIn
    {
        readonly Func<object> value;

        public PropertyStandIn(string name, Func<object> value) : base(typeof(Property))
        {
            Name = name;
            this.value = value;
        }

        public string Name { get; }
        public object Value => value();
    }

    public class ProjectStandIn : StandIn
    {
        public readonly SolutionStandIn Solution;
        public readonly string FullPath;
        readonly string kind;
        Newtonsoft.Json.Linq.JObject evaluation;
        List<ProjectItemStandIn> items;
        CodeModelStandIn codeModel;

        public ProjectStandIn(SolutionStandIn solution, string name, string fullPath, string kind) : base(typeof(Project))
        {
            Solution = solution;
            Name = name;
            FullPath = fullPath;
            this.kind = kind;
        }

        /// <summary>
        /// The project as MSBuild evaluates it (for the first target framework of several).
        /// </summary>
        Newtonsoft.Json.Linq.JObject evaluate(string arguments)
        {
            var info = new System.Diagnostics.ProcessStartInfo("dotnet", "msbuild \"" + FullPath + "\" -getProperty:TargetPath -getProperty:TargetFrameworkMoniker"
                + " -getProperty:RootNamespace -getProperty:OutputType -getProperty:AssemblyName -getProperty:TargetFramework"
                + " -getProperty:TargetFrameworks -getItem:ProjectReference -getItem:Reference" + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = System.Diagnostics.Process.Start(info))
                return Newtonsoft.Json.Linq.JObject.Parse(process.StandardOutput.ReadToEnd());
        }

        Newtonsoft.Json.Linq.JObject Evaluation
        {
            get
            {
                if (evaluation == null)
                {
                    evaluation = evaluate("");
                    string frameworks = property("TargetFrameworks");
                    if (property("TargetFramework") == "" && frameworks != "")
                        evaluation = evaluate(" -p:TargetFramework=" + frameworks.Split(';')[0]);
                }
                return evaluation;
            }
        }

        string property(string name) => (string)Evaluation["Properties"][name];
        IEnumerable<Newtonsoft.Json.Linq.JToken> evaluatedItems(string name) => Evaluation["Items"][name];

        public string Name { get; }
        public string FullName => FullPath;
        public string FileName => FullPath;
        public string UniqueName => FullPath.Substring(Solution.Directory.Length + 1);
        public string Kind => kind;
        public string Directory => Path.GetDirectoryName(FullPath);
        public object DTE => Solution.Dte.Proxy;
        public object ParentProjectItem => null;
        public object Collection => Solution.Projects;
        public bool Saved => true;
        public void Save(string fileName) { }

        public string AssemblyName => property("AssemblyName");
        public string OutputType => property("OutputType");
        public string RootNamespace => property("RootNamespace");
        public string TargetFrameworkMoniker => property("TargetFrameworkMoniker");

        /// <summary>
        /// The output folder relative to the project.
        /// </summary>
        public string OutputPath => Path.GetDirectoryName(AssemblyPath).Substring(Directory.Length + 1) + Path.DirectorySeparatorChar;

        public string OutputFileName => Path.GetFileName(AssemblyPath);
        public string AssemblyPath => property("TargetPath");

        public object Properties => new PropertiesStandIn(new Dictionary<string, Func<object>> {
            ["TargetFrameworkMoniker"] = () => TargetFrameworkMoniker,
            ["RootNamespace"] = () => RootNamespace,
            ["DefaultNamespace"] = () => RootNamespace,
            ["AssemblyName"] = () => AssemblyName,
            ["OutputFileName"] = () => OutputFileName,
            ["FullPath"] = () => Directory + Path.DirectorySeparatorChar,
            ["LocalPath"] = () => Directory + Path.DirectorySeparatorChar,
        }).Proxy;

        public object ConfigurationManager => new ConfigurationStandIn(this).Proxy;

        public List<ProjectItemStandIn> Items => items ?? (items = ProjectItemStandIn.Read(this, null, Directory));
        public IEnumerable<ProjectItemStandIn> AllItems() => Items.SelectMany(i => i.Self());
        public object ProjectItems => new Items(typeof(ProjectItems), () => Items, i => ((ProjectItemStandIn)i).Name) { Parent = Proxy }.Proxy;

        public CodeModelStandIn Code => codeModel ?? (codeModel = new CodeModelStandIn(this));
        public object CodeModel => Code.Proxy;
        public object Object => new VSProjectStandIn(this).Proxy;
        public object ExtenderNames => new object[0];

        /// <summary>
        /// Project references and assembly references with a hint path.
        /// </summary>
        public IEnumerable<ReferenceStandIn> References()
        {
            foreach (var reference in evaluatedItems("ProjectReference"))
            {
                string file = (string)reference["FullPath"];
                var sourceProject = Solution.ProjectList.FirstOrDefault(p => p.FullPath == file);
                if (sourceProject != null)
                    yield return new ReferenceStandIn(this, sourceProject.AssemblyName, sourceProject.AssemblyPath, sourceProject);
            }
            foreach (var reference in evaluatedItems("Reference"))
            {
                string hintPath = (string)reference["HintPath"];
                if (!string.IsNullOrEmpty(hintPath))
                    yield return new ReferenceStandIn(this, ((string)reference["Identity"]).Split(',')[0],
                        Path.GetFullPath(Path.Combine(Directory, hintPath.Replace('\\', Path.DirectorySeparatorChar))), null);
            }
        }
    }

    public class ConfigurationStandIn : StandIn
    {
        readonly ProjectStandIn project;

        public ConfigurationStandIn(ProjectStandIn project) : base(typeof(Configuration), typeof(ConfigurationManager))
        {
            this.project = project;
        }

        public object ActiveConfiguration => Proxy;
        public string ConfigurationName => "Debug";
        public string PlatformName => "Any CPU";
        public bool IsBuildable => true;
        public object Owner => project.Proxy;
        public object Properties => new PropertiesStandIn(new Dictionary<string, Func<object>> {
            ["OutputPath"] = () => project.OutputPath,
            ["EnableUnmanagedDebugging"] = () => false,
        }).Proxy;
        public object OutputGroups => new Items(typeof(OutputGroups), () => new[] { new OutputGroupStandIn(project) }).Proxy;
    }

    public class OutputGroupStandIn : StandIn
    {
        readonly ProjectStandIn project;

        public OutputGroupStandIn(ProjectStandIn project) : base(typeof(OutputGroup))
        {
            this.project = project;
        }

        public string CanonicalName => "Built";
        public int FileCount => 1;
        public object FileURLs => new object[] { "file:///" + project.AssemblyPath };
        public object FileNames => new object[] { project.OutputFileName };
    }

    public class VSProjectStandIn : StandIn
    {
        readonly ProjectStandIn project;

        public VSProjectStandIn(ProjectStandIn project) : base(typeof(VSLangProj.VSProject))
        {
            this.project = project;
        }

        public object Project => project.Proxy;
        public object DTE => project.DTE;
        public object References => new Items(typeof(VSLangProj.References), () => project.References(), r => ((ReferenceStandIn)r).Name).Proxy;
    }

    public class ReferenceStandIn : StandIn
    {
        readonly ProjectStandIn containingProject;
        readonly ProjectStandIn sourceProject;

        public ReferenceStandIn(ProjectStandIn containingProject, string name, string path, ProjectStandIn sourceProject) : base(typeof(VSLangProj.Reference))
        {
            this.containingProject = containingProject;
            Name = name;
            Path = path;
            this.sourceProject = sourceProject;
        }

        public string Name { get; }
        public string Identity => Name;
        public string Path { get; }
        public object SourceProject => sourceProject?.Proxy;
        public object ContainingProject => containingProject.Proxy;
        public string Version => File.Exists(Path) ? System.Reflection.AssemblyName.GetAssemblyName(Path).Version.ToString() : "0.0.0.0";
    }

    public class ProjectItemStandIn : StandIn
    {
        public const string PhysicalFile = "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}";
        public const string PhysicalFolder = "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}";
        public readonly ProjectStandIn Project;
        public readonly ProjectItemStandIn ParentItem;
        public readonly string FullPath;
        public readonly List<ProjectItemStandIn> Children;
        FileCodeModelStandIn fileCodeModel;

        ProjectItemStandIn(ProjectStandIn project, ProjectItemStandIn parent, string fullPath, bool isFolder) : base(typeof(ProjectItem))
        {
            Project = project;
            ParentItem = parent;
            FullPath = fullPath;
            Children = isFolder ? Read(project, this, fullPath) : new List<ProjectItemStandIn>();
            Kind = isFolder ? PhysicalFolder : PhysicalFile;
        }

        /// <summary>
        /// The files and folders of a folder, as an SDK-style project takes them in.
        /// </summary>
        public static List<ProjectItemStandIn> Read(ProjectStandIn project, ProjectItemStandIn parent, string directory)
        {
            var folders = System.IO.Directory.GetDirectories(directory)
                .Where(d => parent != null || !new[] { "bin", "obj" }.Contains(System.IO.Path.GetFileName(d)))
                .Where(d => !System.IO.Path.GetFileName(d).StartsWith("."))
                .OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => new ProjectItemStandIn(project, parent, d, true));
            var files = System.IO.Directory.GetFiles(directory)
                .Where(f => !f.EndsWith(".csproj") && !System.IO.Path.GetFileName(f).StartsWith("."))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new ProjectItemStandIn(project, parent, f, false));
            return folders.Concat(files).ToList();
        }

        public IEnumerable<ProjectItemStandIn> Self() => new[] { this }.Concat(Children.SelectMany(c => c.Self()));

        public string Name => System.IO.Path.GetFileName(FullPath);
        public string Kind { get; }
        public short FileCount => 1;
        public string get_FileNames(short index) => FullPath;
        public object ProjectItems => new Items(typeof(ProjectItems), () => Children, i => ((ProjectItemStandIn)i).Name) { Parent = Proxy }.Proxy;
        public object ContainingProject => Project.Proxy;
        public object Collection => ParentItem?.ProjectItems ?? Project.ProjectItems;
        public object DTE => Project.DTE;
        public object Object => null;
        public object SubProject => null;
        public bool Saved => true;
        public bool get_IsOpen(string viewKind) => Project.Solution.Dte.FindDocument(FullPath) != null;
        public object Document => Project.Solution.Dte.FindDocument(FullPath)?.Proxy;
        public object Open(string viewKind) => Project.Solution.Dte.OpenDocument(this).Window.Proxy;
        public object Properties => new PropertiesStandIn(new Dictionary<string, Func<object>> {
            ["FullPath"] = () => FullPath,
            ["FileName"] = () => Name,
        }).Proxy;

        public FileCodeModelStandIn Code => FullPath.EndsWith(".cs") ? fileCodeModel ?? (fileCodeModel = new FileCodeModelStandIn(this)) : null;
        public object FileCodeModel => Code?.Proxy;
    }
}
