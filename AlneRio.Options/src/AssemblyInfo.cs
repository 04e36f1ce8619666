using System;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;

[assembly: AssemblyTitle("AlneRio.Options")]
[assembly: AssemblyDescription(null)]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("TortaTec")]
[assembly: AssemblyProduct("AlneRio.Net")]
[assembly: AssemblyCopyright("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: System.CLSCompliant(true)]

[assembly: AssemblyFileVersion(ThisAssembly.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(ThisAssembly.AssemblyInformationalVersion)]
[assembly: AssemblyVersion(ThisAssembly.AssemblyVersion)]

[assembly: NeutralResourcesLanguageAttribute("en-US")]
[assembly: ComVisible(false)]
