/*
 * Drives CloudPrinter.exe end to end, one behaviour per test. Each test builds print-list data
 * with Data and OneCheck, starts a CloudRun and checks the program's console output, the PRINTDONE
 * lines the server writes for each check it marks, and the last job on the department's CUPS
 * queues. A PrintList holds four result sets: the checks, their detail rows matched on FISCOUNTER,
 * a third set every test leaves empty, and a last set that can carry a release row.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static CloudPrinter.Tests.CloudRun;

namespace CloudPrinter.Tests
{
    // One test a job, each through CloudPrinter.exe and the cloud stand-in.
    public class JobTests
    {
        const string NoChecks = "[[],[],[],[]]";

        // Check 5 of department 1 with a detail line; fields given here replace the defaults.
        internal static string OneCheck(string fields = "", string details = "{'FISCOUNTER':5,'PRODUCTNAME':'Coffee','ADET':2,'LINE_NET_TOTAL':5.5}", string lastSet = "[]") =>
            "[[{'FISCOUNTER':5,'DEPID':1,'DIRTY':0,'DOSMODE':false" + fields + "}],[" + details + "],[]," + lastSet + "]";

        [Fact]
        public void Start_CopiesSharedCredentialsThenRemembersThemEncrypted()
        {
            // The shared file sits in the ALLUSERSPROFILE folder with DOSPRINT as a fifth line,
            // and the working folder has no Credentials.txt.
            using (var run = new CloudRun(Data(NoChecks)))
            {
                var allUsers = Directory.CreateDirectory(Path.Combine(run.Folder, "allusers")).FullName;
                var workingFolder = Directory.CreateDirectory(Path.Combine(run.Folder, "cwd")).FullName;
                File.WriteAllText(Path.Combine(allUsers, "Credentials.txt"), Credentials + "DOSPRINT\n");
                run.StartProgram(null, workingFolder, allUsers);
                Assert.True(run.Logged("Login credentials will be remembered.."));
                Assert.Contains("****DOSPRINT Aktif****", run.Output);

                // The remembered file is written beside the exe in UTF-16. Tenant and user are
                // kept as they were, the password line becomes text that starts with © and no
                // longer holds the password, and the URL and DOSPRINT follow.
                var lines = File.ReadAllText(Path.Combine(run.Folder, "Credentials.txt"), Encoding.Unicode).Split('\n');
                Assert.Equal(new[] { "demo", "admin" }, new[] { lines[0], lines[1] });
                Assert.StartsWith("©", lines[2]);
                Assert.DoesNotContain("secret", lines[2]);
                Assert.Equal(new[] { "http://127.0.0.1:5000", "DOSPRINT" }, new[] { lines[3], lines[4] });

                // This start has no file in the working folder and no ALLUSERSPROFILE, so a second
                // successful login shows that the file beside the exe is read.
                run.StartProgram(null, workingFolder);
                Assert.True(run.Logged("Login credentials will be remembered.."));
            }
        }

        [Fact]
        public void Login_TakesTheCheckTemplateFromThePrinterType()
        {
            // Printer type 2 in the tenancy selects the slip template, which prints SLIP CHECK on
            // the department's check printer, Cashier.
            using (var run = new CloudRun(Data(OneCheck(), "{'POSVERSION':'4.1','POS_CHECKPRINTER_TYPE':2}")))
            {
                run.StartProgram();
                Assert.True(run.Logged("Pos Check Printer:Slip"));
                Assert.Contains("SLIP CHECK 5", run.Printed("Cashier", "SLIP CHECK 5"));
            }
        }

        [Fact]
        public void Templates_MissingOnesAreDownloadedHotelsFirst()
        {
            // Two templates are removed from beside the exe. The report folder holds a hotel-7
            // PosOrderRoll, a shared PosOrderRoll and only a shared PosInvoice. Because Data sets
            // HOTELID 7, the hotel file must win for PosOrderRoll, the shared file fills
            // PosInvoice, and the untouched PosCheckRoll is skipped.
            using (var run = new CloudRun(Data(NoChecks)))
            {
                File.Delete(Path.Combine(run.Folder, "PosOrderRoll.frx"));
                File.Delete(Path.Combine(run.Folder, "PosInvoice.frx"));
                Directory.CreateDirectory(Path.Combine(run.Reports, "7"));
                File.WriteAllText(Path.Combine(run.Reports, "7", "PosOrderRoll.frx"), "<Report>hotel 7</Report>");
                File.WriteAllText(Path.Combine(run.Reports, "PosOrderRoll.frx"), "<Report>shared</Report>");
                File.WriteAllText(Path.Combine(run.Reports, "PosInvoice.frx"), "<Report>shared invoice</Report>");
                run.StartProgram();
                Assert.True(Until(() => Holds(run, "PosInvoice.frx", "<Report>shared invoice</Report>") && Holds(run, "PosOrderRoll.frx", "<Report>hotel 7</Report>")));
                Assert.Contains("PosCheckRoll.frx already exists so download skipped", run.Output);
            }
        }

        static bool Holds(CloudRun run, string file, string text) =>
            File.Exists(Path.Combine(run.Folder, file)) && File.ReadAllText(Path.Combine(run.Folder, file)) == text;

        [Fact]
        public void Departments_LoadsCloudPrinterOnesAndRemembersServiceIds()
        {
            // IDs 1 and 3 have CLOUDPRINTERACTIVE 1, which gives "2 departments loaded". Of the
            // three, only ID 1 has PRINTERSERVICEACTIVE true as well, so the sixth Credentials.txt
            // line must read 1 with a trailing comma.
            var departments = "[{'ID':1,'PRINTERSERVICEACTIVE':true,'CLOUDPRINTERACTIVE':1,'POSCHECKPRINTER':'Cashier'},"
                + "{'ID':2,'PRINTERSERVICEACTIVE':true,'CLOUDPRINTERACTIVE':0},{'ID':3,'PRINTERSERVICEACTIVE':false,'CLOUDPRINTERACTIVE':1}]";
            using (var run = new CloudRun(Data(NoChecks, departments: departments)))
            {
                run.StartProgram();
                Assert.True(run.Logged("Login credentials will be remembered.."));
                Assert.Contains("2 departments loaded", run.Output);
                Assert.Equal("1,", File.ReadAllText(Path.Combine(run.Folder, "Credentials.txt"), Encoding.Unicode).Split('\n')[5]);
            }
        }

        [Fact]
        public void Socket_NotifiesChecksAndReconnectsWhenClosed()
        {
            using (var run = new CloudRun(Data(OneCheck())))
            {
                // The fourth line is empty, so no server URL is given. Check 5 has DIRTY 0, so the
                // server's socket message carries PRINTCHECK true. Restarting the server drops the
                // socket, and the program must log a second connection.
                run.StartProgram("demo\nadmin\nsecret\n\n");
                Assert.True(run.Logged("Printed ID:5"));
                Assert.Contains("CHECK YAZDIRILACAK", run.Output);
                Assert.Contains("PRINTDONE 5", run.ServerOutput);

                run.StopServer();
                run.StartServer();
                Assert.True(Until(() => run.Count("WS bağlantı Açıldı") >= 2));
            }
        }

        [Fact]
        public void Polling_QueuesAListOnce()
        {
            // DEPID 99 matches no department. The server keeps returning the check because it is
            // never marked, yet the skip must be logged once across several logged searches.
            using (var run = new CloudRun(Data("[[{'FISCOUNTER':5,'DEPID':99,'DIRTY':0,'DOSMODE':false}],[],[],[]]")))
            {
                run.StartProgram();
                Assert.True(run.Logged("5 records department could not be found, therefore it was skipped"));
                Thread.Sleep(3000);
                Assert.Equal(1, run.Count("records department could not be found"));
                Assert.True(run.Count("Searching for print jobs...*") > 2);
            }
        }

        [Fact]
        public void Checks_PrintOnTheirPrinterAndPagesGoRoundTheOthers()
        {
            // Check 5 names Bar as its check printer, and check 6 keeps Cashier but lists Kitchen
            // among its other printers. With a two-page template, both pages of check 5 go to Bar,
            // page one of check 6 to Cashier, and page two of check 6 to Kitchen.
            var checks = "[[{'FISCOUNTER':5,'DEPID':1,'DIRTY':0,'DOSMODE':false,'CHECKPRINTER_SPOOLERNAME':'Bar'},"
                + "{'FISCOUNTER':6,'DEPID':1,'DIRTY':0,'DOSMODE':false,'CHECKOTHERPRINTERS':'Kitchen'}],"
                + "[{'FISCOUNTER':5,'PRODUCTNAME':'Tea','ADET':1},{'FISCOUNTER':6,'PRODUCTNAME':'Tea','ADET':1}],[],[]]";
            using (var run = new CloudRun(Data(checks)))
            {
                // Prepare fills [master.FISCOUNTER] from the table registered as master, so each
                // page line carries the check number.
                File.WriteAllText(Path.Combine(run.Folder, "PosCheckRoll.frx"), "<Report><ReportPage><DataBand><TextObject Text=\"PAGE ONE [master.FISCOUNTER]\"/></DataBand></ReportPage>"
                    + "<ReportPage><DataBand><TextObject Text=\"PAGE TWO [master.FISCOUNTER]\"/></DataBand></ReportPage></Report>");
                run.StartProgram();
                Assert.True(run.Logged("Printed ID:6"));
                Assert.Contains("Printed ID:5", run.Output);
                Assert.Contains("PRINTDONE 6", run.ServerOutput);
                Assert.Contains("PAGE TWO 5", run.Printed("Bar", "PAGE ONE 5"));
                Assert.DoesNotContain("PAGE TWO", run.Printed("Cashier", "PAGE ONE 6"));
                Assert.DoesNotContain("PAGE ONE", run.Printed("Kitchen", "PAGE TWO 6"));
            }
        }

        [Fact]
        public void Orders_GoToEachPreparePlacesPrinterUnsentLinesOnly()
        {
            // DIRTY 1 makes this an order job. Soup (HYERI 1) and Salad (12) must reach Kitchen,
            // and Beer (2) must reach Bar without Soup. Bread, which has GONDERILDI true, is left
            // off, and the Cashier queue gets nothing.
            var details = "{'FISCOUNTER':5,'PRODUCTNAME':'Soup','ADET':1,'HYERI':'1'},{'FISCOUNTER':5,'PRODUCTNAME':'Beer','ADET':2,'HYERI':'2'},"
                + "{'FISCOUNTER':5,'PRODUCTNAME':'Bread','ADET':1,'HYERI':'1','GONDERILDI':true},{'FISCOUNTER':5,'PRODUCTNAME':'Salad','ADET':1,'HYERI':'12'}";
            using (var run = new CloudRun(Data(OneCheck(",'DIRTY':1", details))))
            {
                run.StartProgram();
                Assert.True(run.Logged("Printed ID:5"));
                var kitchen = run.Printed("Kitchen", "Salad");
                Assert.Contains("Soup", kitchen);
                Assert.DoesNotContain("Bread", kitchen);
                Assert.DoesNotContain("Soup", run.Printed("Bar", "Beer"));
                Assert.False(File.Exists("/var/tmp/printers/Cashier.ps"));
            }
        }

        [Fact]
        public void Invoices_PrintTheInvoiceData()
        {
            // FATURAKES is true, and the invoice, its lines and its VAT groups are given as JSON
            // strings. The Invoice queue must show all three filled in.
            var invoice = ",'DIRTY':1,'FATURAKES':true,'JSON_INVOICE':'[{\"INVOICENO\":\"A-1\",\"CUSTOMERNAME\":\"ACME\"}]',"
                + "'JSON_INVOICELINE':'[{\"PRODUCTNAME\":\"Pizza\",\"QUANTITY\":1,\"TOTAL\":12.5}]','JSON_INVOICEVATGROUP':'[{\"VATRATE\":10,\"VATTOTAL\":1.14}]'";
            using (var run = new CloudRun(Data(OneCheck(invoice))))
            {
                run.StartProgram();
                var printed = run.Printed("Invoice", "VAT 10 1.14");
                Assert.Contains("INVOICE A-1 ACME CHECK 5", printed);
                Assert.Contains("1 Pizza 12.5", printed);
                Assert.True(run.Logged("Printed ID:5"));
            }
        }

        [Fact]
        public void CustomText_IsPrintedAsItIsOnceOnTheCheckPrinter()
        {
            // The backslash-n pairs become newlines when the data is parsed, making the text 81
            // lines long. Waiting for the last line makes sure none was cut off.
            var text = "Happy hour at six" + string.Concat(Enumerable.Range(1, 80).Select(i => "\\nNotice line " + i));
            using (var run = new CloudRun(Data(OneCheck(",'CUSTOMPRINTTEXT':'" + text + "'"))))
            {
                run.StartProgram();
                var printed = run.Printed("Cashier", "Notice line 80");
                Assert.Contains("Happy hour at six", printed);
                Assert.Contains("Notice line 80", printed);
                Assert.True(Until(() => run.ServerOutput.Contains("PRINTDONE 5")));
                // Three more seconds of polling must not mark the check a second time, and no
                // order may go to Kitchen.
                Thread.Sleep(3000);
                Assert.Single(Regex.Matches(run.ServerOutput, "PRINTDONE 5"));
                Assert.False(File.Exists("/var/tmp/printers/Kitchen.ps"));
            }
        }

        [Fact]
        public void DosText_ACheckInDosModeIsPrintedAsText()
        {
            using (var run = new CloudRun(Data(OneCheck(",'DOSMODE':true"))))
            {
                run.StartProgram();
                Assert.True(run.Logged("Printed ID:5"));
                Assert.Contains("DOS PRINT MemoryStream hazır", run.Output);
                Assert.Contains("2 Coffee 5.5", run.Printed("Cashier", "CHECK 5"));
            }
        }

        [Fact]
        public void Release_ANewerReleaseEndsTheProgramWithCode1()
        {
            // A release row dated far ahead, placed in the last result set, must end the program
            // with exit code 1 before any check is marked.
            using (var run = new CloudRun(Data(OneCheck(lastSet: "[{'RELEASEDATE':'2099-01-01T00:00:00'}]"))))
            {
                run.StartProgram();
                Assert.Equal(1, run.WaitForExit());
                Assert.DoesNotContain("PRINTDONE", run.ServerOutput);
            }
        }

        [Fact]
        public void Logs_GoToTheLogFileBesideTheExe()
        {
            // The log sits beside the exe and is named after it, and each line starts with the
            // time in parentheses.
            using (var run = new CloudRun(Data(NoChecks)))
            {
                run.StartProgram();
                Assert.True(run.Logged("1 departments loaded"));
                Assert.Matches(@"\n\(\d\d:\d\d:\d\d\) 1 departments loaded", File.ReadAllText(Path.Combine(run.Folder, "CloudPrinter.exe.log.txt")));
            }
        }

        [Fact]
        public void Warnings_NoPrinterOrNoDepartmentPrinterInstalled()
        {
            using (var run = new CloudRun(Data(NoChecks)))
            {
                // CUPS_SERVER points at port 1 on loopback, where the program finds no printers at
                // all.
                run.StartProgram(cupsServer: "127.0.0.1:1");
                Assert.True(run.Logged("No connected printers were found, please check your computer"));
            }
            // Here printers are listed, but the department's check printer, Nowhere, is not one of
            // them.
            using (var run = new CloudRun(Data(NoChecks, departments: "[{'ID':1,'POSCHECKPRINTER':'Nowhere','CLOUDPRINTERACTIVE':1}]")))
            {
                run.StartProgram();
                Assert.True(run.Logged("Department printers are not defined in your computer"));
            }
        }
    }
}
