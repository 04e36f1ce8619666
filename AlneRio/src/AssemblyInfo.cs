using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion("5.0")]
