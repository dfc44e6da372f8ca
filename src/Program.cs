/*
 * Runs one export job stored as a TableLogItem row in the database. It first closes unfinished
 * earlier transactions for the same VS. It then fills an XML request template, builds a submission
 * with two certificates and sends it through a VREPWSChannel. It polls until the reply contains
 * Message, decrypts and imports that reply, and closes the transaction. The string-array entry
 * point picks the mode from the argument count, and a named mutex lets only one instance run at a
 * time. Progress and errors go back to the same row through repeated Database.UpdateLogItem calls,
 * and _logger must exist before any method logs.
 */
using BitFactory.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Deployment.Internal.CodeSigning;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Solvodex {
    public static class Program
    {
        /// <summary>
        /// Class name sent in each SubmissionInfo built for polling and for closing earlier rows;
        /// the final close of a new submission uses sub.ClassName instead.
        /// </summary>
        static private string CLASSNAME = "CSSZ_DZDPN";
        /// <summary>
        /// Read once when the type is initialized and used as the upper bound of the polling loop
        /// in run mode.
        /// </summary>
        static private int POLL_ATTEMPTS = GetPollAttempts();
        /// <summary>
        /// Created with initial ownership during type initialization, so the first process to
        /// create it holds it for its whole lifetime; the string-array Main tests it with a zero
        /// timeout.
        /// </summary>
        static Mutex mutex = new Mutex(true, "{85E3196D-59CB-45BF-9C8B-6D47565DBF49}");
        /// <summary>
        /// Set only in the string-array Main; the run modes and Utils.ShowCertificates log through
        /// the Logger property, so it must be created first.
        /// </summary>
        static Logger _logger;

        public static Logger Logger
        {
            get { return _logger; }
        }

        /// <summary>
        /// Returns the PollAttempts app setting when it parses as a positive int, otherwise 10; for
        /// example "0", "-3", "abc" or a missing key all give 10.
        /// </summary>
        private static int GetPollAttempts()
        {
            string value = ConfigurationManager.AppSettings["PollAttempts"];
            int attempts;
            if (int.TryParse(value, out attempts) && attempts > 0) return attempts;
            else return 10;
        }

        /// <summary>
        /// Checks a certificate and ends the process when the log's error flag is set. A null
        /// certificate records a not-found message naming the looked-up id sn. A certificate
        /// outside its validity window records a not-valid message with its serial number. The exit
        /// check reads the flag itself, so a flag already true before the call also exits. Before
        /// exiting with code 0 it stamps the done time and saves the log; exceptions are only
        /// traced and the caller continues.
        /// </summary>
        private static void CheckCertValidityOrDie(X509Certificate2 cert, String sn, TableLogItem log)
        {
            try
            {
                // A MinValue bound means the validity is unknown, so such a certificate returns
                // without any check.
                if (cert != null && (cert.NotBefore == DateTime.MinValue || cert.NotAfter == DateTime.MinValue) ) return; //neznámá platnost
                if (cert == null)
                {
                    log.solvodexJeChyba = true;
                    log.solvodexChybaPopis = $"Certifikát { sn } nenalezen";
                }
                else if (cert.NotBefore.Date > DateTime.Now || DateTime.Now > cert.NotAfter)
                {
                    // NotBefore is cut to its date, so a certificate that starts later today
                    // already passes, while NotAfter is compared with the exact current time.
                    log.solvodexJeChyba = true;
                    log.solvodexChybaPopis = $"Certifikát { cert.SerialNumber } není platný";
                }
                if (log.solvodexJeChyba)
                {
                    log.solvodexDatHotovo = DateTime.Now;
                    Database.UpdateLogItem(log);
                    Environment.Exit(0);
                }
            }
            catch (Exception ex) { Trace.TraceError("CheckCertValidityOrDie() Error: " + ex); }
        }

        /// <summary>
        /// Run mode: logId selects the log row and dbString becomes the connection string. Failures
        /// outside the poll and close blocks land in the outer catch, which keeps any error text
        /// already recorded. When SendSubmissionEx returns null, nothing after the send is written
        /// and the done time stays unset.
        /// </summary>
        private static void Main(int logId, string dbString)
        {
            Database.ConnectionString = dbString;
            // Done before the try, so a failure here is not written to the log and goes up to
            // GlobalExceptionHandler.
            TableLogItem log = Database.GetLogItem(logId);
            try
            {
                log.solvodexStav = 0;
                Database.UpdateLogItem(log);
                // Called before the import at the end of the run; ParseOdpXML1Only makes the same
                // call before its own import.
                Database.DeleteItems();
                // Maps the rsa-sha256 signature identifier to RSAPKCS1SHA256SignatureDescription
                // in CryptoConfig, so code that resolves that identifier by name gets this type.
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "https://www.w3.org/TR/2002/REC-xmldsig-core-20020212/xmldsig-core-schema.xsd#rsa-sha256");
                // Replaces the process-wide protocol setting with TLS 1.2 only, before the channel
                // opens any connection.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // A null or empty URL ends the run with the error saved, before any certificate or
                // network work.
                string url = Database.GetVrepUrl();
                if (String.IsNullOrEmpty(url))
                {
                    log.solvodexJeChyba = true;
                    log.solvodexChybaPopis = "Nenastavena adresa VREPu!";
                    log.solvodexDatHotovo = DateTime.Now;
                    Database.UpdateLogItem(log);
                    return;
                }
                String certPublicKey = log.solvodexCert1;
                String certPrivateKey = log.solvodexCert2;
                String keyCertificate = log.solvodexCert3;
                Solvodex.Channels.VREPWSChannel channel = new Channels.VREPWSChannel();
                channel.URIAnonymous = url;
                // Only the first VREPWSChannels entry is used; an empty collection makes the index
                // throw into the outer catch.
                channel.Initialize(Solvodex.Configuration.SubmissionDemoConfiguration.Configuration.VREPWSChannels[0]);


                // Log rows for the same VS that are still unfinished have their transactions
                // closed before the new submission, and each result is saved to its own row.
                List<TableLogItem> unfinishedLogs = Database.GetUnfinishedLogItems(log.solvodexVS);
                //Uzavření dřívějších
                if (unfinishedLogs != null && unfinishedLogs.Count > 0)
                {
                    Logger.LogInfo("Closing unfinished items");
                    Console.WriteLine("Closing unfinished items");
                    foreach (TableLogItem lg in unfinishedLogs)
                    {
                        // Closes by the row's stored VrepID; the reply's Tag text and body XML go
                        // to that row's Zrus fields.
                        var closeEx = channel.CompleteTransactionEx(new Settings.SubmissionInfo { ID = lg.solvodexVrepID, VS = lg.solvodexVS, ClassName = CLASSNAME });
                        lg.solvodexZrusXML0 = closeEx.Tag as string;
                        lg.solvodexZrusXML  = closeEx.BodyXML;
                        lg.solvodexZrusDatum = DateTime.Now;
                        Database.UpdateLogItem(lg);
                        // Waits one minute after each close, so three unfinished rows delay the
                        // new submission by three minutes.
                        System.Threading.Thread.Sleep(TimeSpan.FromMinutes(1));
                    }
                }
                // Each certificate is checked right after lookup; a missing or out-of-date one
                // ends the process inside CheckCertValidityOrDie before the template is read.
                X509Certificate2 certPrivate = Utils.GetCertificate(certPrivateKey);
                CheckCertValidityOrDie(certPrivate, certPrivateKey, log);
                X509Certificate2 certPublic = Utils.GetCertificate(certPublicKey);
                CheckCertValidityOrDie(certPublic, certPublicKey, log);

                var sub = new Solvodex.Submissions.GovTalkSubmission();
                // Resolved against the executable folder rather than the current directory.
                String templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Data\Templates\dzdpn.request.xml");
                if ( !File.Exists(templatePath) )
                {
                    log.solvodexJeChyba = true;
                    log.solvodexChybaPopis = $"Nenalezena šablona { templatePath }";
                    Database.UpdateLogItem(log);
                    return;
                }
                string template = File.ReadAllText(templatePath);
                String keyContent = "";
                // Cert3 counts as a file when it contains a dot and exists, and the file text is
                // used as is; otherwise it is a store serial number, and the certificate is
                // exported as DER and base64-encoded.
                if (keyCertificate.Contains('.') && File.Exists(keyCertificate))
                    keyContent = File.ReadAllText(keyCertificate); //read from file
                else
                {
                    X509Certificate2 keyCert = Utils.GetCertificateFromStore(keyCertificate);
                    CheckCertValidityOrDie(keyCert, keyCertificate, log);
                    var certBytes = keyCert.Export(X509ContentType.Cert);
                    keyContent = Convert.ToBase64String(certBytes);
                }
                // Fills %VS%, %FROM%, %TO% and %KEY%; both period dates are written as yyyy-MM-dd
                // and must have values, since .Value on an empty nullable throws into the outer
                // catch.
                template = template.Replace("%VS%", log.solvodexVS).Replace("%FROM%", log.solvodexPozDatumOd.Value.ToString("yyyy-MM-dd")).Replace("%TO%", log.solvodexPozDatumDo.Value.ToString("yyyy-MM-dd")).Replace("%KEY%", keyContent);
                var submission = Encoding.UTF8.GetBytes(template);

                // Keeps the last configured entry whose MemberName is dzdpn; with none, subType
                // stays null and is passed on as null.
                Solvodex.Configuration.SubmissionElement subType = null;
                foreach (Solvodex.Configuration.SubmissionElement element in Solvodex.Configuration.SubmissionDemoConfiguration.Configuration.SubmissionTypes)
                {
                    if (element.MemberName == "dzdpn")
                        subType = element;
                }
                // The filled template is saved before sending, so the request is on record even if
                // the send throws.
                log.solvodexPozXML0 = template;
                Database.UpdateLogItem(log);
                sub.Initialize(ref submission, new KeyValuePair<string, string>("VS", log.solvodexVS), subType, certPrivate, certPublic);

                Logger.LogInfo("submit");
                Console.WriteLine("submit");
                // A non-null result carries the acknowledgement IDs that all later polling and the
                // final close rely on.
                var submitEx = channel.SendSubmissionEx(sub);
                if (submitEx != null)
                {
                    log.solvodexPozXML = submitEx.BodyXML;
                    log.solvodexVrepID = submitEx.AckInfo.ID;
                    log.solvodexCsszID = submitEx.AckInfo.internalID;
                    Database.UpdateLogItem(log);
                    // Taken from the submit reply and reused for every poll wait and for the wait
                    // before closing.
                    var pollInterval = submitEx.PollResponse.PollInterval;
                   
                    try
                    {
                        // attempts-- > 0 allows at most POLL_ATTEMPTS polls, for example ten with
                        // the default; since that value is always positive, pollEx is assigned at
                        // least once.
                        int attempts = POLL_ATTEMPTS;
                        Channels.PollResponseEx pollEx = null;
                        while (attempts-- > 0)
                        {
                            //Get result
                            //block thread for  predefined time
                            Logger.LogInfo($"poll (interval: {pollInterval})");
                            Console.WriteLine($"poll (interval: {pollInterval})");
                            System.Threading.Thread.Sleep(pollInterval); //po jaké době má program obnovit stav                                

                            var info = new Settings.SubmissionInfo { ID = log.solvodexVrepID, internalID = log.solvodexCsszID, VS = log.solvodexVS, ClassName = CLASSNAME };
                            pollEx = channel.PollForResponseEx(info);
                            // A reply counts as ready only when its body contains Message,
                            // compared ignoring case; a null body or one without it means poll
                            // again.
                            if (pollEx.BodyXML == null || pollEx.BodyXML.IndexOf("Message", 0, StringComparison.CurrentCultureIgnoreCase) == -1) {
                                continue;
                            }
                            else {
                                break;
                            }
                        }                          

                        // Repeats the readiness test after the loop: if the last poll still lacked
                        // Message, the raw body is stored and MissingMessageException goes to its
                        // own catch.
                        if (pollEx.BodyXML == null || pollEx.BodyXML.IndexOf("Message", 0, StringComparison.CurrentCultureIgnoreCase) == -1) {
                            log.solvodexOdpXML = pollEx.BodyXML;
                            throw new Exceptions.MissingMessageException();
                        }

                        // Server error text takes priority over the channel's Exception text;
                        // either one marks the log as failed, yet the reply is still decoded and
                        // imported.
                        if (!String.IsNullOrEmpty(pollEx.AckInfo.errTxt)) log.solvodexChybaPopis = pollEx.AckInfo.errTxt;
                        else if (!String.IsNullOrEmpty(pollEx.Exception)) log.solvodexChybaPopis = pollEx.Exception;
                        if (!String.IsNullOrEmpty(log.solvodexChybaPopis)) log.solvodexJeChyba = true;
                        log.solvodexOdpXML0 = pollEx.Tag as string;
                        log.solvodexOdpXML = pollEx.BodyXML;
                        // Decrypted with the private-key certificate; the decoded XML is saved
                        // before Database.Import, so parse mode can import it again later.
                        var decodeXml = Xml.Decode(pollEx.BodyXML, certPrivate);
                        log.solvodexOdpXML1 = decodeXml;
                        Database.UpdateLogItem(log);
                        Database.Import(Xml.Parse(decodeXml));
                    }
                    catch (Exceptions.MissingMessageException) {
                        // Both catches keep an error text already present, so a server error
                        // recorded above is not overwritten.
                        log.solvodexJeChyba = true;                        
                        string chybaTxt = "Vrep nevrátil žádná data bez uvedení důvodu. Možná překročen limit na množství požadavku za hodinu.";
                        Logger.LogError(chybaTxt);
                        if (String.IsNullOrEmpty(log.solvodexChybaPopis)) log.solvodexChybaPopis = chybaTxt;
                    }
                    catch (Exception ex)
                    {
                        log.solvodexJeChyba = true;
                        string chybaTxt = ex.Message + ": " +  ex.StackTrace;
                        Logger.LogError(chybaTxt);
                        if (String.IsNullOrEmpty(log.solvodexChybaPopis)) log.solvodexChybaPopis = chybaTxt;
                    }
                    // Saves the polling outcome before the close, so a failing close cannot lose
                    // it.
                    Database.UpdateLogItem(log);

                    try {
                        Logger.LogInfo("dispose");
                        Console.WriteLine("dispose");
                        // Waits one poll interval, then closes whether polling succeeded or
                        // failed.
                        System.Threading.Thread.Sleep(pollInterval);
                        //odhlásit se
                        var closeInfo = new Settings.SubmissionInfo { VS = log.solvodexVS, ClassName = sub.ClassName, ID = submitEx.AckInfo.ID };
                        var closeEx = channel.CompleteTransactionEx(closeInfo);
                        log.solvodexZrusXML0 = closeEx.Tag as string;
                        log.solvodexZrusXML = closeEx.BodyXML;
                        log.solvodexZrusDatum = DateTime.Now;
                    }
                    catch (Exception ex) {
                        log.solvodexJeChyba = true;
                        if (String.IsNullOrEmpty(log.solvodexChybaPopis)) log.solvodexChybaPopis = ex.ToString();
                    }
                    // The done time is set here whether or not an error was recorded.
                    log.solvodexDatHotovo = DateTime.Now;
                    Database.UpdateLogItem(log);                    
                }
            }
            catch (Exception ex) {                
                // Records failures from setup through the send, keeping any error text already
                // present; the done time is not set on this path.
                log.solvodexJeChyba = true;
                if (String.IsNullOrEmpty(log.solvodexChybaPopis)) log.solvodexChybaPopis = ex.ToString(); 
                Database.UpdateLogItem(log);                
            }
        }

        /// <summary>
        /// Handles exceptions nothing else caught: logs the process name and the exception as
        /// critical through _logger, then ends the process with exit code 1.
        /// </summary>
        static private void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            string currentProcessName = Process.GetCurrentProcess().ProcessName;
            _logger.LogCritical($"Vážná chyba v programu: {currentProcessName}");
            _logger.LogCritical(e.ExceptionObject.ToString());
            Environment.Exit(1);
        }

        /// <summary>
        /// Refuses to run beside another instance, creates the file log and the global handler,
        /// then dispatches on argument count. No arguments lists certificates whose issuer contains
        /// CZ, and two arguments (logId, connection string) run the job. Three arguments whose
        /// third is parse in any case re-import the stored reply; anything else only logs Bad
        /// argument count. A non-numeric logId makes int.Parse throw into GlobalExceptionHandler.
        /// </summary>
        [STAThread]
        public static void Main(String[] args)
        {
            //vícenásobné spuštění programu ( zabránění souběhu )
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {               
                // Another instance still owns the mutex, so this one shows a message and exits
                // with code 1.
                System.Windows.Forms.MessageBox.Show("Program už běží. Počkejte na jeho ukončení.");
                Environment.Exit(1);
            }

            //zakládání logu pro zachytávání chyb
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The log file sits beside the executable and takes the app domain name without its
            // extension; for example tool.exe gives tool.log.
            string fileName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);            
            _logger = new FileLogger(Path.Combine(baseDir, $"{fileName}.log"));
            // Registered only after _logger exists, because the handler writes through it.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(GlobalExceptionHandler);

            // Makes relative paths, such as certificate files given without a folder or
            // solvodex0.xml in Xml.ParseTest, resolve against the executable folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (args.Length == 0) Utils.ShowCertificates("CZ");
            else if (args.Length == 2) Main(int.Parse(args[0]), args[1]);
            else if (args.Length == 3 && args[2].ToLower() == "parse") ParseOdpXML1Only(int.Parse(args[0]), args[1]);
            else
            {
                _logger.LogInfo("Bad argument count");
                Console.WriteLine("Bad argument count");
            }
        }

        /// <summary>
        /// Parse mode: re-imports the decoded reply already stored in OdpXML1 without contacting
        /// the server. Success clears the error flag but keeps any earlier error text, and failure
        /// replaces the text. An existing done time is kept, and a missing one is set now.
        /// </summary>
        private static void ParseOdpXML1Only(int logId, string dbString)
        {
            Database.ConnectionString = dbString;
            TableLogItem log = Database.GetLogItem(logId);
            // Runs outside the try, so a failure here or in loading the row is not written to the
            // log.
            Database.DeleteItems();
            try
            {
                Database.Import(Xml.Parse(log.solvodexOdpXML1));
                log.solvodexJeChyba = false;                
            }
            catch (Exception ex) {
                log.solvodexJeChyba = true;                
                log.solvodexChybaPopis = ex.ToString();
            }            
            if (!log.solvodexDatHotovo.HasValue)
            {
                log.solvodexDatHotovo = DateTime.Now;
            }
            Database.UpdateLogItem(log);
        }

        /// <summary>
        /// Polls once for an existing submission by its stored VrepID and CsszID, then decodes and
        /// imports the reply like run mode, but with no polling loop and no closing of the
        /// transaction. Failures outside the inner try, such as a certificate lookup or channel
        /// setup error, are caught and dropped without updating the log.
        /// </summary>
        private static void GetOdpOnly(int logId, string dbString)
        {
            Database.ConnectionString = dbString;
            TableLogItem log = Database.GetLogItem(logId);
            try
            {
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "https://www.w3.org/TR/2002/REC-xmldsig-core-20020212/xmldsig-core-schema.xsd#rsa-sha256");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                String certPrivateKey = log.solvodexCert2;
                X509Certificate2 certPrivate = Utils.GetCertificate(certPrivateKey);
                string url = Database.GetVrepUrl();
                var channel = new Solvodex.Channels.VREPWSChannel();
                channel.URIAnonymous = url;
                channel.Initialize(Solvodex.Configuration.SubmissionDemoConfiguration.Configuration.VREPWSChannels[0]);
                Logger.LogInfo("poll");
                Console.WriteLine("poll");
                var info = new Settings.SubmissionInfo { ID = log.solvodexVrepID, internalID = log.solvodexCsszID, VS = log.solvodexVS, ClassName = CLASSNAME };
                var pollEx = channel.PollForResponseEx(info);
                if (!String.IsNullOrEmpty(pollEx.AckInfo.errTxt)) log.solvodexChybaPopis = pollEx.AckInfo.errTxt;
                else if (!String.IsNullOrEmpty(pollEx.Exception)) log.solvodexChybaPopis = pollEx.Exception;
                if (!String.IsNullOrEmpty(log.solvodexChybaPopis)) log.solvodexJeChyba = true;
                log.solvodexOdpXML0 = pollEx.Tag as string;
                log.solvodexOdpXML = pollEx.BodyXML;
                try { 
                    // Here the raw reply and its error text are already on the log before the
                    // Message test runs.
                    if (pollEx.BodyXML == null || pollEx.BodyXML.IndexOf("Message", 0, StringComparison.CurrentCultureIgnoreCase) == -1)
                        throw new Exceptions.MissingMessageException();
                    var decodeXml = Xml.Decode(pollEx.BodyXML, certPrivate);
                    log.solvodexOdpXML1 = decodeXml;
                    Database.UpdateLogItem(log);                    
                    Database.Import(Xml.Parse(decodeXml));
                }
                catch (Exceptions.MissingMessageException) {
                    log.solvodexJeChyba = true;
                    if (String.IsNullOrEmpty(log.solvodexChybaPopis)) log.solvodexChybaPopis = "Vrep nevrátil žádná data bez uvedení důvodu. Možná překročen limit na množství požadavku za hodinu.";
                }
                catch (Exception ex) {
                    log.solvodexJeChyba = true;
                    if (String.IsNullOrEmpty(log.solvodexChybaPopis)) log.solvodexChybaPopis = ex.ToString();
                }
                Database.UpdateLogItem(log);
            }
            catch (Exception) { }            
        }
    }
}
