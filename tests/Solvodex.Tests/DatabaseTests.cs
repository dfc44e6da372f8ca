/*
 * Runs the Database layer and the program's "parse" run against the live database that the shared
 * SqlServerHost fixture provides. The constructor points the static Database.ConnectionString at
 * that host, so every test here and the program runs they start use the same tables. Tests in one
 * xUnit collection do not run in parallel, which keeps this shared static and those rows from
 * being touched by two tests at once. Tests that add a trigger or a _Params row remove it again in
 * a finally block.
 */
using System;
using System.Linq;
using Xunit;

namespace Solvodex.Tests
{
    [Collection("database")]
    public class DatabaseTests
    {
        private readonly SqlServerHost host;

        public DatabaseTests(SqlServerHost host)
        {
            this.host = host;
            Database.ConnectionString = host.ConnectionString;
        }

        /// <summary>
        /// Stores the answer XML on a fresh log row through an update rather than the insert, and
        /// returns the row's id so the program can be run with it.
        /// </summary>
        private int NewLogRow(string vs, string answer)
        {
            var log = Database.CreateLogItem(new TableLogItem { solvodexDatum = DateTime.Now, solvodexVS = vs });
            log.solvodexOdpXML1 = answer;
            Database.UpdateLogItem(log);
            return log.solvodexId;
        }

        [Fact]
        public void ReparseImportsEachNotificationOfTheStoredAnswer()
        {
            int id = NewLogRow("11111111", XmlTests.Answer);

            // The arguments are the log row's id, the connection string and "parse", so the
            // program reads the answer stored in solvodexOdpXML1 again instead of asking the
            // gateway.
            Assert.Equal(0, TestHost.RunProgram(new[] { id.ToString(), host.ConnectionString, "parse" }).ExitCode);

            var rows = host.Query<TableTmpItem>("SELECT * FROM sszSOLVODEXTmp ORDER BY solvodexId");
            // One type letter per row in id order gives the import order: onset S, proceeding C,
            // end E, cancel N and change G, which the next line names in that order.
            Assert.Equal("SCENG", new string(rows.Select(r => r.solvodexTyp).ToArray()));
            TableTmpItem onset = rows[0], proceeding = rows[1], end = rows[2], cancel = rows[3], change = rows[4];
            Assert.Equal(new object[] { "1001", "5001", "9001", new DateTime(2024, 2, 2, 8, 15, 0), "Jan", "Novák", "8005171234", new DateTime(1980, 5, 17), "první" },
                new object[] { onset.solvodexIdNotifikace, onset.solvodexCisloRozhodnuti, onset.solvodexIdPripadu, onset.solvodexDatumVznikuNotifikace, onset.solvodexZamJmeno, onset.solvodexZamPrijmeni, onset.solvodexZamRC, onset.solvodexZamNarozeni, onset.solvodexPoznamka });
            Assert.Equal(new[] { true, false, true }, new[] { onset.solvodexPracUraz, onset.solvodexPracUrazOsobou, onset.solvodexDrogy });
            Assert.Equal(new DateTime(2024, 2, 1), onset.solvodexNeschopenOd);
            Assert.Equal("Poliklinika|MUDr. Dvořák|Nemocniční 1/2 Praha 12000  CZ", onset.solvodexLekarNazev + "|" + onset.solvodexLekarJmeno + "|" + onset.solvodexLekarAdresa);
            // Dates inside the address and outing texts are written in the current culture's short
            // date format, so the expected strings are built with ToShortDateString rather than
            // fixed text.
            string day1 = new DateTime(2024, 2, 1).ToShortDateString();
            // Address periods have the form "from-to: street number/number city zip  CZ" and are
            // joined by ";".
            Assert.Equal(day1 + "-" + new DateTime(2024, 2, 10).ToShortDateString() + ": Dlouhá 12/3 Praha 11000  CZ;"
                + new DateTime(2024, 2, 11).ToShortDateString() + "-" + new DateTime(2024, 2, 20).ToShortDateString() + ": Krátká 5/1 Brno 60200  CZ", onset.solvodexZamAdresa);
            // The outing times of one period are joined by "," and the periods by ";".
            Assert.Equal(day1 + "-" + new DateTime(2024, 2, 5).ToShortDateString() + ": 08:00-10:00,14:00-16:30;"
                + new DateTime(2024, 2, 6).ToShortDateString() + "-" + new DateTime(2024, 2, 9).ToShortDateString() + ": 09:00-11:00", onset.solvodexVychazky);
            Assert.Equal("A", onset.solvodexDruhCinn);
            Assert.Equal(new DateTime(2024, 2, 9), proceeding.solvodexVystaveno);
            Assert.Null(proceeding.solvodexNeschopenDo);
            Assert.Equal("Poliklinika", proceeding.solvodexLekarNazev);
            Assert.Equal(new DateTime(2024, 2, 20), end.solvodexNeschopenDo);
            Assert.Null(end.solvodexVystaveno);
            Assert.Equal("C", end.solvodexDruhCinn);
            Assert.Null(cancel.solvodexNeschopenOd);
            Assert.Null(cancel.solvodexLekarNazev);
            Assert.Equal("omyl", cancel.solvodexPoznamka);
            Assert.Equal("Nová 7/9 Plzeň 30100  CZ", change.solvodexZamAdresa);
            Assert.Equal(new[] { false, true, false }, new[] { change.solvodexPracUraz, change.solvodexPracUrazOsobou, change.solvodexDrogy });
            Assert.Equal("AdresaMistaPobytu,Vychazky", change.solvodexZmena);
            Assert.Equal("Ordinace", change.solvodexLekarNazev);
            var log = Database.GetLogItem(id);
            Assert.False(log.solvodexJeChyba);
            Assert.NotNull(log.solvodexDatHotovo);
        }

        [Fact]
        public void ReparseOfAnAnswerThatDoesNotParseMarksTheRow()
        {
            // The answer stops after two opening tags, so reading it has to fail.
            int id = NewLogRow("22222222", "<DZDPNOdpoved><Notifikace>");

            // The exit code is not checked; the test only looks at what the run leaves on the log
            // row.
            TestHost.RunProgram(new[] { id.ToString(), host.ConnectionString, "parse" });

            var log = Database.GetLogItem(id);
            Assert.True(log.solvodexJeChyba);
            // XmlSerializer reports badly formed input as an InvalidOperationException, and that
            // type name is expected in the stored error text.
            Assert.Contains("InvalidOperationException", log.solvodexChybaPopis);
            // A row whose answer failed still gets a completion time.
            Assert.NotNull(log.solvodexDatHotovo);
        }

        [Fact]
        public void AFailingInsertStopsTheImportAndKeepsTheRowsBeforeIt()
        {
            // The trigger aborts any insert of an end row (type E), the third notification of the
            // answer.
            host.Execute("CREATE TRIGGER refuse_end BEFORE INSERT ON sszSOLVODEXTmp WHEN NEW.solvodexTyp = 'E' BEGIN SELECT RAISE(ABORT, 'refused'); END");
            try
            {
                var e = Assert.Throws<Exception>(() => Database.Import(Xml.Parse(XmlTests.Answer)));
                Assert.StartsWith("Selhalo uložení notifikace do databáze.", e.Message);
                // The S and C rows inserted before the refused E row are still there, so the
                // import does not roll back what it already stored.
                Assert.Equal(new[] { "S", "C" }, host.Query<string>("SELECT solvodexTyp FROM sszSOLVODEXTmp ORDER BY solvodexId"));
            }
            finally
            {
                // The trigger is dropped even when an assertion fails, so later imports in this
                // collection are not refused.
                host.Execute("DROP TRIGGER refuse_end");
            }
        }

        [Fact]
        public void LogRowsAreCreatedReadUpdatedAndFoundUnfinished()
        {
            var created = Database.CreateLogItem(new TableLogItem { solvodexDatum = new DateTime(2024, 3, 1, 10, 0, 0), solvodexVS = "33333333", solvodexCert1 = "vrep.cer", solvodexPozDatumOd = new DateTime(2024, 2, 1), solvodexTyp = 1 });
            var open = Database.CreateLogItem(new TableLogItem { solvodexDatum = DateTime.Now, solvodexVS = "33333333" });
            var closed = Database.CreateLogItem(new TableLogItem { solvodexDatum = DateTime.Now, solvodexVS = "33333333" });
            var other = Database.CreateLogItem(new TableLogItem { solvodexDatum = DateTime.Now, solvodexVS = "44444444" });
            // Ids grow in creation order.
            Assert.True(open.solvodexId > created.solvodexId);

            open.solvodexVrepID = "corr-1";
            open.solvodexStav = 0;
            open.solvodexJeChyba = true;
            // A 5000-character error text is expected back at its full length.
            open.solvodexChybaPopis = new string('x', 5000);
            open.solvodexDatHotovo = new DateTime(2024, 3, 2, 11, 30, 15);
            Assert.True(Database.UpdateLogItem(open));
            closed.solvodexVrepID = "corr-2";
            closed.solvodexZrusDatum = DateTime.Now;
            Database.UpdateLogItem(closed);
            other.solvodexVrepID = "corr-3";
            Database.UpdateLogItem(other);

            var read = Database.GetLogItem(created.solvodexId);
            Assert.Equal(new object[] { "33333333", "vrep.cer", new DateTime(2024, 3, 1, 10, 0, 0), new DateTime(2024, 2, 1), (int?)1 }, new object[] { read.solvodexVS, read.solvodexCert1, read.solvodexDatum, read.solvodexPozDatumOd, read.solvodexTyp });
            // Of the three rows with VS 33333333 only open comes back: created never gets a VrepID
            // and closed has a ZrusDatum. The row with the other VS is left out even though it has
            // a VrepID.
            var unfinished = Assert.Single(Database.GetUnfinishedLogItems("33333333"));
            // Open still counts as unfinished although it is marked as an error and has a
            // completion time.
            Assert.Equal(new object[] { open.solvodexId, "corr-1", (short?)0, true, 5000, new DateTime(2024, 3, 2, 11, 30, 15) },
                new object[] { unfinished.solvodexId, unfinished.solvodexVrepID, unfinished.solvodexStav, unfinished.solvodexJeChyba, unfinished.solvodexChybaPopis.Length, unfinished.solvodexDatHotovo });
            Assert.Contains(Database.GetLogItems(), l => l.solvodexId == other.solvodexId);
            // An id that has no row gives null, not an exception.
            Assert.Null(Database.GetLogItem(-1));
        }

        [Fact]
        public void TheGatewayAddressComesFromParams14001()
        {
            // With no parameter row for code 14001 the address is null.
            Assert.Null(Database.GetVrepUrl());
            host.Execute("INSERT INTO _Params (paramCode, paramValText) VALUES (@code, @url)", new { code = 14001, url = "http://127.0.0.1:1/vrep" });
            try
            {
                Assert.Equal("http://127.0.0.1:1/vrep", Database.GetVrepUrl());
            }
            finally
            {
                // The whole _Params table is emptied so that later tests again start without a
                // gateway address.
                host.Execute("DELETE FROM _Params");
            }
        }

        [Fact]
        public void DeleteItemsEmptiesTheNotifications()
        {
            // Both dates are set on the notification even though they are not asserted.
            Database.CreateItem(new TableTmpItem { solvodexTyp = 'N', solvodexDatumVznikuNotifikace = DateTime.Now, solvodexZamNarozeni = DateTime.Now });

            // DeleteItems reports true and leaves no row in sszSOLVODEXTmp.
            Assert.True(Database.DeleteItems());
            Assert.Empty(host.Query<int>("SELECT solvodexId FROM sszSOLVODEXTmp"));
        }
    }
}
