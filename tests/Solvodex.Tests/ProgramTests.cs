/*
 * Runs Solvodex.exe through TestHost with no arguments and with one argument, checking the exit
 * code, the combined output and, for the listing, the log file.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Solvodex.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoArgumentsListsTheCzechCertificatesOfTheUserStores()
        {
            // Deleting the folder first leaves the My store under this XDG_CONFIG_HOME holding
            // only the certificate added below, which the count:1 check relies on; the same env
            // reaches the program so that it reads that store.
            string config = Path.Combine(Path.GetTempPath(), "solvodex-test-xdg");
            if (Directory.Exists(config)) Directory.Delete(config, true);
            var env = new Dictionary<string, string> { { "XDG_CONFIG_HOME", config } };
            Assert.Equal(0, TestHost.Run("certmgr", new[] { "-add", "-c", "My", Path.Combine(TestHost.CertDir, "firma.cer") }, env).ExitCode);
            string serial = TestHost.Company.SerialNumber;

            var result = TestHost.RunProgram(new string[0], env, "x");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Firma test;" + serial + ";CN=Firma test, O=Firma test, C=CZ", result.Output);
            Assert.Contains("count:1", result.Output);
            // Solvodex.log is looked for in ProgramDir because TestHost.Start makes that folder
            // the working directory.
            Assert.Contains(";" + serial + ";", File.ReadAllText(Path.Combine(TestHost.ProgramDir, "Solvodex.log")));
        }

        [Fact]
        public void AnotherArgumentCountIsRefused()
        {
            var result = TestHost.RunProgram(new[] { "1" });

            // A refused argument count still exits with 0, so only the message tells it apart from
            // a success.
            Assert.Equal(0, result.ExitCode);
            Assert.Equal("Bad argument count", result.Output.Trim());
        }
    }
}
