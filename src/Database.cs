/*
 * Clears and refills the sszSOLVODEXTmp table from a parsed DZDPNOdpoved answer, and wraps every
 * SQL call made against that table, the sszSOLVODEXLog request log and one _Params lookup. Import
 * first empties the table with DeleteItems, then walks five notification arrays in a fixed order
 * and maps each entry into a TableTmpItem. CreateItem inserts each of these rows over its own
 * connection. The log methods insert, read and overwrite TableLogItem rows, which Dapper binds to
 * columns and parameters by property name. All methods share the static ConnectionString and open
 * a fresh SqlConnection per call. Most methods log a failure and return null or false, but
 * CreateItem throws, which ends Import partway through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Security.Policy;

using Dapper;
using Solvodex;
using Solvodex.DzdpnOdpoved;

namespace Solvodex
{
    /// <summary>
    /// Holds only static members, so all callers share one ConnectionString and no instance state
    /// is kept between calls.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Read by every method when it creates its SqlConnection. Nothing in this class assigns
        /// it, so it must be set before the first call.
        /// </summary>
        public static string ConnectionString;

        /// <summary>
        /// Rows are inserted in this order: all onset ('S') entries, then 'C', 'E', 'N' and 'G'.
        /// Each insert commits on its own, with no surrounding transaction. If CreateItem throws
        /// halfway, the rows already inserted stay in the table and the rest of the answer is
        /// skipped.
        /// </summary>
        public static void Import(DZDPNOdpoved answer)
        {
            Program.Logger.LogInfo("Import");
            // Runs before any insert. When it succeeds, the table afterwards holds only the
            // notifications of this answer.
            DeleteItems();

            // answer.Notifikace itself is dereferenced without a check, so it must be non-null.
            // Each of the five arrays is checked separately, and a null array just skips that kind
            // of notification.
            if (answer.Notifikace.VznikSolvodexInfo != null)
            {
                foreach (var info in answer.Notifikace.VznikSolvodexInfo)
                {
                    // A fresh item per entry keeps any field from carrying over from the previous
                    // notification. Fields this kind never sets stay at their defaults: null for
                    // strings and nullable dates, false for the flags.
                    TableTmpItem item = new TableTmpItem();
                    // solvodexTyp marks the kind of notification: 'S' onset, 'C' continuation, 'E' end,
                    // 'N' cancellation and 'G' change. Readers of sszSOLVODEXTmp tell the rows apart by
                    // this letter.
                    item.solvodexTyp = 'S';
                    item.solvodexDatumVznikuNotifikace = info.DatumVznikuNotifikace;
                    // Identifiers are stored as text via ToString. Zamestnanec is dereferenced
                    // without a null check, so every entry must carry employee data.
                    item.solvodexIdNotifikace = info.IdNotifikace.ToString();
                    item.solvodexCisloRozhodnuti = info.CisloRozhodnuti.ToString();
                    item.solvodexIdPripadu = info.IdPripadu.ToString();
                    item.solvodexZamJmeno = info.Zamestnanec.Jmeno;
                    item.solvodexZamPrijmeni = info.Zamestnanec.Prijmeni;
                    item.solvodexZamNarozeni = info.Zamestnanec.DatumNarozeni;
                    item.solvodexZamRC = info.Zamestnanec.RodneCislo.ToString();
                    // Any value other than "N" counts as true, including null or an empty string.
                    // For example, "A" gives true, "N" gives false and null gives true.
                    // UpresneniNeschopnosti must be non-null here.
                    item.solvodexPracUraz = info.UpresneniNeschopnosti.PracovniUraz != "N";
                    item.solvodexPracUrazOsobou = info.UpresneniNeschopnosti.UrazJinaOsoba != "N";
                    item.solvodexDrogy = info.UpresneniNeschopnosti.AlkoholOmamneLatky != "N";
                    item.solvodexNeschopenOd = info.DatumNeschopenOd;

                    // A null or empty address array leaves solvodexZamAdresa null rather than an
                    // empty string.
                    if (info.AdresaMistaPobytu != null && info.AdresaMistaPobytu.Length != 0)
                    {
                        string addresses = "";
                        // Validity dates are prefixed only when there is more than one address.
                        // With a single address, the stored text is just that address. With two,
                        // it reads "D1-D2: address1;D3-D4: address2". ToShortDateString follows
                        // the current culture, so the date text depends on the machine's settings.
                        bool withDates = info.AdresaMistaPobytu.Length > 1;
                        foreach (var address in info.AdresaMistaPobytu)
                        {
                            if (withDates)
                                addresses += address.DatumAdresaOd.ToShortDateString() + "-" + address.DatumAdresaDo.ToShortDateString() + ": ";
                            // Builds street, house number "/" orientation number, town, postal
                            // code, two spaces, then state code. Each address ends in ';'. A null
                            // part concatenates as an empty string, so a missing orientation
                            // number leaves "12/ Town".
                            addresses += address.Ulice + " " + address.CisloPopisne + "/" + address.CisloOrientacni + " " + address.NazevObce + " " + address.PostovniSmerovaciCislo + "  " + address.KodStatu + ";";
                        }
                        // Removes only the final ';', so the separators remain between addresses.
                        item.solvodexZamAdresa = addresses.TrimEnd(';');
                    }

                    // Without an issuing doctor, the three doctor columns stay null. The address
                    // column is filled only when AdresaIcpe is present, using the same layout as
                    // the employee address but without a trailing ';'.
                    if (info.LekarVystavil != null)
                    {
                        item.solvodexLekarNazev = info.LekarVystavil.NazevPzs;
                        item.solvodexLekarJmeno = info.LekarVystavil.JmenoLekare;
                        var doctorAddress = info.LekarVystavil.AdresaIcpe;
                        if (doctorAddress != null)
                            item.solvodexLekarAdresa = doctorAddress.Ulice + " " + doctorAddress.CisloPopisne + "/" + doctorAddress.CisloOrientacni + " " + doctorAddress.NazevObce + " " + doctorAddress.PostovniSmerovaciCislo + "  " + doctorAddress.KodStatu;
                    }

                    // Each outing becomes "D1-D2: " followed by its time intervals, and outings
                    // are separated by ';'. For example, two intervals 08:00-10:00 and 14:00-16:00
                    // give "D1-D2: 08:00-10:00,14:00-16:00".
                    if (info.Vychazky != null && info.Vychazky.Length != 0)
                    {
                        string outings = "";
                        foreach (var outing in info.Vychazky)
                        {
                            outings += string.Format("{0}-{1}: ", outing.DatumVychazkyOd.ToShortDateString(), outing.DatumVychazkyDo.ToShortDateString());
                            // IntervalVychazek is iterated without a null check. An empty interval
                            // list leaves "D1-D2: " and then ";", so the stored text can contain
                            // "D1-D2: ;".
                            foreach (var interval in outing.IntervalVychazek)
                                outings += string.Format("{0}-{1},", interval.CasOd.ToString("HH:mm"), interval.CasDo.ToString("HH:mm"));
                            // Earlier outings already end in ';', so this trim only removes the
                            // comma after the last interval of the current outing.
                            outings = outings.TrimEnd(',');
                            outings += ";";
                        }
                        // Drops the ';' after the last outing, so a single outing is stored
                        // without any separator.
                        item.solvodexVychazky = outings.TrimEnd(';');
                    }

                    item.solvodexPoznamka = info.Poznamka;
                    // The activity code may be longer than one character here. CreateItem stores
                    // only its first character.
                    if (info.Zamestnani != null) item.solvodexDruhCinn = info.Zamestnani.KodDruhuCinnosti;
                    CreateItem(item);
                }
            }

            // Continuation entries carry no residence addresses, outings or injury flags. Their
            // three flag columns are therefore stored as false, which does not come from the
            // notification. The doctor comes from LekarPotvrdil.
            if (answer.Notifikace.TrvaniSolvodexInfo != null)
            {
                foreach (var info in answer.Notifikace.TrvaniSolvodexInfo)
                {
                    TableTmpItem item = new TableTmpItem();
                    item.solvodexTyp = 'C';
                    item.solvodexDatumVznikuNotifikace = info.DatumVznikuNotifikace;
                    item.solvodexIdNotifikace = info.IdNotifikace.ToString();
                    item.solvodexCisloRozhodnuti = info.CisloRozhodnuti.ToString();
                    item.solvodexIdPripadu = info.IdPripadu.ToString();
                    item.solvodexZamJmeno = info.Zamestnanec.Jmeno;
                    item.solvodexZamPrijmeni = info.Zamestnanec.Prijmeni;
                    item.solvodexZamNarozeni = info.Zamestnanec.DatumNarozeni;
                    item.solvodexZamRC = info.Zamestnanec.RodneCislo.ToString();
                    item.solvodexNeschopenOd = info.DatumNeschopenOd;
                    // Only continuation rows set solvodexVystaveno. Only end rows set solvodexNeschopenDo.
                    item.solvodexVystaveno = info.DatumVystaveniKeDni;

                    if (info.LekarPotvrdil != null)
                    {
                        item.solvodexLekarNazev = info.LekarPotvrdil.NazevPzs;
                        item.solvodexLekarJmeno = info.LekarPotvrdil.JmenoLekare;
                        var doctorAddress = info.LekarPotvrdil.AdresaIcpe;
                        if (doctorAddress != null)
                            item.solvodexLekarAdresa = doctorAddress.Ulice + " " + doctorAddress.CisloPopisne + "/" + doctorAddress.CisloOrientacni + " " + doctorAddress.NazevObce + " " + doctorAddress.PostovniSmerovaciCislo + "  " + doctorAddress.KodStatu;
                    }

                    item.solvodexPoznamka = info.Poznamka;
                    if (info.Zamestnani != null) item.solvodexDruhCinn = info.Zamestnani.KodDruhuCinnosti;
                    CreateItem(item);
                }
            }

            // End entries are the only kind that fill solvodexNeschopenDo. Their doctor comes from
            // LekarRozhodl, and the flag columns are stored as false.
            if (answer.Notifikace.UkonceniSolvodexInfo != null)
            {
                foreach (var info in answer.Notifikace.UkonceniSolvodexInfo)
                {
                    TableTmpItem item = new TableTmpItem();
                    item.solvodexTyp = 'E';
                    item.solvodexDatumVznikuNotifikace = info.DatumVznikuNotifikace;
                    item.solvodexIdNotifikace = info.IdNotifikace.ToString();
                    item.solvodexCisloRozhodnuti = info.CisloRozhodnuti.ToString();
                    item.solvodexIdPripadu = info.IdPripadu.ToString();
                    item.solvodexZamJmeno = info.Zamestnanec.Jmeno;
                    item.solvodexZamPrijmeni = info.Zamestnanec.Prijmeni;
                    item.solvodexZamNarozeni = info.Zamestnanec.DatumNarozeni;
                    item.solvodexZamRC = info.Zamestnanec.RodneCislo.ToString();
                    item.solvodexNeschopenOd = info.DatumNeschopenOd;
                    item.solvodexNeschopenDo = info.DatumNeschopenDo;

                    if (info.LekarRozhodl != null)
                    {
                        item.solvodexLekarNazev = info.LekarRozhodl.NazevPzs;
                        item.solvodexLekarJmeno = info.LekarRozhodl.JmenoLekare;
                        var doctorAddress = info.LekarRozhodl.AdresaIcpe;
                        if (doctorAddress != null)
                            item.solvodexLekarAdresa = doctorAddress.Ulice + " " + doctorAddress.CisloPopisne + "/" + doctorAddress.CisloOrientacni + " " + doctorAddress.NazevObce + " " + doctorAddress.PostovniSmerovaciCislo + "  " + doctorAddress.KodStatu;
                    }

                    item.solvodexPoznamka = info.Poznamka;
                    if (info.Zamestnani != null) item.solvodexDruhCinn = info.Zamestnani.KodDruhuCinnosti;
                    CreateItem(item);
                }
            }

            // Cancellation entries set no incapacity dates, no doctor and no flags. Apart from
            // identifiers and employee data, only the note and the activity code reach the row.
            if (answer.Notifikace.StornoSolvodexInfo != null)
            {
                foreach (var info in answer.Notifikace.StornoSolvodexInfo)
                {
                    TableTmpItem item = new TableTmpItem();
                    item.solvodexTyp = 'N';
                    item.solvodexDatumVznikuNotifikace = info.DatumVznikuNotifikace;
                    item.solvodexIdNotifikace = info.IdNotifikace.ToString();
                    item.solvodexCisloRozhodnuti = info.CisloRozhodnuti.ToString();
                    item.solvodexIdPripadu = info.IdPripadu.ToString();
                    item.solvodexZamJmeno = info.Zamestnanec.Jmeno;
                    item.solvodexZamPrijmeni = info.Zamestnanec.Prijmeni;
                    item.solvodexZamNarozeni = info.Zamestnanec.DatumNarozeni;
                    item.solvodexZamRC = info.Zamestnanec.RodneCislo.ToString();
                    item.solvodexPoznamka = info.Poznamka;
                    if (info.Zamestnani != null) item.solvodexDruhCinn = info.Zamestnani.KodDruhuCinnosti;
                    CreateItem(item);
                }
            }

            // Change entries are mapped like onset entries, with the same flag, address and outing
            // formats. The doctor comes from Lekar, and the changed attribute list is added.
            if (answer.Notifikace.ZmenaSolvodexInfo != null)
            {
                foreach (var info in answer.Notifikace.ZmenaSolvodexInfo)
                {
                    TableTmpItem item = new TableTmpItem();
                    item.solvodexTyp = 'G';
                    item.solvodexDatumVznikuNotifikace = info.DatumVznikuNotifikace;
                    item.solvodexIdNotifikace = info.IdNotifikace.ToString();
                    item.solvodexCisloRozhodnuti = info.CisloRozhodnuti.ToString();
                    item.solvodexIdPripadu = info.IdPripadu.ToString();
                    item.solvodexZamJmeno = info.Zamestnanec.Jmeno;
                    item.solvodexZamPrijmeni = info.Zamestnanec.Prijmeni;
                    item.solvodexZamNarozeni = info.Zamestnanec.DatumNarozeni;
                    item.solvodexZamRC = info.Zamestnanec.RodneCislo.ToString();
                    item.solvodexPracUraz = info.UpresneniNeschopnosti.PracovniUraz != "N";
                    item.solvodexPracUrazOsobou = info.UpresneniNeschopnosti.UrazJinaOsoba != "N";
                    item.solvodexDrogy = info.UpresneniNeschopnosti.AlkoholOmamneLatky != "N";
                    item.solvodexNeschopenOd = info.DatumNeschopenOd;

                    if (info.AdresaMistaPobytu != null && info.AdresaMistaPobytu.Length != 0)
                    {
                        string addresses = "";
                        bool withDates = info.AdresaMistaPobytu.Length > 1;
                        foreach (var address in info.AdresaMistaPobytu)
                        {
                            if (withDates)
                                addresses += address.DatumAdresaOd.ToShortDateString() + "-" + address.DatumAdresaDo.ToShortDateString() + ": ";
                            addresses += address.Ulice + " " + address.CisloPopisne + "/" + address.CisloOrientacni + " " + address.NazevObce + " " + address.PostovniSmerovaciCislo + "  " + address.KodStatu + ";";
                        }
                        item.solvodexZamAdresa = addresses.TrimEnd(';');
                    }

                    if (info.Lekar != null)
                    {
                        item.solvodexLekarNazev = info.Lekar.NazevPzs;
                        item.solvodexLekarJmeno = info.Lekar.JmenoLekare;
                        var doctorAddress = info.Lekar.AdresaIcpe;
                        if (doctorAddress != null)
                            item.solvodexLekarAdresa = doctorAddress.Ulice + " " + doctorAddress.CisloPopisne + "/" + doctorAddress.CisloOrientacni + " " + doctorAddress.NazevObce + " " + doctorAddress.PostovniSmerovaciCislo + "  " + doctorAddress.KodStatu;
                    }

                    if (info.Vychazky != null && info.Vychazky.Length != 0)
                    {
                        string outings = "";
                        foreach (var outing in info.Vychazky)
                        {
                            outings += string.Format("{0}-{1}: ", outing.DatumVychazkyOd.ToShortDateString(), outing.DatumVychazkyDo.ToShortDateString());
                            foreach (var interval in outing.IntervalVychazek)
                                outings += string.Format("{0}-{1},", interval.CasOd.ToString("HH:mm"), interval.CasDo.ToString("HH:mm"));
                            outings = outings.TrimEnd(',');
                            outings += ";";
                        }
                        item.solvodexVychazky = outings.TrimEnd(';');
                    }

                    // Unlike the other optional text columns, solvodexZmena is stored as an empty
                    // string rather than null when no changes are listed. Two entries "A" and "B"
                    // are stored as "A,B".
                    string changes = "";
                    if (info.ZmenaAtributu != null)
                        changes = string.Join(",", info.ZmenaAtributu);
                    item.solvodexZmena = changes;

                    item.solvodexPoznamka = info.Poznamka;
                    if (info.Zamestnani != null) item.solvodexDruhCinn = info.Zamestnani.KodDruhuCinnosti;
                    CreateItem(item);
                }
            }
        }

        /// <summary>
        /// This inserts a request log row and fills in its solvodexId from the OUTPUT clause. It returns
        /// the same object, or null if any database error occurs.
        /// </summary>
        public static TableLogItem CreateLogItem(TableLogItem item)
        {
            // Columns not named in the insert are left to the database. Any solvodexId already on
            // the item is ignored, because the insert does not list it.
            Program.Logger.LogInfo("CreateLogItem");
            try
            {
                // The connection is disposed by the using block, even when the query throws,
                // before the catch below runs.
                using (IDbConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    // OUTPUT returns the generated solvodexId of the new row as a one-row result.
                    // QuerySingle needs exactly one row back, which this single-row insert
                    // supplies.
                    string insertSql = @"INSERT INTO [sszSOLVODEXLog] ([solvodexDatum],[solvodexJeChyba],[solvodexVS],[solvodexCert1],[solvodexCert2],[solvodexCert3],[solvodexPozDatumOd],[solvodexPozDatumDo],[solvodexTyp])
                                OUTPUT  inserted.solvodexId 
                                VALUES (@solvodexDatum,@solvodexJeChyba,@solvodexVS,@solvodexCert1,@solvodexCert2,@solvodexCert3,@solvodexPozDatumOd,@solvodexPozDatumDo,@solvodexTyp)";
                    // The passed object is modified in place, so the caller's reference sees the
                    // new id as well as the returned one.
                    item.solvodexId = cnn.QuerySingle<int>(insertSql, item);
                    cnn.Close();
                    return item;
                }
            }
            catch (Exception excp)
            {
                Program.Logger.LogError("CreateLogItem() Error while calling DB: " + excp.ToString());
                // On failure the item's solvodexId keeps its previous value, so callers must test
                // the return for null rather than read the id.
                return null;
            }
        }

        /// <summary>
        /// This returns the rows for the given solvodexVS that have a solvodexVrepID but no solvodexZrusDatum,
        /// ordered by solvodexId. It returns null on a database error, which is not the same as an empty
        /// list.
        /// </summary>
        public static List<TableLogItem> GetUnfinishedLogItems(string solvodexVS)
        {
            // Selects the requests that received a solvodexVrepID but have no solvodexZrusDatum
            // yet. These two columns are the ones UpdateLogItem writes.
            Program.Logger.LogInfo("GetUnfinishedLogItems");
            try
            {
                using (IDbConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    string selectSql = @"SELECT *
                                FROM [sszSOLVODEXLog]
                                WHERE [solvodexZrusDatum] IS NULL AND [solvodexVrepID] IS NOT NULL AND solvodexVS=@solvodexVS
                                ORDER BY [solvodexId]";
                    // Only solvodexVS is read from this parameter object. Its other properties are not
                    // used by the query.
                    var items = cnn.Query<TableLogItem>(selectSql, new TableLogItem { solvodexVS = solvodexVS }, null, true);
                    // The query is buffered, so the rows are already read before the connection is
                    // disposed at the end of the using block.
                    return items.ToList();
                }
            }
            catch (Exception excp)
            {
                Program.Logger.LogError("GetUnfinishedLogItems() Error while calling DB: " + excp.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null both when no row has this id and when the database call fails. A caller
        /// cannot tell these two cases apart from the result.
        /// </summary>
        public static TableLogItem GetLogItem(int id)
        {
            Program.Logger.LogInfo("GetLogItem");
            try
            {
                using (IDbConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    string selectSql = @"SELECT *
                                FROM [sszSOLVODEXLog]
                                WHERE [solvodexId] = @solvodexId";
                    // QueryFirstOrDefault returns the first matching row, or the type's default
                    // when there is none, which is null for this class.
                    return cnn.QueryFirstOrDefault<TableLogItem>(selectSql, new { solvodexId = id });
                }
            }
            catch (Exception excp)
            {
                Program.Logger.LogError("GetLogItem() Error while calling DB: " + excp.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns every log row in ascending solvodexId order. An empty table gives an empty list,
        /// while a database error gives null.
        /// </summary>
        public static List<TableLogItem> GetLogItems()
        {
            Program.Logger.LogInfo("GetLogItems");
            try
            {
                using (IDbConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    string selectSql = @"SELECT *
                                FROM [sszSOLVODEXLog]
                                ORDER BY [solvodexId]";
                    // The (object)null cast selects the Query overload that takes a parameter
                    // object. Null means the statement has no parameters.
                    var items = cnn.Query<TableLogItem>(selectSql, (object)null, null, true);
                    return items.ToList();
                }
            }
            catch (Exception excp)
            {
                Program.Logger.LogError("GetLogItems() Error while calling DB: " + excp.ToString());
                return null;
            }
        }

        /// <summary>
        /// This overwrites every listed column from the item, so the caller must pass a fully
        /// loaded row. Any null property clears its column. solvodexDatum, solvodexVS, the certificate
        /// columns, the request dates and solvodexTyp are never changed here.
        /// </summary>
        public static bool UpdateLogItem(TableLogItem item)
        {
            // Every column in the SET list is sent on each call. A caller that changes one field
            // must first load the row, for example with GetLogItem, or the other columns are
            // overwritten.
            Program.Logger.LogInfo("UpdateLogItem");
            try
            {
                using (IDbConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    string updateSql = @"UPDATE [sszSOLVODEXLog]
                               SET 
                                  [solvodexDatHotovo] = @solvodexDatHotovo
                                  ,[solvodexPozXML] = @solvodexPozXML
                                  ,[solvodexPozXML0] = @solvodexPozXML0
                                  ,[solvodexVrepID] = @solvodexVrepID
                                  ,[solvodexCsszID] = @solvodexCsszID
                                  ,[solvodexOdpXML] = @solvodexOdpXML
                                  ,[solvodexOdpXML0] = @solvodexOdpXML0
                                  ,[solvodexOdpXML1] = @solvodexOdpXML1
                                  ,[solvodexZrusDatum] = @solvodexZrusDatum
                                  ,[solvodexZrusXML] = @solvodexZrusXML
                                  ,[solvodexZrusXML0] = @solvodexZrusXML0
                                  ,[solvodexJeChyba] = @solvodexJeChyba
                                  ,[solvodexChybaPopis] = @solvodexChybaPopis
                                  ,[solvodexStav] = @solvodexStav
                             WHERE [solvodexId]= @solvodexId";
                    // The affected-row count is discarded. An item whose solvodexId matches no row
                    // still makes this method return true.
                    cnn.Execute(updateSql, item);
                    cnn.Close();
                }

                // True only means that no exception was raised. It does not mean that a row was
                // changed.
                return true;
            }
            catch (Exception excp)
            {
                Program.Logger.LogError("UpdateLogItem() Error while calling DB: " + excp.ToString());
                return false;
            }
        }

        /* Nasleduje soubor funkci pro praci s dalsimi tabulkami */

        public static TableTmpItem CreateItem(TableTmpItem item)
        {
            // Each call opens its own connection, so Import opens one connection per notification
            // plus one for the delete.
            Program.Logger.LogInfo("CreateItem");
            // solvodexDruhCinn is cut to its first character, so a code "AB" is stored as "A". Null and
            // one-character values are left as they are.
            if (item.solvodexDruhCinn != null && item.solvodexDruhCinn.Length > 1) item.solvodexDruhCinn = item.solvodexDruhCinn.Substring(0, 1);
            try
            {
                using (IDbConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    string insertSql = @"INSERT INTO [sszSOLVODEXTmp] ( solvodexTyp,solvodexIdNotifikace,solvodexCisloRozhodnuti,solvodexDatumVznikuNotifikace,solvodexIdPripadu,
                                solvodexNeschopenOd,solvodexNeschopenDo, solvodexZamJmeno,solvodexZamPrijmeni,solvodexZamNarozeni,solvodexZamRC, solvodexPracUraz,solvodexPracUrazOsobou,solvodexDrogy,
                                solvodexLekarNazev,solvodexLekarJmeno,solvodexLekarAdresa,solvodexVychazky, solvodexVystaveno,solvodexZamAdresa, solvodexZmena,solvodexPoznamka,solvodexDruhCinn )
                                OUTPUT  inserted.solvodexId 
                                VALUES (@solvodexTyp,@solvodexIdNotifikace,@solvodexCisloRozhodnuti,@solvodexDatumVznikuNotifikace,@solvodexIdPripadu,
                                @solvodexNeschopenOd,@solvodexNeschopenDo, @solvodexZamJmeno,@solvodexZamPrijmeni,@solvodexZamNarozeni,@solvodexZamRC, @solvodexPracUraz,@solvodexPracUrazOsobou,@solvodexDrogy, 
                                @solvodexLekarNazev,@solvodexLekarJmeno,@solvodexLekarAdresa,@solvodexVychazky, @solvodexVystaveno,@solvodexZamAdresa, @solvodexZmena,@solvodexPoznamka,@solvodexDruhCinn )";
                    // Stores the identity generated for the new sszSOLVODEXTmp row on the item, as
                    // CreateLogItem does for the log table.
                    item.solvodexId = cnn.QuerySingle<int>(insertSql, item);
                    cnn.Close();
                    return item;
                }
            }
            catch (Exception excp)
            {
                Program.Logger.LogError("CreateItem() Error while calling DB: " + excp.ToString());
                // Unlike the other methods, this one rethrows instead of returning null. The
                // original exception's text is appended to the message rather than passed as
                // InnerException. Import does not catch it, so the exception reaches Import's
                // caller.
                throw new Exception("Selhalo uložení notifikace do databáze.\n" + excp);
            }
        }

        /// <summary>
        /// This removes every row from sszSOLVODEXTmp. It returns false instead of throwing when the
        /// delete fails.
        /// </summary>
        public static bool DeleteItems()
        {
            Program.Logger.LogInfo("Deleting items");
            try
            {
                using (IDbConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    // With no WHERE clause, this removes every row, whichever import wrote it.
                    string deleteSql = @"DELETE FROM [sszSOLVODEXTmp]";
                    cnn.Execute(deleteSql);
                    cnn.Close();
                }

                return true;
            }
            catch (Exception excp)
            {
                Program.Logger.LogError("DeleteItems() Error while calling DB: " + excp.ToString());
                return false;
            }
        }

        /// <summary>
        /// The single _Params row is selected by its paramCode. QuerySingleOrDefault gives null
        /// when the row is missing and throws when several match. That throw is caught below, so a
        /// null result covers a missing row, duplicate rows and connection errors alike.
        /// </summary>
        public static string GetVrepUrl()
        {
            Program.Logger.LogInfo("GetVrepUrl");
            try
            {
                using (IDbConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    string selectSql = @"select paramValText from _Params where paramCode = 14001";
                    string url = cnn.QuerySingleOrDefault<string>(selectSql);
                    cnn.Close();
                    return url;
                }
            }
            catch (Exception excp)
            {
                Program.Logger.LogError("GetVrepUrl() Error while calling DB: " + excp.ToString());
                return null;
            }
        }
    }

    /// <summary>
    /// One row of sszSOLVODEXLog. The property names must match the column names, because Dapper maps
    /// them by name in both directions.
    /// </summary>
    public class TableLogItem
    {
        /// <summary>
        /// Set from the OUTPUT clause in CreateLogItem. It is the key that UpdateLogItem and
        /// GetLogItem use.
        /// </summary>
        public int solvodexId { get; set; }
        /// <summary>
        /// Non-nullable, so CreateLogItem always sends a value, which is DateTime's default if the
        /// caller never set it.
        /// </summary>
        public DateTime solvodexDatum { get; set; }
        public DateTime? solvodexDatHotovo { get; set; }
        /// <summary>
        /// The filter column of GetUnfinishedLogItems. It is written only on insert.
        /// </summary>
        public string solvodexVS { get; set; }
        public string solvodexCert1 { get; set; }
        public string solvodexCert2 { get; set; }
        public string solvodexCert3 { get; set; }
        public DateTime? solvodexPozDatumOd { get; set; }
        public DateTime? solvodexPozDatumDo { get; set; }
        public string solvodexPozXML { get; set; }
        public string solvodexPozXML0 { get; set; }
        /// <summary>
        /// A non-null value is one of the two conditions that make GetUnfinishedLogItems return the
        /// row.
        /// </summary>
        public string solvodexVrepID { get; set; }
        public string solvodexCsszID { get; set; }
        public string solvodexOdpXML { get; set; }
        public string solvodexOdpXML0 { get; set; }
        public string solvodexOdpXML1 { get; set; }
        /// <summary>
        /// While this stays null and solvodexVrepID is set, GetUnfinishedLogItems keeps returning
        /// the row.
        /// </summary>
        public DateTime? solvodexZrusDatum { get; set; }
        public string solvodexZrusXML { get; set; }
        public string solvodexZrusXML0 { get; set; }
        /// <summary>
        /// Non-nullable, so both the insert and the update always write an explicit true or false.
        /// </summary>
        public bool solvodexJeChyba { get; set; }
        public string solvodexChybaPopis { get; set; }
        public short? solvodexStav { get; set; }
        /// <summary>
        /// Unlike TableTmpItem.solvodexTyp, which is a char, this is a nullable int. It is written
        /// only by CreateLogItem and never by UpdateLogItem.
        /// </summary>
        public int? solvodexTyp { get; set; }
    }


    /// <summary>
    /// One row of sszSOLVODEXTmp. The property names must match the parameters of the insert in
    /// CreateItem.
    /// </summary>
    public class TableTmpItem
    {
        /// <summary>
        /// Stays 0 until CreateItem fills it from the OUTPUT clause. The insert itself does not
        /// send it.
        /// </summary>
        public int solvodexId { get; set; }
        /// <summary>
        /// Import sets this to one letter per notification kind: 'S', 'C', 'E', 'N' or 'G'.
        /// </summary>
        public char solvodexTyp { get; set; }
        public string solvodexIdNotifikace { get; set; }
        public string solvodexCisloRozhodnuti { get; set; }
        /// <summary>
        /// Non-nullable and copied from every kind of notification, so every row carries a creation
        /// date.
        /// </summary>
        public DateTime solvodexDatumVznikuNotifikace { get; set; }
        public string solvodexIdPripadu { get; set; }
        /// <summary>
        /// Null only on cancellation rows, which are the one kind that does not set it.
        /// </summary>
        public DateTime? solvodexNeschopenOd { get; set; }
        public DateTime? solvodexNeschopenDo { get; set; }
        /// <summary>
        /// Filled only for continuation rows and null on all others.
        /// </summary>
        public DateTime? solvodexVystaveno { get; set; }
        public string solvodexZamJmeno { get; set; }
        public string solvodexZamPrijmeni { get; set; }
        public string solvodexZamRC { get; set; }
        /// <summary>
        /// Non-nullable, so a notification without a birth date would be stored with DateTime's
        /// default value.
        /// </summary>
        public DateTime solvodexZamNarozeni { get; set; }
        /// <summary>
        /// Only onset and change rows take these three flags from the notification. All other kinds
        /// store false.
        /// </summary>
        public bool solvodexPracUraz { get; set; }
        public bool solvodexPracUrazOsobou { get; set; }
        public bool solvodexDrogy { get; set; }
        public string solvodexLekarNazev { get; set; }
        public string solvodexLekarJmeno { get; set; }
        public string solvodexLekarAdresa { get; set; }
        public string solvodexZamAdresa { get; set; }
        public string solvodexVychazky { get; set; }
        /// <summary>
        /// Set only on change rows, where it is an empty string when no attributes are listed.
        /// Every other kind leaves it null.
        /// </summary>
        public string solvodexZmena { get; set; }
        public string solvodexPoznamka { get; set; }
        /// <summary>
        /// CreateItem shortens this to its first character before inserting.
        /// </summary>
        public string solvodexDruhCinn { get; set; }
    }
}
