/*
 * Runs a background print agent: it logs in to a remote JSON service, loads the department printer
 * setup, and pulls print jobs into a queue. Jobs are pulled either when WebSocket notifications
 * arrive or, for other endpoints, by continuous polling. A background thread started in the
 * constructor fetches the job list with getItems and enqueues each new result. DoSync must be
 * called repeatedly: its first call runs initService, and every call runs timerElapsed, which
 * takes the queued job, renders each check with FastReport onto the matching local printers, and
 * reports each printed check back to the server. The poller, timerElapsed and the WebSocket
 * handlers share state through the fields SearchPrint, Enabled and itemsQueue. Column-name
 * constants, the login token and the hotel id are all set by login, so nothing can print until
 * login has succeeded.
 */
using FastReport;
using FastReport.Export.Text;
using FastReport.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WebSocketSharp;

namespace CloudPrinter
{
    /// <summary>
    /// Single shared instance, reached through Instance; the constructor is private, so the poller
    /// thread starts only once per instance.
    /// </summary>
    class ConsoleService
    {
        private static ConcurrentDictionary<string, Stack<HttpWebRequest>> REQUESTS = new ConcurrentDictionary<string, Stack<HttpWebRequest>>();
        private static List<HttpWebRequest> ITEMSREQUESTS = new List<HttpWebRequest>();

        private string POSVERSION;

        private static ConsoleService _SingletonInstance;
        /// <summary>
        /// Builds the instance on first access; that first access also starts the polling thread
        /// and reads the installed printers.
        /// </summary>
        public static ConsoleService Instance
        {
            get
            {
                if (_SingletonInstance == null)
                    _SingletonInstance = new ConsoleService();

                return _SingletonInstance;
            }
        }

        /// <summary>
        /// Tenant, user and password come from lines one to three of the credentials file; the
        /// password is held as plain text after decryption.
        /// </summary>
        public string tenantText;
        public string userText;
        public string passwordText;
        private string BASEDIR;
        private string CREDENTIALSPATH;
        /// <summary>
        /// Full paths of the report templates, each built from BASEDIR in the constructor;
        /// FRX_CHECK_PATH is repointed to one of the three check layouts on first login.
        /// </summary>
        public string FRX_CHECK_ROLL_PATH;
        public string FRX_CHECK_SLIP_PATH;
        public string FRX_CHECK_A43C_PATH;
        public string FRX_CHECK_PATH;
        public string FRX_ORDER_PATH;
        public string FRX_INVOICE_PATH;

        public WebSocket ws;

        /// <summary>
        /// JSON column names read from job rows; login replaces them with another naming set when
        /// the server POS version ends in "3.2", so they must not be cached before login runs.
        /// </summary>
        private string C_FISCOUNTER = "FISCOUNTER";
        private string C_DIRTY = "DIRTY";
        private string C_COUNTER = "COUNTER";
        private string C_DEPKODU = "DEPKODU";
        private string C_FATURAKES = "FATURAKES";
        private string C_HYERI = "HYERI";
        private string C_GONDERILDI = "GONDERILDI";
        private string C_ADET = "ADET";

        /// <summary>
        /// Token from the last successful login; it is sent with every request after login.
        /// </summary>
        public string loginToken;
        /// <summary>
        /// Rows of the department select from cacheDepartments; each row holds ID, printer names
        /// and the PRINTERSERVICEACTIVE flag.
        /// </summary>
        public JArray departments;
        public int hotelid;
        /// <summary>
        /// Cleared by a failed login; while false, the poller stops fetching, getItems returns
        /// "[]", and the print loop breaks out.
        /// </summary>
        public bool Enabled = true;

        /// <summary>
        /// Set when a job fetch is wanted; the poller thread clears it after a fetch that adds
        /// nothing in WebSocket mode, and it stays true for other endpoints.
        /// </summary>
        public bool SearchPrint = false;

        /// <summary>
        /// Fifth credentials line; the exact value "DOSPRINT" routes every report through
        /// plain-text export instead of normal printing.
        /// </summary>
        public string DOSPRINT;

        /// <summary>
        /// Set by wsClose so that Ws_OnClose does not reconnect during a requested close.
        /// </summary>
        public bool shutDownWS = false;

        /// <summary>
        /// True only when the endpoint host matches the default service; it decides between
        /// notification-driven fetching and continuous polling.
        /// </summary>
        public bool WebSocketActive = true;

        /// <summary>
        /// Comma-terminated list of department IDs with the printer service active, for example
        /// "3,7,"; wsConnect rewrites it into query-string form.
        /// </summary>
        public string ServiceDepIDS;

        /// <summary>
        /// Tenancy object from the login reply; it is sent to every report as dataset4, and a
        /// one-field default is used if login gave none.
        /// </summary>
        private JObject tenancyObject;

        /// <summary>
        /// Default endpoint; ReadCredentialsFromFile replaces it with the fourth credentials line
        /// when that line is not empty.
        /// </summary>
        private string ENDPOINTURL = "https://cloudprinter.vallalix.example";

        /// <summary>
        /// Raw job-list responses waiting to be printed; the poller adds to it only while it is
        /// empty, so it holds at most one response at a time.
        /// </summary>
        private ConcurrentQueue<string> itemsQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Notify time taken from the x-notifytime header of job-list replies; post updates it.
        /// </summary>
        private static string xNotifyTime = "";

        /// <summary>
        /// Starts the poller thread, records the installed printers, and derives every file path
        /// from the folder holding the executing assembly.
        /// </summary>
        private ConsoleService()
        {

            // Poller loop that runs for the life of the process: about every 100 ms it fetches the
            // job list when a fetch is requested, printing is enabled, and the previous response
            // has already been dequeued by timerElapsed.
            new Thread(() =>
            {
                int lastItemsHashCode = 0;
                while (true)
                {
                    try
                    {
                        // The empty-queue check keeps the poller from fetching again while
                        // timerElapsed is still working on the peeked response.
                        if (SearchPrint && Enabled && itemsQueue.Count == 0)
                        {
                            log("Searching for print jobs...*");
                            var itemsString = getItems();
                            int i = 0;
                            // A response counts as a job only if it contains the check-counter
                            // column name; "", "[]" and error bodies do not qualify.
                            if (itemsString?.IndexOf(C_FISCOUNTER) > 0)
                            {
                                int thisHashCode = itemsString.GetHashCode();
                                // Comparing hashes drops a response that is identical to the last
                                // one enqueued, so the same job list is not printed twice in a
                                // row.
                                if (thisHashCode != lastItemsHashCode)
                                {
                                    itemsQueue.Enqueue(itemsString);
                                    lastItemsHashCode = thisHashCode;
                                    i = 1;
                                }
                            }
                            // In WebSocket mode, a fetch that adds nothing stops polling until the
                            // next notification sets SearchPrint again; in polling mode the flag
                            // is left set.
                            if (WebSocketActive && i == 0)
                            {
                                SearchPrint = false;
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Errors are only logged so the loop keeps running; the inner try stops a
                        // failure in log from ending the thread.
                        try { if (e?.Message != null) log(e.Message); } catch { }
                    }
                    finally
                    {
                        try
                        {
                            Thread.Sleep(100);
                        }
                        catch { }
                    }
                }
            }).Start();

            // The empty first entry is why timerElapsed treats a count above one as "at least one
            // printer"; printersJArray holds only real names and is sent to the server by
            // getItems.
            printers.Add("");
            for (int i = 0; i < PrinterSettings.InstalledPrinters.Count; i++)
            {
                string itemName = PrinterSettings.InstalledPrinters[i];
                JObject printerRoot = new JObject();
                printerRoot["name"] = itemName;
                printersJArray.Add(printerRoot);
                printers.Add(itemName);
            }

            // Drops the file name from the assembly path and keeps a trailing slash, so a path
            // "C:\App\cp.exe" becomes "C:/App/" and the file names can be appended directly.
            var dirPath = Assembly.GetExecutingAssembly().Location.Replace('\\', '/').Split('/');
            dirPath[dirPath.Length - 1] = "";
            BASEDIR = string.Join("/", dirPath);
            CREDENTIALSPATH = BASEDIR + "Credentials.txt";
            FRX_CHECK_ROLL_PATH = BASEDIR + "PosCheckRoll.frx";
            FRX_CHECK_SLIP_PATH = BASEDIR + "PosCheckSlip.frx";
            FRX_CHECK_A43C_PATH = BASEDIR + "PosCheckA43C.frx";
            FRX_CHECK_PATH = BASEDIR + "PosCheck.frx";
            FRX_ORDER_PATH = BASEDIR + "PosOrderRoll.frx";
            FRX_INVOICE_PATH = BASEDIR + "PosInvoice.frx";

            // If the program folder has no credentials file, a copy is seeded from the all-users
            // profile folder when one exists there.
            string defaultCredentialsPath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + "/Credentials.txt";
            if (!File.Exists(CREDENTIALSPATH) && File.Exists(defaultCredentialsPath)) File.Copy(defaultCredentialsPath, CREDENTIALSPATH);
        }

        /// <summary>
        /// Fixed key and IV shared by Encrypt and Decrypt, so only text produced by Encrypt can be
        /// read back by Decrypt.
        /// </summary>
        static readonly byte[] key = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        static readonly byte[] iv = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        /// <summary>
        /// Set at the end of ReadCredentialsFromFile, whether or not a file was found, so
        /// initService reads the file only once.
        /// </summary>
        private bool credentialsRead = false;
        /// <summary>
        /// Parses the credentials file as lines: tenant, user, password, endpoint URL, DOSPRINT
        /// flag. Every value has line breaks and spaces removed. Missing lines become empty
        /// strings.
        /// </summary>
        public void ReadCredentialsFromFile()
        {
            try
            {
                // A non-empty Credentials.txt in the working directory takes precedence; if it is
                // missing or unreadable, the exception is only written to the console and the path
                // set in the constructor is kept.
                var currentCredentialsPath = Directory.GetCurrentDirectory() + "/Credentials.txt";

                if (File.ReadAllLines(currentCredentialsPath).Length > 0)
                {
                    CREDENTIALSPATH = currentCredentialsPath;
                }
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            

            if (File.Exists(CREDENTIALSPATH))
            {
                var credentialsText = File.ReadAllText(CREDENTIALSPATH);
                // Splitting on '\n' and stripping '\r' later accepts both Unix and Windows line
                // endings.
                var credentialsList = credentialsText.Split('\n');
                tenantText = (credentialsList.FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                userText = (credentialsList.Skip(1).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                passwordText = (credentialsList.Skip(2).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                // A leading '©' marks a password that was encrypted by initService; the rest is
                // Base64 text passed to Decrypt. A password without the mark is used as typed.
                if (passwordText.Length > 0)
                    if (passwordText.ToCharArray()[0] == '©')
                        passwordText = Decrypt(passwordText.Substring(1));

                // An empty or missing fourth line falls back to the default endpoint.
                ENDPOINTURL = (credentialsList.Skip(3).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                if (ENDPOINTURL == "" || ENDPOINTURL == null)
                {
                    ENDPOINTURL = "https://cloudprinter.vallalix.example";
                }
                DOSPRINT = (credentialsList.Skip(4).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                if (DOSPRINT == "DOSPRINT")
                {
                    log("****DOSPRINT Aktif****");
                }
                // Any other endpoint host has no notification socket, so it is polled
                // continuously; SearchPrint is set here for that reason.
                if (!ENDPOINTURL.Contains("vallalix.example"))
                {
                    WebSocketActive = false;
                    SearchPrint = true;
                }
                else
                {
                    WebSocketActive = true;
                    log("Web Socket Active!!!");
                }
            }
            credentialsRead = true;
        }

        /// <summary>
        /// Makes the first successful login log the POS version and choose FRX_CHECK_PATH; after
        /// that, later logins skip this step.
        /// </summary>
        private bool FirstLogin = true;
        /// <summary>
        /// One-time setup, serialized with the other synchronized members: read credentials, log
        /// in, cache departments, save credentials, fetch any missing templates, then open the
        /// socket. A failed login throws, and initCompleted stays false so the next DoSync retries.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void initService()
        {
            if (initCompleted) return;
            if (!credentialsRead) ReadCredentialsFromFile();

            // Departments must be loaded before the file is written, because cacheDepartments
            // fills ServiceDepIDS, which is saved as the sixth line.
            if (login())
            {
                cacheDepartments();
                // Rewrites the file in UTF-16 with the password encrypted and prefixed by '©';
                // ReadCredentialsFromFile recognises that prefix on the next start.
                File.WriteAllText(CREDENTIALSPATH, tenantText + "\n"
    + userText + "\n"
    + '©' + Encrypt(passwordText) + "\n"
    + ENDPOINTURL + "\n"
    + DOSPRINT + "\n"
    + ServiceDepIDS
    , Encoding.Unicode);
                log("Login credentials will be remembered..");
            }
            else throw new Exception("Login failed, check credentials");

            // A template is downloaded only when its file is missing, so local edits to an
            // existing template are kept; a failed download is only logged.
            if (File.Exists(FRX_CHECK_A43C_PATH)) log("PosCheckA43C.frx already exists so download skipped");
            else if (!ResetFrx(FRX_CHECK_A43C_PATH)) log("PosCheckA43C.frx download failed !!");
            if (File.Exists(FRX_CHECK_ROLL_PATH)) log("PosCheckRoll.frx already exists so download skipped");
            else if (!ResetFrx(FRX_CHECK_ROLL_PATH)) log("PosCheckRoll.frx download failed !!");
            if (File.Exists(FRX_CHECK_SLIP_PATH)) log("PosCheckSlip.frx  already exists so download skipped");
            else if (!ResetFrx(FRX_CHECK_SLIP_PATH)) log("PosCheckSlip.frx download failed !!");
            if (File.Exists(FRX_INVOICE_PATH)) log("PosInvoice.frx already exists so download skipped");
            else if (!ResetFrx(FRX_INVOICE_PATH)) log("PosInvoice.frx download failed !!");
            if (File.Exists(FRX_ORDER_PATH)) log("PosOrder.frx already exists so download skipped");
            else if (!ResetFrx(FRX_ORDER_PATH)) log("PosOrder.frx download failed !!");

            // Runs after cacheDepartments, because wsConnect builds its URL from ServiceDepIDS;
            // SearchPrint is cleared because fetches now wait for notifications.
            if (WebSocketActive)
            {
                if (ws == null || !ws.IsAlive)
                {
                    wsConnect();
                    SearchPrint = false;
                }
            }

            initCompleted = true;
        }

        /// <summary>
        /// Records when a queued job was last taken up for printing.
        /// </summary>
        DateTime LASTEXECUTION = DateTime.Parse("1900-01-01");
        bool PRINTINGINPROGRESS = false;

        /// <summary>
        /// Set only when initService reaches its end; DoSync calls initService until then.
        /// </summary>
        bool initCompleted = false;
        public List<string> printers = new List<string>();
        public JArray printersJArray = new JArray();

        /// <summary>
        /// One print pass, called from DoSync. It checks that printers and departments exist, peeks
        /// the queued job list, prints every check on each printer type, and marks printed checks
        /// on the server. It then pings the socket at second 0 or 30 and dequeues the job list only
        /// once it has been processed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void timerElapsed()
        {
            bool printersExists = printers.Count > 1;
            if (!printersExists)
            {
                log("No connected printers were found, please check your computer");
            }
            else if (departments == null)
            {
                log("Department printers are not defined in your computer.");
            }
            else
            {
                // A local printer counts as used if its name appears anywhere in the department
                // JSON text, so any printer column matching is enough.
                var departmentsString = departments.ToString();
                bool departmentsExists = false;
                for (int i = 0; i < printers.Count; i++)
                    if (printers[i].Length > 0)
                        if (departmentsString.Contains(printers[i])) departmentsExists = true;

                // Finds the highest order-printer column in use: it starts at 4 and checks columns
                // 4 to 9. If any department sets POSORDERPRINTER7, the count becomes 7 and the
                // type loop later runs -1 to 7.
                int PRINTERTYPECOUNT = 4;
                for (int d = 0; d < departments.Count(); d++)
                {
                    for (int i = PRINTERTYPECOUNT; i < 10; i++)
                        if (!string.IsNullOrEmpty((string)departments[d]["POSORDERPRINTER" + i]))
                            if (i > PRINTERTYPECOUNT) PRINTERTYPECOUNT = i;
                }

                if (!departmentsExists)
                {
                    log("Department printers are not defined in your computer");
                }
                else
                {
                    string items = null;
                    // TryPeek leaves the response in the queue, which keeps the poller idle while
                    // printing. login here re-authenticates after a date change or a 401, and it
                    // also applies the POS-version column names before they are used below.
                    if (printersExists && Enabled && login() && itemsQueue.TryPeek(out items))
                    {
                        LASTEXECUTION = DateTime.UtcNow;
                        // The response is a JSON array of result sets: [0] checks, [1] detail
                        // lines, [2] payments when present, [3] park guests when present, all
                        // linked by the check-counter column.
                        if (items == null || items == "" || items == "[]") items = "[]";
                        JArray data = null;
                        try
                        {
                            data = JArray.Parse(items);
                        }
                        catch (Exception e)
                        {
                            log(e?.Message ?? "");
                            log("items:");
                            log(items ?? "null");
                        }
                        try
                        {
                            // If the last result set's first row has a RELEASEDATE later than
                            // Program.STARTTIME, the process exits with code 1; when the field is
                            // missing or cannot be read, the catch ignores it.
                            var lastdate = (DateTime)data.Last().First()["RELEASEDATE"];
                            if (lastdate > Program.STARTTIME) Environment.Exit(1);
                        }
                        catch { }

                        // Each check in result set 0 is printed on its own, with its own per-check
                        // error handling, so a failure on one check does not stop the rest.
                        if (data != null && data.Count() > 0 && data[0].Count() > 0)
                        {
                            for (int y = 0; y < data[0].Count(); y++)
                            {
                                try
                                {
                                    if (!this.Enabled) break;

                                    JArray check = new JArray();
                                    check.Add(data[0][y]);

                                    // Matches the check's DEPID to a cached department by ID as
                                    // strings; a check without a matching department is logged by
                                    // its counter and skipped without being marked printed.
                                    JObject department = null;
                                    if (departments != null)
                                        for (int j = 0; j < departments.Count(); j++)
                                            if ((string)departments[j]["ID"] == (string)check[0]["DEPID"])
                                            {
                                                department = (JObject)departments[j];
                                                break;
                                            }
                                    if (department == null)
                                    {
                                        int adisyonNo = (int)check[0][C_FISCOUNTER];
                                        log(adisyonNo + " records department could not be found, therefore it was skipped");
                                        continue;
                                    }

                                    // Becomes true once any printer type prints this check;
                                    // markAsPrinted is then called once after all types. An
                                    // exception in one type skips the remaining types, but the
                                    // check is still marked if an earlier type had printed.
                                    bool printed = false;
                                    try
                                    {
                                        // Type -1 is the invoice printer, type 0 the check printer
                                        // (the check's own spooler name first, then the
                                        // department's), and types 1 to PRINTERTYPECOUNT the
                                        // department's numbered order printers.
                                        for (int type = -1; type <= PRINTERTYPECOUNT; type++)
                                        {
                                            string printer = type == -1 ? (string)department["POSINVOICEPRINTER"] : type == 0 ? (string)check[0]["CHECKPRINTER_SPOOLERNAME"] ?? (string)department["POSCHECKPRINTER"] : (string)department["POSORDERPRINTER" + type];
                                            string customPrintText = (string)check[0]["CUSTOMPRINTTEXT"];
                                            // A check carrying CUSTOMPRINTTEXT skips the report
                                            // path: the text is sent to the check printer through
                                            // PrintHelper, the check is marked, and the loop ends.
                                            // printed stays false, so the check is not marked a
                                            // second time.
                                            if (!string.IsNullOrEmpty(customPrintText))
                                            {
                                                if (type != 0) continue;
                                                using (var helper = new PrintHelper(printer, customPrintText))
                                                {
                                                    helper.Print();
                                                }
                                                markAsPrinted(loginToken, (string)check[0][C_FISCOUNTER]);
                                                break;
                                            }

                                            // Extra check printers are appended to the check
                                            // printer, giving a comma list such as "P1,P2" that
                                            // the print step later splits.
                                            if (!string.IsNullOrEmpty((string)check[0]["CHECKOTHERPRINTERS"]) && type == 0)
                                            {
                                                printer = string.IsNullOrEmpty(printer) ? (string)check[0]["CHECKOTHERPRINTERS"] : printer + "," + (string)check[0]["CHECKOTHERPRINTERS"];
                                            }

                                            if (string.IsNullOrEmpty(printer)) continue;
                                            bool printerMissing = false;
                                            // Every name in the comma list must be an installed
                                            // printer; if any is missing, this type is skipped for
                                            // the check.
                                            for (int p = 0; p < printer.Split(',').Length; p++)
                                            {
                                                if (!printers.Contains(printer.Split(',')[p]))
                                                {
                                                    log("Printer name (" + printer.Split(',')[p] + ") was not defined in this operating system");
                                                    printerMissing = true;
                                                }
                                            }
                                            if (printerMissing) continue;

                                            // The invoice type prints only when the invoice flag
                                            // is true, and the check type only when DIRTY is
                                            // exactly 0.
                                            if (type == -1 && (bool?)check[0][C_FATURAKES] != true) continue;
                                            if (type == 0 && (int?)check[0][C_DIRTY] != 0) continue;

                                            JArray detail = new JArray();
                                            // Collects this check's detail lines from result set 1
                                            // by matching counters.
                                            for (int i = 0; i < data[1].Count(); i++)
                                            {
                                                if ((int?)data[1][i][C_FISCOUNTER] == (int?)check[0][C_FISCOUNTER])
                                                {
                                                    var detailItem = data[1][i];

                                                    // When the check has a PERSONNO, the check printer
                                                    // gets only that person's lines; order printers are
                                                    // not filtered by person.
                                                    if (type == 0)
                                                        if ((int?)check[0]["PERSONNO"] != null)
                                                            if ((int?)detailItem["PERSONNO"] != (int?)check[0]["PERSONNO"]) continue;

                                                    // The HYERI value is a comma list of order-printer
                                                    // numbers. "2,5" sends the line to order printers 2
                                                    // and 5. A non-empty value that names none of 1 to
                                                    // 9, such as "0", is routed to printer 1. An empty
                                                    // value reaches no order printer.
                                                    string hyeri = (string)detailItem[C_HYERI];
                                                    string[] printerLocations = hyeri?.Split(',') ?? new String[] { };
                                                    if (!string.IsNullOrEmpty(hyeri))
                                                    {
                                                        var defines = hyeri.Split(',');
                                                        if (defines.Intersect(new string[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" }).Count() == 0)
                                                        {
                                                            hyeri = "1";
                                                            printerLocations = new string[] { "1" };
                                                        }
                                                    }
                                                    // Invoice and check printers take every line; an
                                                    // order printer takes only lines assigned to its
                                                    // number whose sent flag is not true.
                                                    if (type == -1 || type == 0) detail.Add(detailItem);
                                                    else if (printerLocations.Contains(type.ToString()) && (bool?)detailItem[C_GONDERILDI] != true) detail.Add(detailItem);
                                                }
                                            }    
                                            // No lines for this printer type means nothing to
                                            // print for it.
                                            if (detail.Count() == 0) continue;

                                            JArray payments = new JArray();
                                            if (data.Count() > 2)
                                            {
                                                for (int i = 0; i < data[2].Count(); i++)
                                                    if ((int?)data[2][i][C_FISCOUNTER] == (int?)check[0][C_FISCOUNTER])
                                                        payments.Add(data[2][i]);
                                            }
                                            // With no payment rows, a single zero-amount row is
                                            // added so the payments table and its columns still
                                            // exist for the report.
                                            if (payments.Count < 1) payments.Add(JObject.Parse(@"{ ""CHECKID"": 1, ""PAYMENT_DEPARTMENTNAME"":"""",""PAYMENT_CURCODE"":"""",""CURRENCYRATE"":1.0,""PAYMENT"":0.00,""PAYMENT_LOCAL"":0.00 }"));

                                            JArray parkGuests = new JArray();
                                            if (data.Count() > 3)
                                            {
                                                for (int i = 0; i < data[3].Count(); i++)
                                                    if ((int?)data[3][i][C_FISCOUNTER] == (int?)check[0][C_FISCOUNTER])
                                                        parkGuests.Add(data[3][i]);
                                            }
                                            // With no park-guest rows, one fixed default row is
                                            // added, again so the report's parkguests table always
                                            // has a row to bind.
                                            if (parkGuests.Count < 1) parkGuests.Add(JObject.Parse(@"{""DEPARTMENTNAME"":""Giriş"",""POSCARD_FULLNAME"":""Münferit"",""CHECKDATE"":""2023-12-28 00:00:00.000"",""OPENTIME"":""2023-12-29 14:39:20.200"",""CHECKID"":29,""WAITERNAME"":""SampleWaiter"",""PRODUCTNAME"":null,""LINE_NET_TOTAL"":null,""RATECODE_CTOTAL"":null,""RATECODE_CURRATE"":1,""RATECODE_CURRENCYCODE"":""TRY"",""CARDNO"":""2A858F14-D0E0-4DBF-8B97-BD6E20E6B32A"",""GUESTNAME"":""NONAME"",""POSCARD_TYPE"":9}"));

                                            // Datasets follow the report's data sources: 1 the
                                            // check, 2 detail, 3 payments, 4 tenancy, 5 to 7
                                            // invoice data (filled for the invoice type only), 8
                                            // park guests.
                                            JObject tojObject = new JObject();
                                            tojObject["dataset1"] = check;
                                            tojObject["dataset2"] = detail;
                                            tojObject["dataset3"] = payments;
                                            tojObject["dataset4"] = new JArray();
                                            tojObject["dataset5"] = new JArray();
                                            tojObject["dataset6"] = new JArray();
                                            tojObject["dataset7"] = new JArray();
                                            tojObject["dataset8"] = parkGuests;
                                            if (type == -1)
                                            {
                                                // The invoice tables come from JSON strings embedded
                                                // in the check row; they are parsed only for the
                                                // invoice type.
                                                tojObject["dataset5"] = JArray.Parse((string)check[0]["JSON_INVOICE"]);
                                                tojObject["dataset6"] = JArray.Parse((string)check[0]["JSON_INVOICELINE"]);
                                                tojObject["dataset7"] = JArray.Parse((string)check[0]["JSON_INVOICEVATGROUP"]);
                                            }
                                            if (tenancyObject == null)
                                            {
                                                tenancyObject = new JObject();
                                                tenancyObject["HOTELID"] = 1;
                                            }
                                            ((JArray)tojObject["dataset4"]).Add(tenancyObject);

                                            // Collects every column in detail or payments that
                                            // holds a float in any row; the quantity column is
                                            // first forced to float so it always counts.
                                            List<string> decimalColumns = new List<string>();
                                            for (int setIndex = 2; setIndex <= 3; setIndex++)
                                            {
                                                if (tojObject["dataset" + setIndex] != null)
                                                {
                                                    for (int l = 0; l < tojObject["dataset" + setIndex].Count(); l++)
                                                    {
                                                        var row = tojObject["dataset" + setIndex][l];
                                                        foreach (JProperty column in row)
                                                        {
                                                            if (column.Name == C_ADET)
                                                            {
                                                                row[column.Name] = (float)row[column.Name];
                                                            }
                                                            if (row[column.Name].Type == JTokenType.Float)
                                                            {
                                                                if (!decimalColumns.Contains(column.Name))
                                                                    decimalColumns.Add(column.Name);
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Integer values in those columns are nudged to a
                                            // float by adding 1e-13, so 3 becomes 3.0000000000001.
                                            // Every row then carries the same token type when
                                            // Json.NET builds each DataTable column from the rows.
                                            for (int di = 0; di < tojObject["dataset2"].Count(); di++)
                                            {
                                                foreach (var column in decimalColumns)
                                                {
                                                    if (tojObject["dataset2"][di][column]?.Type == JTokenType.Integer) tojObject["dataset2"][di][column] = 0.0000000000001 + (int)tojObject["dataset2"][di][column];
                                                } 
                                            }
                                            for (int di = 0; di < tojObject["dataset3"].Count(); di++)
                                            {
                                                foreach (var column in decimalColumns)
                                                {
                                                    if (tojObject["dataset3"][di][column]?.Type == JTokenType.Integer) tojObject["dataset3"][di][column] = 0.0000000000001 + (int)tojObject["dataset3"][di][column];
                                                }
                                            }

                                            // Null properties are left out, and Json.NET turns
                                            // each datasetN property into a DataTable of the same
                                            // name in the DataSet.
                                            var frxJson = JsonConvert.SerializeObject(tojObject, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                                            Config.ReportSettings.ShowProgress = false;
                                            using (var ds = JsonConvert.DeserializeObject<DataSet>(frxJson))
                                            {
                                                using (var masterDataTable = ds.Tables["dataset1"])
                                                {
                                                    using (var detailDataTable = ds.Tables["dataset2"])
                                                    {
                                                        using (var paymentsDataTable = ds.Tables["dataset3"])
                                                        {
                                                            using (var tenantDataTable = ds.Tables["dataset4"])
                                                            {
                                                                using (var invoiceDataTable = ds.Tables["dataset5"])
                                                                {
                                                                    using (var invoiceLineDataTable = ds.Tables["dataset6"])
                                                                    {
                                                                        using (var invoiceLineVatDataTable = ds.Tables["dataset7"])
                                                                        {
                                                                            using (var parkGuestsDataTable = ds.Tables["dataset8"])
                                                                            {
                                                                                using (Report fastReport = new Report())
                                                                                {
                                                                                    // A true DOSMODE on the check forces plain-text
                                                                                    // output, just as the global DOSPRINT setting does.
                                                                                    var kopyaMi = (bool)check[0]["DOSMODE"];
                                                                                    var checkPrinterType = (int?)check[0]["POS_CHECKPRINTER_TYPE"];
                                                                                    // Template choice: invoice type uses PosInvoice;
                                                                                    // order types use PosOrderRoll; the check type uses
                                                                                    // A43C, slip or roll for a POS_CHECKPRINTER_TYPE of
                                                                                    // 3, 2 or 1, "unknown.frx" for any other number, and
                                                                                    // FRX_CHECK_PATH when the value is absent.
                                                                                    fastReport.Load(
                                                                                        type != -1 ? type == 0 ? checkPrinterType != null ? checkPrinterType == 3 ? FRX_CHECK_A43C_PATH : checkPrinterType == 2 ? FRX_CHECK_SLIP_PATH : checkPrinterType == 1 ? FRX_CHECK_ROLL_PATH : "unknown.frx" : FRX_CHECK_PATH : FRX_ORDER_PATH : FRX_INVOICE_PATH);
                                                                                    fastReport.RegisterData(masterDataTable, "master");
                                                                                    fastReport.RegisterData(detailDataTable, "detail");
                                                                                    fastReport.RegisterData(paymentsDataTable, "payments");
                                                                                    fastReport.RegisterData(tenantDataTable, "tenant");
                                                                                    fastReport.RegisterData(parkGuestsDataTable, "parkguests");
                                                                                    // Only the invoice template has invoice data
                                                                                    // sources, so those three tables are registered only
                                                                                    // for type -1.
                                                                                    if (type == -1)
                                                                                    {
                                                                                        fastReport.RegisterData(invoiceDataTable, "invoice");
                                                                                        fastReport.RegisterData(invoiceLineDataTable, "invoice_detail");
                                                                                        fastReport.RegisterData(invoiceLineVatDataTable, "invoice_vatgroup");
                                                                                    }
                                                                                    fastReport.AutoFillDataSet = true;
                                                                                    fastReport.Prepare();

                                                                                    // Text mode exports the prepared report as plain
                                                                                    // text into memory and hands it to TextExportPrint
                                                                                    // under the fixed document name; this path does not
                                                                                    // split pages among several printers.
                                                                                    if (DOSPRINT == "DOSPRINT" | kopyaMi)
                                                                                    {
                                                                                        var dosStream = new MemoryStream();
                                                                                        dosStream.Position = 0;
                                                                                        dosStream.Flush();
                                                                                        TextExport dosExport = new TextExport();
                                                                                        fastReport.Export(dosExport, dosStream);
                                                                                        log("DOS PRINT MemoryStream hazır");
                                                                                        TextExportPrint.PrintStream(printer, "ADISYON FIS", 1, dosStream);
                                                                                        dosStream.Close();
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // With extra check printers, pages are dealt
                                                                                        // round-robin over the comma list: with "P1,P2" and
                                                                                        // three pages, page 1 goes to P1, page 2 to P2, and
                                                                                        // page 3 to P1.
                                                                                        if (!string.IsNullOrEmpty((string)check[0]["CHECKOTHERPRINTERS"]) && type == 0)
                                                                                        {
                                                                                            fastReport.PrintSettings.ShowDialog = false;
                                                                                            fastReport.PrintSettings.PageRange = PageRange.PageNumbers;
                                                                                            List<string> results = new List<string>();
                                                                                            int loop = 0;
                                                                                            int count = fastReport.PreparedPages.Count;
                                                                                            results = printer.Split(',').ToList();
                                                                                            int printerCount = results.Count;
                                                                                            for (int i = 0; i < count; i++)
                                                                                            {
                                                                                                loop = (i % printerCount);
                                                                                                printer = results[loop];
                                                                                                fastReport.PrintSettings.Printer = printer;
                                                                                                fastReport.PrintSettings.PageNumbers = (i + 1).ToString();
                                                                                                fastReport.PrintPrepared();
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            fastReport.PrintSettings.Printer = printer;
                                                                                            fastReport.PrintSettings.ShowDialog = false;
                                                                                            fastReport.Print();
                                                                                        }
                                                                                    }
                                                                                    // Reached only after output was sent without an
                                                                                    // exception for this type.
                                                                                    printed = true;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        log(e?.Message);
                                    }
                                    if (printed)
                                    {
                                        markAsPrinted(loginToken, (string)check[0][C_FISCOUNTER]);
                                        log("Printed ID:" + (string)check[0][C_FISCOUNTER]);
                                    }
                                }
                                catch (Exception e)
                                {
                                    log(e?.Message);

                                }
                            }
                        }

                        // Runs after every check in the response has been processed; in WebSocket
                        // mode, further fetches wait for the next notification.
                        PRINTINGINPROGRESS = false;

                        if (WebSocketActive)
                        {
                            SearchPrint = false;
                        }
                    }


                    // Uses the current wall-clock second, so a ping happens only when a DoSync
                    // call lands on second 0 or 30. A failed ping triggers a direct reconnect.
                    int now = DateTime.Now.Second;
                    if (WebSocketActive && ws != null && now % 30 == 0)
                    {
                        if (!ws.Ping())
                        {
                            ws.Connect();
                        }
                        else
                        {
                            log("Web Socket Ping...");
                        }
                    }

                    // Removes the response that was peeked, which lets the poller fetch again;
                    // items stays null when printing was skipped, so the queue is left untouched
                    // in that case.
                    if (items != null) itemsQueue.TryDequeue(out items);

                }
            }

        }

        /// <summary>
        /// Loads the cloud-printer-enabled, non-deleted, non-disabled departments into departments
        /// and rebuilds ServiceDepIDS from those with PRINTERSERVICEACTIVE true. Any error is
        /// logged and the previous department list is kept.
        /// </summary>
        public void cacheDepartments()
        {
            try
            {
                // Raw JSON request with the login token spliced in; it asks for up to 9999 rows,
                // which in effect covers all departments in one page.
                var bodyString = @"{
                ""Action"":""Select"",
                ""Select"":[""ID"",""DEPCODE"",""DEPARTMENTNAME"",""CODE"",""POSCHECKPRINTER"",""POSORDERPRINTER1"",""POSORDERPRINTER2"",""POSORDERPRINTER3"",""POSORDERPRINTER4"",""POSORDERPRINTER5"",""POSORDERPRINTER6"",""POSORDERPRINTER7"",""POSORDERPRINTER8"",""POSORDERPRINTER9"",""POSINVOICEPRINTER"",""PRINTERSERVICEACTIVE"",""POSCHECKOTHERPRINTERS""],
                ""Object"":""HOTEL_DEPARTMENT"",
                ""Where"": [
                    { ""Column"":""CLOUDPRINTERACTIVE"", ""Operator"":""="" , ""Value"": 1 }, 
                    {""Column"":""ISDELETED"", ""Operator"":""="" , ""Value"": 0, ""IsNull"":0 },
                    {""Column"":""ISDISABLED"", ""Operator"":""="" , ""Value"": 0, ""IsNull"":0 }
                ],
                ""Paging"":{""Current"":1,""ItemsPerPage"":9999},
                ""LoginToken"":""" + loginToken + @"""}";
                var departmentsString = post(bodyString, "/Select/HOTEL_DEPARTMENT");

                // Rejects replies that are not JSON, such as an empty string after a timeout,
                // before parsing.
                if (!departmentsString.Trim().StartsWith("{") && !departmentsString.Trim().StartsWith("["))
                {
                    throw new InvalidDataException("*Invalid JSON format*");
                }

                var departmentsResult = JObject.Parse(departmentsString);
                if (departmentsResult == null)
                {
                    return;
                }

                if (departmentsResult.Count == 0)
                {
                    return;
                }

                // The department rows are the first result set of the reply.
                departments = (JArray)departmentsResult["ResultSets"][0];

                var departmentsCount = departments.Count();
                log(departmentsCount + " departments loaded");
            }
            catch (Exception e)
            {
                log("GetDepartments > " + e.Message);
            }

            // ServiceDepIDS is rebuilt only when some departments are loaded; each active ID is
            // followed by a comma, so two active departments 3 and 7 give "3,7,".
            if (departments != null)
            {
                if (departments.Count() > 0)
                {
                    ServiceDepIDS = "";
                    for (int i = 0; i < departments.Count(); i++)
                    {
                        log((string)departments[i]["DEPARTMENTNAME"] + " > " + (string)departments[i]["PRINTERSERVICEACTIVE"]);
                        if (!string.IsNullOrEmpty((string)departments[i]["PRINTERSERVICEACTIVE"]) && (bool)departments[i]["PRINTERSERVICEACTIVE"])
                            ServiceDepIDS += (string)departments[i]["ID"] + ",";
                    }
                }

            }

        }

        /// <summary>
        /// Entry point for each sync tick: it initializes until initService succeeds, runs one
        /// print pass, and returns the accumulated log text.
        /// </summary>
        public string DoSync()
        {
            if (!initCompleted) initService();

            timerElapsed();

            return logs;
        }

        public string GetLogs()
        {
            return logs;
        }

        public void ResetLogs()
        {
            logs = "";
        }

        private string logs;
        /// <summary>
        /// Appends a line stamped with the time to the in-memory log and rewrites the whole log
        /// file next to the assembly after every call. The log is emptied when it passes 100000
        /// characters.
        /// </summary>
        public void log(string log)
        {
            if ((logs ?? "").Length > 100000) logs = "";
            if (logs == null) logs = "";
            var timedLog = "(" + DateTime.Now.ToString("HH:mm:ss") + ") " + log;
            // A message equal to the end of the log replaces the last line instead of adding one,
            // so a repeated message only refreshes its timestamp, as with the poller's searching
            // line every 100 ms.
            if (logs.EndsWith(log))
            {
                var logsList = logs.Split('\n');
                logsList[logsList.Length - 1] = timedLog;
                logs = string.Join("\n", logsList);
            }
            else
            {
                logs += "\n" + timedLog;
            }
            try
            {
                // The file write is best-effort; a failure to write it does not stop logging.
                var logPath = Assembly.GetExecutingAssembly().Location + ".log.txt";
                File.WriteAllText(logPath, logs);
            }
            catch { }
            if (!string.IsNullOrEmpty(log)) Console.WriteLine(log);
        }

        /// <summary>
        /// Downloads the template named by the file part of path, first from the hotel-specific
        /// report folder and then from the shared one. Returns false when both downloads fail.
        /// </summary>
        public bool ResetFrx(string path)
        {
            string frxText = null;

            var pieces = path.Replace('\\', '/').Split('/');
            var fileName = pieces.Last();

            using (WebClient client = new WebClient())
            {
                try
                {
                    frxText = client.DownloadString("https://report.vallalix.example/Reports/" + Instance.hotelid + "/" + fileName);
                }
                catch
                {
                    try
                    {
                        frxText = client.DownloadString("https://report.vallalix.example/Reports/" + fileName);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            if (frxText != null)
            {
                // An existing file is kept by renaming it with a timestamp inserted before the
                // extension, as in PosInvoiceyyyyMMddHHmm.frx, before the new text is written.
                if (File.Exists(path)) File.Move(path, path.Insert(path.LastIndexOf('.'), DateTime.Now.ToString("yyyyMMddHHmm")));
                File.WriteAllText(path, frxText);
                return true;
            }
            return false;

        }

        /// <summary>
        /// Tells the server the check with this counter has been printed, so later job lists leave
        /// it out; the counter is inserted into the JSON unquoted.
        /// </summary>
        private void markAsPrinted(string loginToken, string checkid)
        {

            post(@"{
                ""Action"":""Execute"",
                ""Object"":""SP_EASYPOS_PRINTDONE"",
                ""Parameters"":{ ""FISCOUNTER"":" + checkid + @" },
                ""LoginToken"":""" + loginToken + @"""
            }", "/Execute/SP_EASYPOS_PRINTDONE");
        }

        /// <summary>
        /// Sends a JSON POST to the endpoint plus the given suffix and returns the body as text. It
        /// returns "" on timeout and the error body for other HTTP errors with a response. Job-list
        /// replies also update xNotifyTime from their header.
        /// </summary>
        public string post(string requestBody, string urlPostFix)
        {
            string responseString = null;

            // These ServicePointManager settings are process-wide and are reapplied on every HTTPS
            // call.
            if (ENDPOINTURL.StartsWith("https"))
            {
                // Need to be called before any other usage of the ServicePointManager 
                ServicePointManager.Expect100Continue = true;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // This is allows parallel requests. Take care to not run out of sockets! :-(
                ServicePointManager.DefaultConnectionLimit = 9999;
            }

            HttpWebRequest httpPostRequest = (HttpWebRequest)WebRequest.Create(ENDPOINTURL + urlPostFix);
            // The Host header is the endpoint without its scheme or path.
            httpPostRequest.Host = ENDPOINTURL.Replace("https://", "").Replace("http://", "").Split('/')[0];
            httpPostRequest.AutomaticDecompression = DecompressionMethods.GZip;
            httpPostRequest.AllowAutoRedirect = true;
            httpPostRequest.MaximumAutomaticRedirections = int.MaxValue;
            httpPostRequest.Method = "POST";
            httpPostRequest.ContentType = "application/json";
            httpPostRequest.Accept = "application/json";
            // Both the connect and the read/write waits use Program.TIMEOUT, and a timeout comes
            // back as an empty string instead of an exception.
            httpPostRequest.Timeout = Program.TIMEOUT;
            httpPostRequest.ReadWriteTimeout = Program.TIMEOUT;
            httpPostRequest.KeepAlive = false;
            var origin = "https://" + hotelid + ".cloudprinter.vallalix.example";
            httpPostRequest.Headers["Origin"] = origin;
            httpPostRequest.Referer = origin;
            httpPostRequest.UserAgent = "CloudPrinter/" + Program.EXEVERSION;

            byte[] bytes;

            // A null body sends the POST with no content.
            if (requestBody != null)
            {
                bytes = Encoding.UTF8.GetBytes(requestBody);
                using (Stream requestStream = httpPostRequest.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Close();
                }
            }

            string xNotifyResponse = null;
            try
            {

                using (HttpWebResponse postResponse = (HttpWebResponse)httpPostRequest.GetResponse())
                {
                    xNotifyResponse = postResponse.Headers["x-notifytime"];
                    using (StreamReader reader = new StreamReader(postResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseString = reader.ReadToEnd();
                    }
                    postResponse.Close();
                }
            }
            catch (WebException webEx)
            {
                // HTTP error statuses arrive as WebException; their body is still read and
                // returned so callers can log it.
                using (HttpWebResponse httpResponse = (HttpWebResponse)webEx?.Response)
                {
                    if (webEx?.Status == WebExceptionStatus.Timeout)
                    {
                        return "";
                    }
                    else if (httpResponse != null)
                    {
                        xNotifyResponse = httpResponse.Headers["x-notifytime"];
                        // A 401 resets LastLogin so the next login call re-authenticates, and
                        // waits five seconds before the error body is returned.
                        if (httpResponse?.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            LastLogin = DateTime.Parse("2000-01-01");
                            Thread.Sleep(5000);
                        }
                        if(httpResponse.ResponseUri.ToString().Contains("/Login") && httpResponse?.StatusCode == HttpStatusCode.Forbidden)
                        {
                            log("403 Forbidden");
                            if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0) Thread.ResetAbort();
                        }
                        using (Stream data = httpResponse.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            responseString = reader.ReadToEnd();
                        }
                        httpResponse.Close();
                    }
                }
            }

            httpPostRequest.Abort();

            // Only job-list replies update the notify time, moved 1 ms past the header value, so a
            // header time ending in 12:00:00.000 is stored as 12:00:00.001.
            if (urlPostFix == PRINTLISTPOSTFIX && !string.IsNullOrEmpty(xNotifyResponse))
            {
                DateTime xNotifyResponseDatetime = DateTime.Parse(xNotifyResponse);
                xNotifyResponseDatetime = xNotifyResponseDatetime.AddMilliseconds(1);
                xNotifyTime =  xNotifyResponseDatetime.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }

            return responseString;
        }


        /// <summary>
        /// Date of the last successful login; the old default makes the first call always log in.
        /// </summary>
        DateTime LastLogin = DateTime.Parse("2000-01-01");
        /// <summary>
        /// Logs in at most once per UTC calendar day and returns true from the cache otherwise. On
        /// success it stores the token, tenancy, hotel id and POS version and may switch column
        /// names. On failure it disables printing and asks the program to stop.
        /// </summary>
        private bool login()
        {
            if (DateTime.UtcNow.Date == LastLogin.Date) return true;

            var loginBody = new JObject();
            loginBody["Action"] = "Login";
            loginBody["Tenant"] = tenantText;
            loginBody["Usercode"] = userText;
            loginBody["Password"] = passwordText;
            var loginString = post(loginBody.ToString(), "/Login");
            JObject loginResult = null;
            try
            {
                loginResult = JObject.Parse(loginString);
            }
            catch { }

            if (loginResult != null && (bool?)loginResult["Success"] == true)
            {
                LastLogin = DateTime.UtcNow;
                tenancyObject = (JObject)loginResult?["Tenancy"];
                POSVERSION = (string)tenancyObject?["POSVERSION"];
                loginToken = (string)loginResult["LoginToken"];
                // The hotel id is read from the tenancy field whose name the reply gives in
                // TenantColumn; post uses it to build the Origin header.
                hotelid = (int)loginResult["Tenancy"][(string)loginResult["TenantColumn"]];
                if (FirstLogin)
                {
                    log("Pos version: " + (POSVERSION ?? "null"));
                    var checkPrinterType = (byte?)tenancyObject?["POS_CHECKPRINTER_TYPE"];
                    log("Pos Check Printer:" + (checkPrinterType == 3 ? "A43C" : checkPrinterType == 2 ? "Slip" : "Roll"));
                    FRX_CHECK_PATH =
                        checkPrinterType == 3 ? FRX_CHECK_A43C_PATH : checkPrinterType == 2 ? FRX_CHECK_SLIP_PATH : FRX_CHECK_ROLL_PATH;
                    FirstLogin = false;
                }

                // Servers whose POS version ends in "3.2" use English column names; every C_
                // constant is switched before timerElapsed reads job rows.
                if (POSVERSION?.EndsWith("3.2") ?? false)
                {
                    C_ADET = "QUANTITY";
                    C_COUNTER = "ID";
                    C_DEPKODU = "DEPCODE";
                    C_DIRTY = "DIRTY";
                    C_FATURAKES = "INVOICEREQUIRED";
                    C_FISCOUNTER = "CHECKID";
                    C_GONDERILDI = "ISSENT";
                    C_HYERI = "PRODUCT_PREPAREPLACE";
                }
                return true;
            }
            else
            {
                // A failed login stops both the poller and printing through Enabled and sets
                // Program.stopProgram; LastLogin is cleared so any later call tries again.
                Enabled = false;
                Program.stopProgram = true;
                LastLogin = DateTime.Parse("2000-01-01");
                log("Login failed because credentials was wrong !!!!!!!!!!");
                log(loginString ?? "null");
                return false;
            }

        }

        private static readonly string PRINTLISTPOSTFIX = "/Execute/SP_EASYPOS_PRINTLIST";

        /// <summary>
        /// Fetches the raw job list, sending the installed printer names and the program version.
        /// It returns "[]" when printing has been disabled or no body came back; a timeout comes
        /// back as "".
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private string getItems()
        {
            var bodyObj = new JObject();
            bodyObj["Action"] = "Execute";
            bodyObj["Object"] = "SP_EASYPOS_PRINTLIST";
            bodyObj["LoginToken"] = loginToken;
            if ((xNotifyTime ?? "").Length < 5) xNotifyTime = "1900-01-01";
            bodyObj["Parameters"] = new JObject();
            bodyObj["Parameters"]["EXEVERSION"] = Program.EXEVERSION;
            bodyObj["Parameters"]["PRINTERS"] = printersJArray;
            bodyObj["Parameters"]["WEBSOCKET"] = "1";
            var result = post(bodyObj.ToString(), PRINTLISTPOSTFIX);
            if (!Enabled || result == null) return "[]";
            return result;
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of text with DES and returns Base64; Decrypt reverses it, and
        /// both use the shared key and IV.
        /// </summary>
        public static string Encrypt(string text)
        {
            using (DES desCSP = DES.Create())
            {
                using (ICryptoTransform desEncrypt = desCSP.CreateEncryptor(key, iv))
                {
                    byte[] buffer = Encoding.Unicode.GetBytes(text);
                    return Convert.ToBase64String(desEncrypt.TransformFinalBlock(buffer, 0, buffer.Length));
                }
            }
        }

        public static string Decrypt(string text)
        {
            using (DES desCSP = DES.Create())
            {
                using (ICryptoTransform desEncrypt = desCSP.CreateDecryptor(key, iv))
                {
                    byte[] buffer = Convert.FromBase64String(text);
                    return Encoding.Unicode.GetString(desEncrypt.TransformFinalBlock(buffer, 0, buffer.Length));
                }
            }
        }

        /// <summary>
        /// Opens the notification socket for the active departments. ServiceDepIDS must be filled
        /// first, and the field itself is rewritten into query form. With no active departments, it
        /// only logs and no socket is created.
        /// </summary>
        public void wsConnect()
        {
            if (string.IsNullOrEmpty(ServiceDepIDS))
            {
                log("Taranacak departman yok. Departman tanımlarından Printer Servis Aktif işaretleyiniz.");
            }
            else
            {
                log(ServiceDepIDS + " Id li departmanlar taranacak...");

                // Turns "3,7," into "3&deps=7&deps=", so the URL carries one deps parameter per
                // department, with an empty final one.
                ServiceDepIDS = ServiceDepIDS.Replace(",", "&deps=");

                ws = new WebSocket("wss://posws.svc.zentatorweb.example/"
                + "check-notification?hotelid=" + tenantText + "&deps=" + ServiceDepIDS, new string[0]);
                // The socket is limited to TLS 1.2, and the handlers are attached before Connect
                // so the open event is not missed.
                ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;

                ws.OnMessage += Ws_OnMessage;
                ws.OnClose += Ws_OnClose;
                ws.OnOpen += Ws_OnOpen;

                ws.Connect();

                log("Web Socket Başlıyor.");

                if (ws.IsAlive)
                {
                    log("Web Socket Bağlandı.");
                }
            }
        }

        /// <summary>
        /// Closes the socket without triggering the automatic reconnect in Ws_OnClose; shutDownWS
        /// is set only while Close runs.
        /// </summary>
        public void wsClose()
        {
            if (ws == null) return;

            shutDownWS = true;

            log("WS bağlantı kapanıyor..");
            ws.Close();
            shutDownWS = false;
        }

        void Ws_OnOpen(object sender, EventArgs e)
        {
            log("WS bağlantı Açıldı");
        }

        /// <summary>
        /// Reconnects right away after any close that wsClose did not start.
        /// </summary>
        void Ws_OnClose(object sender, CloseEventArgs e)
        {
            log("WS bağlantı kapandı");
            if (!shutDownWS)
            {
                ws.Connect();
            }
        }

        /// <summary>
        /// Turns a notification into a fetch request. PRINTCHECK true, or a non-empty DATA.DETAILS
        /// list, sets SearchPrint, and the poller thread then fetches and queues the job list.
        /// </summary>
        void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            JObject wsObject = JObject.Parse(e.Data);

            if (wsObject == null)
            {
                log("WS Data boş geldi.");
            }
            else
            {
                if ((bool)wsObject["req"]["PRINTCHECK"])
                {
                    log("CHECK YAZDIRILACAK");
                    SearchPrint = true;
                }
                else
                {
                    JArray wssDetails = (JArray)wsObject["req"]["DATA"]["DETAILS"];
                    if (wssDetails != null && wssDetails.Count() > 0)
                    {
                        log("SİPARİŞ YAZDIRILACAK");
                        SearchPrint = true;
                    }
                }
            }
        }



    }
}
