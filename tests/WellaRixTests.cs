/*
 * Calls JobsLibrary in process against the stub ServerManager. Each test instance makes a fresh
 * self-signed certificate and writes its own configuration file, with an https Shop binding tied
 * to that certificate and an http Blog binding, then points APPLICATIONHOST_CONFIG at it. Jobs are
 * written as JSON in single quotes, parsed into dynamic objects and run. The result file each job
 * returns is read and then deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Administration;
using WellaRix;
using Xunit;

namespace Tests
{
    public class WellaRixTests
    {
        private readonly X509Certificate2 certificate;

        public WellaRixTests()
        {
            certificate = MakeCertificate();
            X509Store store = new X509Store(Environment.MachineName + "\\My", StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // The certificate is in the store before the configuration refers to its thumbprint.
            store.Add(certificate);
            store.Close();
            string config = Path.Combine(Path.GetTempPath(), "applicationHost-" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config,
                "<configuration><system.applicationHost><sites>" +
                "<site name=\"Shop\"><bindings><binding protocol=\"https\" bindingInformation=\"*:443:shop\" sslFlags=\"5\" certificateStoreName=\"My\" certificateHash=\"" + certificate.Thumbprint + "\" /></bindings></site>" +
                "<site name=\"Blog\"><bindings><binding protocol=\"http\" bindingInformation=\"*:80:blog\" /></bindings></site>" +
                "</sites></system.applicationHost></configuration>");
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", config);
        }

        internal static X509Certificate2 MakeCertificate()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Self-signed with RSA 2048, valid for one day, and with an unencrypted key; only the
            // DER certificate is loaded, so the returned X509Certificate2 has no private key.
            Process openssl = Process.Start(new ProcessStartInfo("openssl",
                "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=wellarix-test -keyout key.pem -outform DER -out cert.der")
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
            // Reading stderr to the end before waiting keeps openssl from blocking on a full
            // stderr pipe.
            openssl.StandardError.ReadToEnd();
            openssl.WaitForExit();
            return new X509Certificate2(Path.Combine(dir, "cert.der"));
        }

        private static string Run(string job)
        {
            // Single quotes become double quotes so job text can sit inside C# literals;
            // DeserializeObject with no type gives a JObject, which ExecuteJobs reads through
            // dynamic.
            dynamic parsed = Newtonsoft.Json.JsonConvert.DeserializeObject(job.Replace('\'', '"'));
            string path = new JobsLibrary().ExecuteJobs(parsed, "localhost", 8443, "user", "org", "token");
            // A jobName the library does not run returns "", which makes ReadAllText throw and
            // fails the test.
            string result = File.ReadAllText(path);
            File.Delete(path);
            return result;
        }

        [Fact]
        public void ListIISSitesReportsEveryBinding()
        {
            string report = Run("{'jobName':'ListIISSites','jobId':'" + Guid.NewGuid() + "','command':'','machineName':''}");
            // One line per binding, in file order: Shop's line carries sslFlags 5 and the store
            // name with the thumbprint, Blog's has empty sslFlags and NO_CERT_FOUND, and the
            // report ends with an empty line.
            Assert.Equal("0\tShop\thttps\t*:443:shop\t5\tMy\\" + certificate.Thumbprint + "\t\t\n" +
                         "0\tBlog\thttp\t*:80:blog\t\tNO_CERT_FOUND\n\n", report);
        }

        [Fact]
        public void ListNameBasedIISSitesReportsTheNamedSiteOnly()
        {
            string report = Run("{'jobName':'ListNameBasedIISSites','jobId':'" + Guid.NewGuid() + "','command':'Blog','machineName':''}");
            Assert.Equal("0\tBlog\thttp\t*:80:blog\t\tNO_CERT_FOUND\n\n", report);
            report = Run("{'jobName':'ListNameBasedIISSites','jobId':'" + Guid.NewGuid() + "','command':'Nope','machineName':''}");
            // An unknown site gives a single "Site not exists" line instead of a listing.
            Assert.Equal("Site not exists\n", report);
        }

        [Fact]
        public void AddOrUpdateBindingAddsAMissingBindingAndReplacesAnExistingOne()
        {
            X509Certificate2 replacement = MakeCertificate();
            X509Store store = new X509Store(Environment.MachineName + "\\My", StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(replacement);
            store.Close();
            // Left without its closing brace, so each call below appends siteName, bindInfo and
            // sni and then closes it.
            string job = "{'jobName':'addorUpdateBinding','jobId':'" + Guid.NewGuid() + "','machineName':'','bindId':'0','storeName':'My','thumbprint':'" + replacement.Thumbprint + "','restart':''";

            // Blog has no *:443:blog binding, so one is added and the result is 1; Shop's binding
            // is replaced, giving 2; both a missing site and a thumbprint of forty zeros give -1.
            Assert.Equal("1", Run(job + ",'siteName':'Blog','bindInfo':'*:443:blog','sni':'sni'}"));
            Assert.Equal("2", Run(job + ",'siteName':'Shop','bindInfo':'*:443:shop','sni':''}"));
            Assert.Equal("-1", Run(job + ",'siteName':'Nope','bindInfo':'*:443:nope','sni':''}"));
            Assert.Equal("-1", Run(job.Replace(replacement.Thumbprint, new string('0', 40)) + ",'siteName':'Blog','bindInfo':'*:444:blog','sni':''}"));

            // A new ServerManager reloads the file, so these checks see only what the jobs
            // committed.
            ServerManager serverManager = new ServerManager();
            Binding added = serverManager.Sites["Blog"].Bindings.Single(b => b.BindingInformation == "*:443:blog");
            Assert.Equal("https", added.Protocol);
            // sni "sni" gives sslFlags 1 on the added binding, while an empty sni gives 4 on the
            // replaced one, whose original 5 is not kept.
            Assert.Equal("1", added.GetAttributeValue("sslFlags"));
            Binding replaced = serverManager.Sites["Shop"].Bindings.Single();
            Assert.Equal("4", replaced.GetAttributeValue("sslFlags"));
            // The stub turns the stored hex back into bytes, so the hash compares directly with
            // GetCertHash.
            Assert.Equal(replacement.GetCertHash(), replaced.CertificateHash);
        }
    }
}
