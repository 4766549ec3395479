/*
 * Runs the update service executable under the mono runtime as a separate process for the whole
 * test class, and drives it through RemotingClient. The fixture builds a temporary update tree and
 * points NOAH_STANDIN_DATA at a data folder inside it. Because of that, the service and the test
 * process read and write the same XML store, and the tests can seed and check configuration
 * through NoahDownloadRemoteObj.SaveConfiguration and GetConfiguration in their own process. xUnit
 * builds the fixture once per class but a new UpdateServiceTests instance for each test. Each test
 * therefore gets its own client and message list, and the constructor rewrites the download folder
 * each time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Threading.Tasks;
using NoahUpdateService;
using Xunit;

namespace NoahInternetUpdatePlugin.Tests
{
    /// <summary>
    /// The Noah 4 Update service stand-in, run under Mono with a temporary update folder and Noah store
    /// </summary>
    public class UpdateServiceFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps parallel or leftover runs from sharing folders or the store
        /// file.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "NoahUpdateTests" + Guid.NewGuid().ToString("N"));
        private readonly Process _service;

        public UpdateServiceFixture()
        {
            // Each entry becomes a setup.exe under Root. For the main product, 4.11.0 must win
            // over 4.9.0: Version compares 11 > 9, where a string sort would pick 4.9.0. The test
            // also expects the running version to be older than 4.11.0. The "Other" build exists
            // on disk only to show that products missing from the module list are never checked.
            foreach (var build in new[] { "updates/Noah 4/4.9.0", "updates/Noah 4/4.11.0", "updates/Fitting/1.2.3", "updates/Fitting/1.2.4", "updates/Other/2.0.0", "distpoint/4.12.0" })
            {
                var file = Path.Combine(Root, build, "setup.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The 200000 bytes (i * 7, wrapping modulo 256) are more than three times the
                // service's 65536-byte read buffer, so a download yields several progress
                // messages.
                File.WriteAllBytes(file, Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray());
            }
            // Set before Process.Start so the service inherits it. The test process's own store
            // calls also read it, because the store path is looked up on each access.
            Environment.SetEnvironmentVariable("NOAH_STANDIN_DATA", Path.Combine(Root, "data"));
            // The executable path and the update folder are each quoted so that a space in either
            // path stays inside one argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NoahUpdateService.exe") + "\" \"" + Path.Combine(Root, "updates") + "\"")
                        {
                            UseShellExecute = false,
                            RedirectStandardOutput = true
                        };
            _service = Process.Start(start);
            // The service prints its ready line only after publishing its remote object. Reading
            // that line on a task allows a 60-second limit, and a null line means the process
            // ended without printing.
            var ready = Task.Run(() => _service.StandardOutput.ReadLine());
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)) && ready.Result != null, "the update service did not start");
        }

        public void Dispose()
        {
            // The service is killed and awaited before the tree is deleted, so no running process
            // still uses the store or update files.
            _service.Kill();
            _service.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    public class UpdateServiceTests : IClassFixture<UpdateServiceFixture>
    {
        private const string Connecting = "Noah software update is connecting to Himsa update server";
        private const string FinishedOk = "Result download finished Ok";
        private readonly UpdateServiceFixture _fixture;
        private readonly RemotingClient _client = new RemotingClient();
        private readonly List<string> _messages = new List<string>();

        public UpdateServiceTests(UpdateServiceFixture fixture)
        {
            _fixture = fixture;
            // Messages come from the service's callbacks on remoting threads, so adding to the
            // list is locked.
            _client.MessageFromService += message => { lock (_messages) _messages.Add(message); };
            // Stored under scope "UseInternetUpdate_DownloadFolder", which the service's Download
            // reads. Files therefore land in Root/downloads/<program>/<build>/setup.exe.
            NoahDownloadRemoteObj.SaveConfiguration("UseInternetUpdate", "DownloadFolder", Path.Combine(fixture.Root, "downloads"));
        }

        [Fact]
        public void CheckFindsNewerNoahAndModuleBuilds()
        {
            // The list is read in id;name;version triples. Fitting 1.2.3 has the newer 1.2.4 on
            // disk, while Hearing has no update folder. The expected count of 2 is therefore the
            // main product plus Fitting.
            NoahDownloadRemoteObj.SaveConfiguration("UseInternetUpdate", "NoahModules", "7;Fitting;1.2.3;8;Hearing;3.0.0");

            Assert.True(_client.IsWebServiceRunning());
            Assert.Equal(2, _client.CheckForNewUpdates());

            Assert.Equal("Noah 4", NoahDownloadRemoteObj.GetConfiguration("NewNoah", "ProductName"));
            Assert.Equal("4.11.0", NoahDownloadRemoteObj.GetConfiguration("NewNoah", "BuildNumber"));
            Assert.Equal("Fitting", NoahDownloadRemoteObj.GetConfiguration("Fitting", "ProductName"));
            Assert.Equal("1.2.4", NoahDownloadRemoteObj.GetConfiguration("Fitting", "BuildNumber"));
            Assert.Equal("True", NoahDownloadRemoteObj.GetConfiguration("Fitting", "NewVersion"));
            // Other has build 2.0.0 on disk but is not in the module list, so nothing is recorded
            // for it.
            Assert.Null(NoahDownloadRemoteObj.GetConfiguration("Other", "BuildNumber"));
        }

        [Fact]
        public void DownloadsModuleBuildWithProgressAndReportsMissingBuild()
        {
            // Copies updates/Fitting/1.2.4/setup.exe to downloads/Fitting/1.2.4/setup.exe,
            // reporting through the client's message event.
            _client.DownloadSpecifBuild("1.2.4", "Fitting");

            var source = File.ReadAllBytes(Path.Combine(_fixture.Root, "updates", "Fitting", "1.2.4", "setup.exe"));
            Assert.Equal(source, File.ReadAllBytes(Path.Combine(_fixture.Root, "downloads", "Fitting", "1.2.4", "setup.exe")));
            Assert.Equal(Connecting, _messages.First());
            Assert.Equal(FinishedOk, _messages.Last());
            // Every message between "connecting" and "finished" is "total:done", for example
            // "200000:65536" after the first full buffer. The total is the same in each message,
            // and done grows to the file size.
            var progress = _messages.Skip(1).Take(_messages.Count - 2).Select(m => m.Split(':').Select(long.Parse).ToArray()).ToList();
            Assert.True(progress.Count > 1);
            Assert.All(progress, p => Assert.Equal(source.Length, p[0]));
            Assert.Equal(source.Length, progress.Last()[1]);

            _messages.Clear();
            // Build 9.9.9 does not exist, so the request fails before the target file is created.
            // The messages are only "connecting" and a failure line, with no progress pair.
            _client.DownloadSpecifBuild("9.9.9", "Fitting");

            Assert.Equal(2, _messages.Count);
            Assert.DoesNotContain(":", _messages.Last());
            Assert.NotEqual(FinishedOk, _messages.Last());
            Assert.False(File.Exists(Path.Combine(_fixture.Root, "downloads", "Fitting", "9.9.9", "setup.exe")));
        }

        [Fact]
        public void CallbackChannelTakesNoObjectReferences()
        {
            // The test relies on SetUpRemoting registering a receiving channel named "ipc",
            // through which the service calls back. That channel must take strings but refuse
            // object references.
            _client.SetUpRemoting();
            try
            {
                Receiver.AssertChannelTakesPlainValuesOnly((IChannelReceiver)ChannelServices.GetChannel("ipc"));
            }
            finally
            {
                _client.CloseRemoting();
            }
        }

        [Fact]
        public void DownloadsFromLocalDistributionPointUntilStopped()
        {
            Assert.True(_client.StartLocalHttpServer(Path.Combine(_fixture.Root, "distpoint")));
            // The service appends /setup.exe to the URL, which maps to distpoint/4.12.0/setup.exe.
            // With an empty program, Path.Combine skips that segment, so the target is
            // downloads/4.12.0/setup.exe.
            _client.DownloadSpecifBuild("4.12.0", string.Empty, "http://localhost:8080/noah4/4.12.0");

            Assert.Equal(FinishedOk, _messages.Last());
            Assert.Equal(File.ReadAllBytes(Path.Combine(_fixture.Root, "distpoint", "4.12.0", "setup.exe")),
                         File.ReadAllBytes(Path.Combine(_fixture.Root, "downloads", "4.12.0", "setup.exe")));

            // Closes the listener, so the same request now fails and the last message is no longer
            // the success line.
            Assert.True(_client.StopLocalHttpServer());
            _messages.Clear();
            _client.DownloadSpecifBuild("4.12.0", string.Empty, "http://localhost:8080/noah4/4.12.0");

            Assert.NotEqual(FinishedOk, _messages.Last());
        }
    }
}
