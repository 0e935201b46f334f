/*
 * Tests of the main window's Test Connection button against a SqlStandIn server process. Through
 * IClassFixture, xUnit builds one Server for all tests of this class and disposes it after them.
 * Each test still gets a new window and default settings.
 */
using System.Windows.Forms;
using Xunit;

namespace DILM.Tests
{
    /// <summary>Test connection from the program's main window against the SQL Server stand-in.</summary>
    public class TestConnectionTests : IClassFixture<TestConnectionTests.Server>
    {
        public sealed class Server : SqlStandIn { }

        private readonly SqlStandIn standIn;

        public TestConnectionTests(Server standIn)
        {
            this.standIn = standIn;
            ProgramWindow.ResetSettings();
        }

        [Fact]
        public void TestConnectsToTheServerAndEnterInTheServerBoxToo()
        {
            using (var window = new ProgramWindow())
            {
                window.Get<TextBox>("txtServer").Text = standIn.Server;
                window.Get<TextBox>("txtDatabase").Text = "SSISDB";
                window.Get<Button>("btnTestConnection").PerformClick();
                Assert.Equal("Successfully connected to " + standIn.Server + " SSISDB database.", window.Status);

                window.Get<TextBox>("txtStatus").Text = "";
                // The status is cleared first, so the same text appearing again proves that Enter
                // in the server box ran the test again.
                window.Invoke("txtServer_KeyDown", window.Get<TextBox>("txtServer"), new KeyEventArgs(Keys.Return));
                Assert.Equal("Successfully connected to " + standIn.Server + " SSISDB database.", window.Status);
            }
        }

        [Fact]
        public void TestFailsWhereNothingListensAndAsksForAServerWhenTheBoxIsEmpty()
        {
            using (var window = new ProgramWindow())
            {
                window.Get<TextBox>("txtDatabase").Text = "SSISDB";
                // The server is written as host,port; nothing is expected to listen on port 1, so
                // the attempt fails.
                window.Get<TextBox>("txtServer").Text = "127.0.0.1,1";
                window.Get<Button>("btnTestConnection").PerformClick();
                Assert.Equal("Connection attempt to 127.0.0.1,1 SSISDB database failed.", window.Status);

                window.Get<TextBox>("txtServer").Text = "";
                string shown = Dialogs.Answer(DialogResult.OK, () => window.Get<Button>("btnTestConnection").PerformClick());
                Assert.Equal("Please enter a target Server. ", shown);
                // With the box empty a message asks for a server, and the failure status names the
                // empty server, hence the two spaces.
                Assert.Equal("Connection attempt to  SSISDB database failed.", window.Status);
            }
        }
    }
}
