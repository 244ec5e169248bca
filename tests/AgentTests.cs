using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Web.Administration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs `mono ONPREMKMPAGENT.exe -debug` in a copy of the agent's folder against the central
    /// server's stand-in, started on a free port with the token "right-token".
    /// </summary>
    public class AgentTests : IDisposable
    {
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the test binaries is the folder that holds stubs/server.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(bin, "../../../.."));
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a folder of its own.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
        private readonly string agentDir;
        private Process server;
        private string port;

        public AgentTests()
        {
            agentDir = Path.Combine(work, "agent");
            Directory.CreateDirectory(agentDir);
            // Swaps tests/bin for ONPREMKMPAGENT/bin in this test's output path, keeping the rest
            // of the path, so the agent copied is the build that sits beside it.
            foreach (string file in Directory.GetFiles(bin.Replace(Path.Combine("tests", "bin"), Path.Combine("ONPREMKMPAGENT", "bin"))))
                File.Copy(file, Path.Combine(agentDir, Path.GetFileName(file)));
            // The single Blog binding, http with no certificate, is exactly what
            // QueuedJobIsRunUploadedAndCleared expects back as the listing.
            File.WriteAllText(Path.Combine(work, "applicationHost.config"),
                "<configuration><system.applicationHost><sites><site name=\"Blog\"><bindings>" +
                "<binding protocol=\"http\" bindingInformation=\"*:80:blog\" /></bindings></site></sites></system.applicationHost></configuration>");
            StartServer("0");
            Start("cert-sync", "--user \"" + Path.Combine(root, "stubs/server/cert.pem") + "\"", root).WaitForExit();
            // This must follow StartServer, which is what sets port.
            Setting("ServerPort", int.Parse(port));
        }

        public void Dispose()
        {
            if (!server.HasExited)
                server.Kill();
        }

        private void StartServer(string onPort)
        {
            server = Start("python3", "\"" + Path.Combine(root, "stubs/server/server.py") + "\" --port " + onPort + " --token right-token --data \"" + work + "\"", root);
            port = server.StandardOutput.ReadLine().Split(' ')[3];
        }

        /// <summary>
        /// Touches only configuration.meagent; the rest of KMPData.json is written back as parsed,
        /// though JObject.ToString reformats it.
        /// </summary>
        private void Setting(string name, int value)
        {
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(agentDir, "KMPData.json")));
            settings["configuration"]["meagent"][name] = value;
            File.WriteAllText(Path.Combine(agentDir, "KMPData.json"), settings.ToString());
        }

        private static Process Start(string program, string arguments, string folder)
        {
            return Process.Start(StartInfo(program, arguments, folder));
        }

        private static ProcessStartInfo StartInfo(string program, string arguments, string folder)
        {
            return new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
        }

        private Process StartAgent(string token)
        {
            // Uses the same machine scope and no entropy that SecurityUtil uses to unprotect, so
            // the agent reads back the token exactly as given.
            byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.LocalMachine);
            File.WriteAllText(Path.Combine(agentDir, "KMPAgentmetadata.txt"), Convert.ToBase64String(blob));
            ProcessStartInfo start = StartInfo("mono", "ONPREMKMPAGENT.exe -debug", agentDir);
            // The stub ServerManager reads this variable, so the agent's IIS calls work on this
            // test's file.
            start.EnvironmentVariables["APPLICATIONHOST_CONFIG"] = Path.Combine(work, "applicationHost.config");
            // Lets the agent's Mono runtime load the same stub Microsoft.Web.Administration
            // assembly this test references.
            start.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(typeof(ServerManager).Assembly.Location);
            return Process.Start(start);
        }

        private string AgentLog()
        {
            // ReadWrite sharing lets this open while the agent's log still holds the file for
            // writing; lines the agent has not flushed yet are not seen.
            using (var reader = new StreamReader(new FileStream(Path.Combine(agentDir, "servicelog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        private static void WaitFor(Process agent, int seconds, Func<bool> done)
        {
            // Polls every 100 ms, up to seconds × 10 times, and stops early when the agent exits
            // or done is true; it never fails by itself, so every test asserts afterwards.
            for (int i = 0; i < seconds * 10 && !agent.HasExited && !done(); i++)
                Thread.Sleep(100);
        }

        private bool Started()
        {
            // The existence check keeps AgentLog from throwing before the agent's first log line.
            return File.Exists(Path.Combine(agentDir, "servicelog.txt")) && AgentLog().Contains("Started SUCCESSFULLY");
        }

        private void QueueListing(string jobId)
        {
            // Slashes in the jobId become dashes in the file name, so "no/such/folder" is queued
            // as no-such-folder.json while the job itself keeps the slashes.
            File.WriteAllText(Path.Combine(work, "jobs", jobId.Replace('/', '-') + ".json"), "{\"jobName\":\"ListIISSites\",\"jobId\":\"" + jobId + "\",\"command\":\"\",\"machineName\":\"\"}");
        }

        [Fact]
        public void QueuedJobIsRunUploadedAndCleared()
        {
            // Queued before launch, so the agent's first cycle already finds it.
            QueueListing("job42");
            Process agent = StartAgent("right-token");
            WaitFor(agent, 30, Started);
            if (!agent.HasExited)
                agent.Kill();

            Assert.True(File.Exists(Path.Combine(work, "uploads", "job42.txt")), AgentLog());
            // Expects one listing line for the Blog binding, with NO_CERT_FOUND because it has no
            // certificate, followed by an empty line.
            Assert.Equal("0\tBlog\thttp\t*:80:blog\t\tNO_CERT_FOUND\n\n", File.ReadAllText(Path.Combine(work, "uploads", "job42.txt")));
            JObject fields = JObject.Parse(File.ReadAllText(Path.Combine(work, "uploads", "job42.txt.fields.json")));
            Assert.Equal("job42", (string)fields["jobId"]);
            Assert.Equal("ListIISSites", (string)fields["jobName"]);
            // After the upload, the agent's local copy of the result must be gone.
            Assert.False(File.Exists(Path.Combine(agentDir, "job42.txt")));
        }

        [Fact]
        public void LaterCyclesRunAfterAFailedJobAndWhileTheServerIsDown()
        {
            Setting("ScheduleInterval", 1);
            Process agent = StartAgent("right-token");
            WaitFor(agent, 30, Started);
            // A job whose result file cannot be written, as its jobId names a missing folder.
            QueueListing("no/such/folder");
            WaitFor(agent, 15, () => !File.Exists(Path.Combine(work, "jobs", "no-such-folder.json")));
            QueueListing("job43");
            WaitFor(agent, 15, () => File.Exists(Path.Combine(work, "uploads", "job43.txt")));

            // With the server gone, later cycles still clear the folder once that job's is over.
            server.Kill();
            Thread.Sleep(2000);
            File.WriteAllText(Path.Combine(agentDir, "stray.txt"), "");
            WaitFor(agent, 15, () => !File.Exists(Path.Combine(agentDir, "stray.txt")));
            if (!agent.HasExited)
                agent.Kill();
            Assert.True(File.Exists(Path.Combine(work, "uploads", "job43.txt")), AgentLog());
            Assert.False(File.Exists(Path.Combine(agentDir, "stray.txt")), AgentLog());
        }

        [Fact]
        public void AgentGoesOnRightAfterARetryReachesTheServer()
        {
            server.Kill();
            server.WaitForExit();
            Process agent = StartAgent("right-token");
            Thread.Sleep(3000);
            // Restarted on the same port, because KMPData.json still names it.
            StartServer(port);
            WaitFor(agent, 90, Started);
            if (!agent.HasExited)
                agent.Kill();
            Assert.True(Started(), AgentLog());
        }

        [Fact]
        public void WrongTokenEndsTheAgent()
        {
            Process agent = StartAgent("wrong-token");
            // This is true only if the agent ends by itself within 30 seconds.
            Assert.True(agent.WaitForExit(30000));
            Assert.Contains("AGENT NOT AUTHENTICATED", AgentLog());
        }
    }
}
