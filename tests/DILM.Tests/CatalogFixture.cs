using System;
using System.Linq;
using Xunit;

namespace DILM.Tests
{
    /// <summary>Two folders deployed by the program into one stand-in, and again into a second whose Sales
    /// literal is then changed. Finance refers to an environment that it then deletes; Sales also refers to
    /// Finance's environment. Each environment has a sensitive variable.</summary>
    public sealed class DeployedCatalogs : IDisposable
    {
        public readonly SqlStandIn Server, Other;

        static readonly (string, object)[] Entries = DeployScripts.FolderEntries("Finance", "Finance/", "s3cret!").Concat(new (string, object)[]
        {
            ("Finance/4_SRV_SSISDB_Finance_Retired.environment.sql", DeployScripts.Environment("Finance", "Retired")),
            ("Finance/5_SRV_SSISDB_Finance_Loads_Finance_Retired.projectreference.sql", DeployScripts.Reference("Finance", "Loads", "Retired")),
            ("Finance/6_SRV_SSISDB_Finance_Retired.sql", "Exec SSISDB.[catalog].delete_environment @folder_name = N'Finance', @environment_name = N'Retired'"),
            ("Sales/5_SRV_SSISDB_Sales_Loads_Finance_Prod.projectreference.sql", DeployScripts.Reference("Sales", "Loads", "Prod", "Finance"))
        }).Concat(DeployScripts.FolderEntries("Sales", "Sales/", "s3cret!")).ToArray();

        public DeployedCatalogs()
        {
            Server = Copy();
            Other = Copy();
            Other.Query("Exec SSISDB.[catalog].set_object_parameter_value @object_type = 20, @folder_name = N'Sales', @project_name = N'Loads', "
                + "@parameter_name = N'Environment', @parameter_value = N'Staging'; Select 1");
        }

        /// <summary>A new stand-in into which the program deploys the same catalog as into Server.</summary>
        public SqlStandIn Copy()
        {
            var server = new SqlStandIn();
            ProgramWindow.ResetSettings();
            using (var window = new ProgramWindow(TestPac.Write("SRV_SSISDB.catpac", Entries)))
            {
                window.Execute(server.Server);
                Assert.Matches(@"^Deployment complete: 14 scripts in \d+ seconds?$", window.Status);
            }
            return server;
        }

        public void Dispose()
        {
            Server.Dispose();
            Other.Dispose();
        }
    }

    [CollectionDefinition("Deployed catalogs")]
    public class DeployedCatalogsCollection : ICollectionFixture<DeployedCatalogs> { }
}
