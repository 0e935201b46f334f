/*
 * Exercises the catalog library's paths that need no server: reading packages out of an .ispac
 * byte array built by TestIspac, and importing and exporting a JSON manifest. Import writes the
 * fixed Manifest text into a folder from TestFolders.New and runs TryImportServerFromFile, failing
 * the test with the returned error when it returns false. The two manifest tests then either walk
 * the resulting CBServer graph or pass its CBIS.Catalog to CBManifestExport.BuildJson and look for
 * the same names in the output.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ALog;
using CatalogBase;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DILM.Tests
{
    /// <summary>002's jobs that need no server: package content, manifest import and export.</summary>
    public class CatalogFileTests
    {
        /// <summary>
        /// Every call builds a log in a folder from TestFolders.New, so the tests do not share one
        /// log object.
        /// </summary>
        static KLog NewLog()
        {
            return new KLog(TestFolders.New(), "test.log", false, "", "DILM.Tests", "1.0");
        }

        [Fact]
        public void PackagesOfAnIspacAreReadWithTheirParametersAndConnectionManagers()
        {
            // Both packages read below come from this one byte array.
            byte[] ispac = TestIspac.Build("Sales");

            // Extraction returns the raw .dtsx bytes, which are parsed into an XDocument before
            // BuildPackageContent reads them; AllProperties asks for the fullest depth level.
            XDocument extract = CBPackageContentLoader.ParseDtsxBytes(IspacPackageExtractor.ExtractDtsxBytes(ispac, "Extract.dtsx"));
            CBPackageContent content = CBPackageContentLoader.BuildPackageContent(extract, CBOptions.PackageContentDepthLevel.AllProperties);
            Assert.Equal(new[] { "Source" }, content.ConnectionManagers.Select(c => c.Name));
            Assert.Equal(new[] { "BatchSize" }, content.Parameters.Select(p => p.Name));
            // Only checks that a normalized hash was produced, not what it is.
            Assert.False(string.IsNullOrEmpty(content.PackageProperties.NormalizedHash));

            // The package is asked for as load.DTSX, and the assertion below shows the lookup
            // resolves that casing to a package whose one connection is Staging.
            XDocument load = CBPackageContentLoader.ParseDtsxBytes(IspacPackageExtractor.ExtractDtsxBytes(ispac, "load.DTSX"));
            // BuildPackageContent is called here without its depth argument.
            Assert.Equal("Staging", CBPackageContentLoader.BuildPackageContent(load).ConnectionManagers.Single().Name);
            // A name with no entry in the archive throws InvalidOperationException instead of
            // returning empty bytes.
            Assert.Throws<System.InvalidOperationException>(() => IspacPackageExtractor.ExtractDtsxBytes(ispac, "Missing.dtsx"));
        }

        /// <summary>
        /// One folder with one environment that holds a plain variable and a sensitive one whose
        /// value is null, one project with a project parameter, one package with its own parameter,
        /// and one reference of type R to Prod.
        /// </summary>
        const string Manifest = @"{
  ""manifestVersion"": ""1.3"", ""serverName"": ""SRV01"", ""catalogName"": ""SSISDB"",
  ""catalogProperties"": [ { ""name"": ""RETENTION_WINDOW"", ""value"": ""365"" } ],
  ""folders"": [ {
    ""name"": ""Finance"", ""description"": ""Money"", ""folderId"": 3,
    ""environments"": [ { ""name"": ""Prod"", ""environmentId"": 7, ""variables"": [
      { ""name"": ""ServerName"", ""value"": ""sql01"", ""dataType"": ""String"", ""sensitive"": false, ""variableId"": 11 },
      { ""name"": ""Password"", ""value"": null, ""dataType"": ""String"", ""sensitive"": true, ""variableId"": 12 } ] } ],
    ""projects"": [ {
      ""name"": ""Sales"", ""projectId"": 5, ""projectLsn"": 9,
      ""parameters"": [ { ""name"": ""Environment"", ""dataType"": ""String"", ""defaultValue"": ""Prod"", ""valueState"": ""Literal"", ""valueSet"": true } ],
      ""packages"": [ { ""name"": ""Extract.dtsx"", ""packageId"": 21, ""versionMajor"": 1, ""entryPoint"": true,
        ""parameters"": [ { ""name"": ""BatchSize"", ""dataType"": ""Int32"", ""defaultValue"": ""500"" } ] } ],
      ""references"": [ { ""environmentName"": ""Prod"", ""referenceType"": ""R"", ""referenceId"": 1 } ]
    } ]
  } ]
}";

        /// <summary>
        /// Warnings are discarded; only success and the error text are checked.
        /// </summary>
        static CBServer Import(KLog klog)
        {
            string file = Path.Combine(TestFolders.New(), "SRV01_SSISDB.catalog.manifest.json");
            File.WriteAllText(file, Manifest);
            Assert.True(CBManifestImport.TryImportServerFromFile(new CBOptions(), klog, SystemFonts.DefaultFont, file,
                out CBServer server, out string error, out List<string> warnings), error);
            return server;
        }

        [Fact]
        public void AManifestFileIsImportedIntoAGraph()
        {
            CBServer server = Import(NewLog());

            CBCatalog catalog = server.CBIS.Catalog;
            CBFolder folder = catalog.Folders.Single();
            Assert.Equal("Finance", folder.Name);
            // Variables keep the order they have in the manifest, ServerName before Password.
            Assert.Equal(new[] { "ServerName", "Password" }, folder.Environments.Single().EnvironmentVariables.Select(v => v.Name));
            CBProject project = folder.Projects.Single();
            Assert.Equal("Sales", project.Name);
            Assert.Equal("Extract.dtsx", project.Packages.Single().Name);
            Assert.Equal("BatchSize", project.Packages.Single().Parameters.Single().Name);
            // The manifest gives only environmentName Prod, yet the imported reference is named
            // Finance/Prod, with the folder in front.
            Assert.Equal("Finance/Prod", project.References.Single().Name);

            // A manifest that is not there is an error, not an exception.
            Assert.False(CBManifestImport.TryImportServerFromFile(new CBOptions(), NewLog(), SystemFonts.DefaultFont, "/nonexistent.json",
                out CBServer none, out string error, out List<string> warnings));
            // Only the start of the message is fixed, so text such as the path may follow it.
            Assert.StartsWith("Manifest file not found", error);
        }

        [Fact]
        public void AnImportedGraphExportsTheSameObjects()
        {
            CBServer server = Import(NewLog());

            // BuildJson takes the catalog and the server name and returns a JSON string, parsed
            // here with JObject so its tokens can be walked.
            JObject json = JObject.Parse(CBManifestExport.BuildJson(server.CBIS.Catalog, server.Name));
            JToken folder = json["folders"].Single();
            Assert.Equal("Finance", (string)folder["name"]);
            Assert.Equal("Prod", (string)folder["environments"].Single()["name"]);
            JToken project = folder["projects"].Single();
            Assert.Equal("Sales", (string)project["name"]);
            Assert.Equal("Environment", (string)project["parameters"].Single()["name"]);
            Assert.Equal("Extract.dtsx", (string)project["packages"].Single()["name"]);
            // The export writes the combined Finance/Prod into environmentName, not the bare Prod
            // the source manifest had.
            Assert.Equal("Finance/Prod", (string)project["references"].Single()["environmentName"]);
        }
    }
}
