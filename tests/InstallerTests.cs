using System;
using System.IO;
using System.Text;
using Installer;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        private static string NewService()
        {
            return "test-" + Guid.NewGuid().ToString("N");
        }

        private static string StubRecord(string service)
        {
            string dir = Environment.GetEnvironmentVariable("SCM_STUB_DIR");
            return File.ReadAllText(Path.Combine(string.IsNullOrEmpty(dir) ? "/tmp/scm-stub" : dir, service));
        }

        [Fact]
        public void InstallsStartsThenReinstallRepointsAndReportsTheFailedStart()
        {
            string service = NewService();
            // GetTempFileName creates both files, so the paths exist and pass the installer's
            // check for a missing executable.
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            StringBuilder response = new StringBuilder();
            ServiceInstaller.InstallAndStart(service, service, first, response, "Certificate agent");
            Assert.Equal("Installed successfully\nStarting the service...\nService started successfully...\n", response.ToString());
            Assert.EndsWith("\nCertificate agent\n", StubRecord(service));
            Assert.Equal("SERVICE_AVAILABLE", ServiceInstaller.isServiceAvailable(service));

            response.Clear();
            // On a second install of the same name, the response has no "Installed successfully"
            // line, the record takes the new path, and the start is reported as failed.
            ServiceInstaller.InstallAndStart(service, service, second, response);
            Assert.Equal("Starting the service...\nError: Failed to start service\n\n", response.ToString());
            Assert.Contains("\"" + second + "\"", StubRecord(service));
            ServiceInstaller.DeleteWindowsService(service);
        }

        [Fact]
        public void MissingExecutableIsReportedAndCreatesNothing()
        {
            string service = NewService();
            StringBuilder response = new StringBuilder();
            ServiceInstaller.InstallAndStart(service, service, "/nonexistent/agent.exe", response);
            // A missing executable stops the install before a service is created, as the
            // availability check that follows shows.
            Assert.Equal("/nonexistent/agent.exe not found in Installation Directory\n", response.ToString());
            Assert.Equal("SERVICE_NOT_AVAILABLE", ServiceInstaller.isServiceAvailable(service));
        }

        [Fact]
        public void StopThenDeleteRemovesTheService()
        {
            string service = NewService();
            ServiceInstaller.InstallAndStart(service, service, Path.GetTempFileName(), new StringBuilder());
            ServiceInstaller.StopService(service);
            // Stopping is seen only as the STOPPED state in the stub's record.
            Assert.Contains("STOPPED", StubRecord(service));
            ServiceInstaller.DeleteWindowsService(service);
            Assert.Equal("SERVICE_NOT_AVAILABLE", ServiceInstaller.isServiceAvailable(service));
        }
    }
}
