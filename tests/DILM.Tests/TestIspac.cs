/*
 * Builds an .ispac in memory: a zip with the project manifest, a project parameters file, a
 * project connection manager and two packages. Build writes each entry through Add, and the other
 * helpers return XML texts made by string concatenation. Every call draws new GUIDs, so two builds
 * never share IDs. Names and values are inserted as they are, so they must already be valid XML
 * text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DILM.Tests
{
    /// <summary>Builds a small SSIS project deployment file (.ispac) as SSIS lays it out.</summary>
    internal static class TestIspac
    {
        /// <summary>
        /// Namespace names bound to the SSIS and DTS prefixes in every XML text built here.
        /// </summary>
        public const string Ssis = "www.microsoft.com/SqlServer/SSIS";
        public const string Dts = "www.microsoft.com/SqlServer/Dts";

        /// <summary>A project with a project parameter (Environment unless named), a project connection manager
        /// and two packages, each with one package parameter and one package connection manager.</summary>
        public static byte[] Build(string projectName, string environmentValue = "Dev", string projectParameter = "Environment")
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the memory stream outlives the archive. The archive writes
                // its central directory only when disposed, so ToArray must come after this block
                // or the zip would be incomplete.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    Add(zip, "@Project.manifest", Manifest(projectName, environmentValue));
                    // The project parameter holds environmentValue, so Build("P", "Test") gives an
                    // Environment parameter holding Test.
                    Add(zip, "Project.params", "<?xml version=\"1.0\"?><SSIS:Parameters xmlns:SSIS=\"" + Ssis + "\">"
                        + Parameter(projectParameter, 18, environmentValue) + "</SSIS:Parameters>");
                    // Target carries the same connection string as the CM.Target.ConnectionString
                    // parameter in the manifest.
                    Add(zip, "Target.conmgr", "<?xml version=\"1.0\"?><DTS:ConnectionManager xmlns:DTS=\"" + Dts + "\" DTS:ObjectName=\"Target\" DTS:DTSID=\"{"
                        + Guid.NewGuid() + "}\" DTS:CreationName=\"OLEDB\"><DTS:ObjectData><DTS:ConnectionManager DTS:ConnectionString=\"Data Source=.;Initial Catalog=Target;Provider=SQLNCLI11.1;Integrated Security=SSPI;\" /></DTS:ObjectData></DTS:ConnectionManager>");
                    // Package names, parameters, data types and values here match the manifest's
                    // PackageMetaData entries.
                    Add(zip, "Extract.dtsx", Package("Extract", "BatchSize", 9, "500", "Source"));
                    Add(zip, "Load.dtsx", Package("Load", "LoadDate", 16, "2024-01-31T00:00:00", "Staging"));
                }
                return ms.ToArray();
            }
        }

        static void Add(ZipArchive zip, string name, string text)
        {
            // UTF8Encoding(false) writes no byte order mark. Disposing the writer closes the entry
            // stream, which must happen before the next CreateEntry, since Create mode allows one
            // open entry at a time.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                writer.Write(text);
        }

        static string Property(string name, object value)
        {
            return "<SSIS:Property SSIS:Name=\"" + name + "\">" + value + "</SSIS:Property>";
        }

        static string Parameter(string name, int dataType, string value)
        {
            // For example Parameter("BatchSize", 9, "500") yields a new ID, Required and Sensitive
            // at 0, Value 500 and DataType 9.
            return "<SSIS:Parameter SSIS:Name=\"" + name + "\"><SSIS:Properties>" + Property("ID", "{" + Guid.NewGuid() + "}")
                + Property("CreationName", "") + Property("Description", "") + Property("IncludeInDebugDump", 0) + Property("Required", 0)
                + Property("Sensitive", 0) + Property("Value", value) + Property("DataType", dataType) + "</SSIS:Properties></SSIS:Parameter>";
        }

        static string PackageMetaData(string name, string parameter, int dataType, string value)
        {
            // The metadata takes the entry's name, so Extract becomes Extract.dtsx. Its version
            // 1.0.4 matches what Package writes, but its VersionGUID is drawn separately and
            // differs from the package's.
            return "<SSIS:PackageMetaData SSIS:Name=\"" + name + ".dtsx\"><SSIS:Properties>" + Property("ID", "{" + Guid.NewGuid() + "}")
                + Property("Name", name) + Property("VersionMajor", 1) + Property("VersionMinor", 0) + Property("VersionBuild", 4)
                + Property("VersionComments", "") + Property("VersionGUID", "{" + Guid.NewGuid() + "}") + Property("PackageFormatVersion", 8)
                + Property("Description", "") + Property("ProtectionLevel", 0) + "</SSIS:Properties><SSIS:Parameters>"
                + Parameter(parameter, dataType, value) + "</SSIS:Parameters></SSIS:PackageMetaData>";
        }

        static string Manifest(string projectName, string environmentValue)
        {
            // Lists both packages as entry points and Target.conmgr as the project connection
            // manager, then repeats the connection string and package metadata under
            // DeploymentInfo.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><SSIS:Project SSIS:ProtectionLevel=\"DontSaveSensitive\" xmlns:SSIS=\"" + Ssis + "\">"
                + "<SSIS:Properties>" + Property("ID", "{" + Guid.NewGuid() + "}") + Property("Name", projectName) + Property("VersionMajor", 1)
                + Property("VersionMinor", 0) + Property("VersionBuild", 0) + Property("VersionComments", "") + Property("CreationDate", "2024-01-01T00:00:00")
                + Property("CreatorName", "tester") + Property("CreatorComputerName", "build") + Property("Description", "Test project")
                + Property("FormatVersion", 1) + "</SSIS:Properties>"
                + "<SSIS:Packages><SSIS:Package SSIS:Name=\"Extract.dtsx\" SSIS:EntryPoint=\"1\" /><SSIS:Package SSIS:Name=\"Load.dtsx\" SSIS:EntryPoint=\"1\" /></SSIS:Packages>"
                + "<SSIS:ConnectionManagers><SSIS:ConnectionManager SSIS:Name=\"Target.conmgr\" /></SSIS:ConnectionManagers>"
                + "<SSIS:DeploymentInfo><SSIS:ProjectConnectionParameters>"
                + Parameter("CM.Target.ConnectionString", 18, "Data Source=.;Initial Catalog=Target;Provider=SQLNCLI11.1;Integrated Security=SSPI;")
                + "</SSIS:ProjectConnectionParameters><SSIS:PackageInfo>"
                + PackageMetaData("Extract", "BatchSize", 9, "500") + PackageMetaData("Load", "LoadDate", 16, "2024-01-31T00:00:00")
                + "</SSIS:PackageInfo></SSIS:DeploymentInfo></SSIS:Project>";
        }

        static string Package(string name, string parameter, int dataType, string value, string connection)
        {
            // One OLEDB connection manager, referenced as Package.ConnectionManagers[name], whose
            // Initial Catalog is that same name, and one parameter whose ParameterValue carries
            // the given data type and value.
            return "<?xml version=\"1.0\"?><DTS:Executable xmlns:DTS=\"" + Dts + "\" DTS:refId=\"Package\" DTS:CreationName=\"Microsoft.Package\" DTS:DTSID=\"{"
                + Guid.NewGuid() + "}\" DTS:ExecutableType=\"Microsoft.Package\" DTS:ObjectName=\"" + name + "\" DTS:VersionMajor=\"1\" DTS:VersionMinor=\"0\" DTS:VersionBuild=\"4\" DTS:VersionGUID=\"{"
                + Guid.NewGuid() + "}\"><DTS:Property DTS:Name=\"PackageFormatVersion\">8</DTS:Property>"
                + "<DTS:ConnectionManagers><DTS:ConnectionManager DTS:refId=\"Package.ConnectionManagers[" + connection + "]\" DTS:CreationName=\"OLEDB\" DTS:DTSID=\"{"
                + Guid.NewGuid() + "}\" DTS:ObjectName=\"" + connection + "\"><DTS:ObjectData><DTS:ConnectionManager DTS:ConnectionString=\"Data Source=.;Initial Catalog="
                + connection + ";Provider=SQLNCLI11.1;Integrated Security=SSPI;\" /></DTS:ObjectData></DTS:ConnectionManager></DTS:ConnectionManagers>"
                + "<DTS:PackageParameters><DTS:PackageParameter DTS:CreationName=\"\" DTS:DataType=\"" + dataType + "\" DTS:DTSID=\"{" + Guid.NewGuid()
                + "}\" DTS:ObjectName=\"" + parameter + "\"><DTS:Property DTS:DataType=\"" + dataType + "\" DTS:Name=\"ParameterValue\">" + value
                + "</DTS:Property></DTS:PackageParameter></DTS:PackageParameters><DTS:Variables /><DTS:Executables /></DTS:Executable>";
        }
    }
}
