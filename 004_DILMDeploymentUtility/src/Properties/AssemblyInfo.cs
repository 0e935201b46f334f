using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("DILM Deployment Utility")]
[assembly: AssemblyDescription("Deploys the scripts and SSIS projects of a PAC file to a SQL Server.")]
[assembly: AssemblyCompany("DILM Suite")]
[assembly: AssemblyProduct("DILM Deployment Utility")]
[assembly: AssemblyCopyright("Copyright © DILM Suite")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
