/*
 * Tests the service control manager against a temporary XML queue, both end to end and by calling
 * the queue processor directly. Each test writes a ServiceLog document of Row elements into its
 * own temp directory. It then either runs the hosted manager until no row still has status 0 or 1,
 * or calls GetPendingRequests or UpdateRequest once. Afterwards it checks the file. The assertions
 * treat status 0 as pending, 1 as marked in process, 2 as succeeded and 3 as failed.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Serilog;
using Xunit;

namespace ServiceControlManager.Tests
{
    public class ServiceControlManagerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets a fresh directory
        /// and never shares a queue file.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("scm-").FullName;

        /// <summary>
        /// Places the file under XmlDataBase, matching the XmlDataBasePath setting, so the manager
        /// reads the same file the test wrote.
        /// </summary>
        private string WriteQueue(params string[] rows)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "XmlDataBase"));
            string file = Path.Combine(_dir, "XmlDataBase", "ServiceLog.xml");
            File.WriteAllText(file, $"<ServiceLog>{string.Concat(rows)}</ServiceLog>");
            return file;
        }

        /// <summary>
        /// Every row looked up this way must carry an Id, and Single throws if the id is absent or
        /// appears twice.
        /// </summary>
        private static XElement Row(XDocument doc, int id) =>
            doc.Root!.Elements("Row").Single(r => r.Attribute("Id")!.Value == id.ToString());

        private async Task<XDocument> RunUntilDone(string file)
        {
            // RepositoryPath joined with XmlDataBasePath gives the directory that WriteQueue
            // fills.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ServiceControlInterval"] = "100",
                ["RepositoryPath"] = _dir,
                ["XmlDataBasePath"] = "XmlDataBase"
            }).Build();
            var manager = new ServiceControlManager(config);
            await manager.StartAsync(CancellationToken.None);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            XDocument doc = null!;
            // Polls every 100 ms. An IOException is skipped because the manager may be rewriting
            // the file at that moment. On timeout, the last document that loaded is returned.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
                try { doc = XDocument.Load(file); } catch (IOException) { continue; }
                if (doc.Root!.Elements("Row").All(r => r.Attribute("Status")!.Value is not ("0" or "1"))) break;
            }
            await manager.StopAsync(CancellationToken.None);
            return doc;
        }

        [Fact]
        public async Task PendingRowsAreWrittenBackAndOthersLeftAlone()
        {
            // Row 2 is already at status 2, so DeepEquals requires every one of its attributes to
            // come back unchanged.
            const string done = "<Row Id=\"2\" ServiceName=\"A\" Action=\"start\" Status=\"2\" ActionTime=\"t\" Comment=\"Successful\" />";
            var doc = await RunUntilDone(WriteQueue(
                "<Row Id=\"1\" ServiceName=\"A\" Action=\"Bounce\" Status=\"0\" ActionTime=\"\" Comment=\"\" />", done));

            Assert.Equal("3", Row(doc, 1).Attribute("Status")!.Value);
            Assert.Equal("Unknown action: Bounce", Row(doc, 1).Attribute("Comment")!.Value);
            Assert.NotEqual("", Row(doc, 1).Attribute("ActionTime")!.Value);
            Assert.True(XNode.DeepEquals(XElement.Parse(done), Row(doc, 2)));
        }

        [Fact]
        public async Task StartStopAndRestartDriveTheInstalledServices()
        {
            // Each file holds one service's state. A start should leave A Running, a stop should
            // leave B Stopped, and a restart should end with C Running.
            string services = Path.Combine(_dir, "services");
            Directory.CreateDirectory(services);
            File.WriteAllText(Path.Combine(services, "A"), "Stopped");
            File.WriteAllText(Path.Combine(services, "B"), "Running");
            File.WriteAllText(Path.Combine(services, "C"), "Running");
            // Environment variables are process-wide, so this must be set before the manager
            // starts.
            Environment.SetEnvironmentVariable("STUB_SERVICES_DIR", services);

            // Rows 4 and 5 name a service with no state file. Start reports "Failed: ", and
            // restart fails at its stop step.
            var doc = await RunUntilDone(WriteQueue(
                "<Row Id=\"1\" ServiceName=\"A\" Action=\"start\" Status=\"0\" />",
                "<Row Id=\"2\" ServiceName=\"B\" Action=\"stop\" Status=\"0\" />",
                "<Row Id=\"3\" ServiceName=\"C\" Action=\"restart\" Status=\"0\" />",
                "<Row Id=\"4\" ServiceName=\"Missing\" Action=\"start\" Status=\"0\" />",
                "<Row Id=\"5\" ServiceName=\"Missing\" Action=\"restart\" Status=\"0\" />"));

            Assert.Equal(new[] { "Running", "Stopped", "Running" },
                new[] { "A", "B", "C" }.Select(s => File.ReadAllText(Path.Combine(services, s))));
            foreach (int id in new[] { 1, 2, 3 })
            {
                Assert.Equal("2", Row(doc, id).Attribute("Status")!.Value);
                Assert.Equal("Successful", Row(doc, id).Attribute("Comment")!.Value);
            }
            Assert.Equal("3", Row(doc, 4).Attribute("Status")!.Value);
            Assert.StartsWith("Failed: ", Row(doc, 4).Attribute("Comment")!.Value);
            Assert.Equal("3", Row(doc, 5).Attribute("Status")!.Value);
            Assert.StartsWith("Failed on Stop: ", Row(doc, 5).Attribute("Comment")!.Value);
        }

        [Fact]
        public void GetPendingRequestsMarksEachReturnedRowInProcess()
        {
            // Only the row with Id 1 qualifies. The Id-less row stays at 0, and the row at status
            // 3 is skipped.
            string file = WriteQueue(
                "<Row ServiceName=\"A\" Action=\"start\" Status=\"0\" />",
                "<Row Id=\"1\" ServiceName=\"A\" Action=\"start\" Status=\"0\" />",
                "<Row Id=\"2\" ServiceName=\"B\" Action=\"stop\" Status=\"3\" />");

            var pending = new XmlQueueProcessor(Log.Logger).GetPendingRequests(file);

            Assert.Equal(1, Assert.Single(pending).Id);
            var doc = XDocument.Load(file);
            Assert.Equal(new[] { "0", "1", "3" }, doc.Root!.Elements("Row").Select(r => r.Attribute("Status")!.Value));
        }

        [Fact]
        public void UpdateRequestOnUnknownIdChangesNothing()
        {
            string file = WriteQueue("<Row Id=\"1\" ServiceName=\"A\" Action=\"start\" Status=\"0\" />");
            string before = File.ReadAllText(file);

            // Id 9 matches no row, so the file text must be identical, not merely equivalent.
            new XmlQueueProcessor(Log.Logger).UpdateRequest(file, 9, "2", "now", "Successful");

            Assert.Equal(before, File.ReadAllText(file));
        }
    }
}
