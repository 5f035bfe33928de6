using System.Reflection;

[assembly: AssemblyTitle("VINP")]
[assembly: AssemblyProduct("VINP")]
[assembly: AssemblyVersion("0.0.2.0")]
[assembly: AssemblyFileVersion("0.0.2.0")]
