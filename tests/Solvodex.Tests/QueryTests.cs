/*
 * Drives whole queries end to end: each test writes a log row through Database.CreateLogItem, sets
 * or clears the gateway address in _Params, runs Solvodex.exe on the row's id and reads the row
 * back to check its status, error text and stored XML. GatewayHost runs Vrep.exe under mono on a
 * free port and exposes the URL it announces. QueryTests uses the SqlServerHost shared by the
 * "database" collection, which is why _Params is emptied around every run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Solvodex.Tests
{
    /// <summary>
    /// The gateway stand-in on a free port, answering "not ready" to the given number of polls,
    /// then an answer signed over the given digest.
    /// </summary>
    public sealed class GatewayHost : IDisposable
    {
        private readonly Process gateway;

        public GatewayHost(int notReadyPolls, string digest = "SHA512")
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so that the gateway can bind the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            // The first Vrep.exe found under any build output folder is used.
            string exe = Directory.GetFiles(Path.Combine(TestHost.RepoRoot, "stubs", "Vrep", "bin"), "Vrep.exe", SearchOption.AllDirectories).First();
            // The arguments are the port, the gateway's pfx, the number of polls to answer "not
            // ready" and the digest to sign the answer over.
            gateway = TestHost.Start("mono", new[] { exe, port, Path.Combine(TestHost.CertDir, "vrep.pfx"), notReadyPolls.ToString(), digest });
            // The gateway's first output line announces its address; removing the prefix leaves
            // the URL, which must be an http loopback address.
            Url = gateway.StandardOutput.ReadLine().Replace("Listening on ", "");
            Assert.StartsWith("http://127.0.0.1:", Url);
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            gateway.Kill();
        }
    }

    [Collection("database")]
    public class QueryTests
    {
        private readonly SqlServerHost host;

        public QueryTests(SqlServerHost host)
        {
            this.host = host;
            // Database keeps its connection string statically, so each test instance sets it again
            // before use.
            Database.ConnectionString = host.ConnectionString;
        }

        /// <summary>
        /// Creates a row for the given VS over a one-month period, naming vrep.cer (copied into
        /// ProgramDir by TestHost) as the first certificate, the company pfx with its password
        /// after a semicolon as the second unless one is passed in, and the base64 file as the
        /// third.
        /// </summary>
        private TableLogItem Query(string vs, string companyCertificate = null)
        {
            return Database.CreateLogItem(new TableLogItem
            {
                solvodexDatum = DateTime.Now,
                solvodexVS = vs,
                solvodexCert1 = "vrep.cer",
                solvodexCert2 = companyCertificate ?? Path.Combine(TestHost.CertDir, "firma.pfx") + ";heslo",
                solvodexCert3 = Path.Combine(TestHost.CertDir, "firma.b64"),
                solvodexPozDatumOd = new DateTime(2024, 2, 1),
                solvodexPozDatumDo = new DateTime(2024, 2, 29)
            });
        }

        /// <summary>
        /// Stores gatewayUrl as _Params code 14001, or no address when it is null, runs the program
        /// on the row id and the connection string, and returns the row as the program left it; the
        /// finally block empties _Params even when the assertion fails, so later tests in the
        /// shared database start without an address.
        /// </summary>
        private TableLogItem Run(TableLogItem query, string gatewayUrl)
        {
            host.Execute("DELETE FROM _Params");
            if (gatewayUrl != null) host.Execute("INSERT INTO _Params (paramCode, paramValText) VALUES (14001, @gatewayUrl)", new { gatewayUrl });
            try
            {
                Assert.Equal(0, TestHost.RunProgram(new[] { query.solvodexId.ToString(), host.ConnectionString }).ExitCode);
                return Database.GetLogItem(query.solvodexId);
            }
            finally
            {
                host.Execute("DELETE FROM _Params");
            }
        }

        [Fact]
        public void AQueryClosesTheEarlierOneAndImportsTheVSNotificationsOfThePeriod()
        {
            using (var gateway = new GatewayHost(2))
            {
                // The address must be in _Params before the background run below, since Run sets
                // it only later; Dapper binds @Url from the Url property of the GatewayHost
                // itself.
                host.Execute("INSERT INTO _Params (paramCode, paramValText) VALUES (14001, @Url)", gateway);
                var earlier = Query("12345678");
                // A first query for the same VS is started and killed once it has a VrepID,
                // leaving an open transaction that the second query is expected to close, as the
                // checks on the earlier row show.
                using (Process cutOff = TestHost.Start("mono", TestHost.ProgramArguments(new[] { earlier.solvodexId.ToString(), host.ConnectionString })))
                {
                    // Waits up to 300 times 100 ms, that is 30 seconds, for the earlier row to
                    // receive its VrepID.
                    for (int i = 0; i < 300 && Database.GetLogItem(earlier.solvodexId).solvodexVrepID == null; i++) Thread.Sleep(100);
                    cutOff.Kill();
                }

                var log = Run(Query("12345678"), gateway.Url);

                Assert.False(log.solvodexJeChyba, log.solvodexChybaPopis);
                Assert.Equal((short?)0, log.solvodexStav);
                Assert.Contains("<VS>12345678</VS>", log.solvodexPozXML0);
                Assert.Contains("<DatumDo>2024-02-29</DatumDo>", log.solvodexPozXML0);
                Assert.Contains(log.solvodexVrepID, log.solvodexPozXML);
                Assert.NotNull(log.solvodexCsszID);
                Assert.Contains("Envelope", log.solvodexOdpXML0);
                Assert.Contains("ProcessingResponse", log.solvodexOdpXML);
                Assert.Contains("<DZDPNOdpoved", log.solvodexOdpXML1);
                Assert.Contains("Envelope", log.solvodexZrusXML0);
                Assert.Contains("Envelope", log.solvodexZrusXML);
                Assert.NotNull(log.solvodexZrusDatum);
                Assert.NotNull(log.solvodexDatHotovo);
                // Each notification comes back as its type code joined to its notification id,
                // ordered by solvodexId.
                Assert.Equal(new[] { "S2002", "E2003" }, host.Query<string>("SELECT solvodexTyp || solvodexIdNotifikace FROM sszSOLVODEXTmp ORDER BY solvodexId"));
                var closed = Database.GetLogItem(earlier.solvodexId);
                Assert.NotNull(closed.solvodexZrusDatum);
                Assert.Contains("Envelope", closed.solvodexZrusXML);
            }
        }

        [Fact]
        public void AnAnswerSignedOverAnotherDigestIsImportedAllTheSame()
        {
            // With zero not-ready polls the gateway answers at once, signing over SHA256 instead
            // of the default SHA512; the signature's digest URI then appears in solvodexOdpXML.
            using (var gateway = new GatewayHost(0, "SHA256"))
            {
                var log = Run(Query("87654321"), gateway.Url);

                Assert.False(log.solvodexJeChyba, log.solvodexChybaPopis);
                Assert.Contains("xmlenc#sha256", log.solvodexOdpXML);
                Assert.Equal(new[] { "C3001" }, host.Query<string>("SELECT solvodexTyp || solvodexIdNotifikace FROM sszSOLVODEXTmp"));
            }
        }

        [Fact]
        public void WithoutTheGatewayAddressTheRowTellsSo()
        {
            // Without an address the row must still be marked finished through solvodexDatHotovo,
            // with the error text stored.
            var log = Run(Query("55555555"), null);

            Assert.True(log.solvodexJeChyba);
            Assert.Equal("Nenastavena adresa VREPu!", log.solvodexChybaPopis);
            Assert.NotNull(log.solvodexDatHotovo);
        }

        [Fact]
        public void AMissingCertificateEndsTheQueryBeforeTheSubmission()
        {
            // The query stops before submission, so the URL on port 1 is not needed and no
            // solvodexVrepID is stored.
            var log = Run(Query("55555555", "missing.pfx;heslo"), "http://127.0.0.1:1/vrep");

            Assert.True(log.solvodexJeChyba);
            Assert.Equal("Certifikát missing.pfx;heslo nenalezen", log.solvodexChybaPopis);
            Assert.NotNull(log.solvodexDatHotovo);
            Assert.Null(log.solvodexVrepID);
        }

        [Fact]
        public void NoAnswerAfterThePollAttemptsIsAnErrorAndTheTransactionIsClosed()
        {
            // A hundred not-ready polls are expected to exceed the program's poll attempts; the
            // row keeps its VrepID, records the error and still gets solvodexZrusDatum, showing
            // the transaction was closed.
            using (var gateway = new GatewayHost(100))
            {
                var log = Run(Query("55555555"), gateway.Url);

                Assert.True(log.solvodexJeChyba);
                Assert.StartsWith("Vrep nevrátil žádná data", log.solvodexChybaPopis);
                Assert.NotNull(log.solvodexVrepID);
                Assert.NotNull(log.solvodexZrusDatum);
            }
        }
    }
}
