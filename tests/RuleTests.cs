/*
 * Covers the rules the job tests lean on: a failed login, the column names of POS version 3.2,
 * checks that must not be marked, the DOSPRINT setting, and a department with the printer service
 * off. Each test runs through a fresh CloudRun and reads the console, queue and PRINTDONE output.
 */
using System.IO;
using System.Threading;
using Xunit;
using static CloudPrinter.Tests.CloudRun;
using static CloudPrinter.Tests.JobTests;

namespace CloudPrinter.Tests
{
    // The rules and error paths the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void Login_WrongPasswordEndsTheProgramAndKeepsTheFile()
        {
            using (var run = new CloudRun(Data(OneCheck())))
            {
                // Any exit code passes. The file must stay exactly as written and in plain text,
                // unlike after a successful login.
                var credentials = Credentials.Replace("secret", "wrong");
                run.StartProgram(credentials);
                Assert.NotNull(run.WaitForExit());
                Assert.Contains("Login failed because credentials was wrong", run.Output);
                Assert.Equal(credentials, File.ReadAllText(Path.Combine(run.Folder, "Credentials.txt")));
            }
        }

        [Fact]
        public void Login_PosVersion32UsesItsColumnNames()
        {
            // With POSVERSION ending in 3.2, the server keys checks on CHECKID, and rows use
            // QUANTITY, PRODUCT_PREPAREPLACE and ISSENT. The server reads the done id from the
            // FISCOUNTER parameter, so PRINTDONE 9 shows that the program sends the CHECKID value
            // under that name.
            var printList = "[[{'CHECKID':9,'DEPID':1,'DIRTY':1,'DOSMODE':false}],[{'CHECKID':9,'PRODUCTNAME':'Soup','QUANTITY':1,'PRODUCT_PREPAREPLACE':'1'},"
                + "{'CHECKID':9,'PRODUCTNAME':'Bread','QUANTITY':1,'PRODUCT_PREPAREPLACE':'1','ISSENT':true}],[],[]]";
            using (var run = new CloudRun(Data(printList, "{'POSVERSION':'3.2','POS_CHECKPRINTER_TYPE':1}")))
            {
                run.StartProgram();
                Assert.True(run.Logged("Printed ID:9"));
                Assert.DoesNotContain("Bread", run.Printed("Kitchen", "Soup"));
                Assert.Contains("PRINTDONE 9", run.ServerOutput);
            }
        }

        [Fact]
        public void Checks_UnknownTemplateTypeOrDirtyCheckIsNotPrinted()
        {
            // Check 7 asks for printer type 5 and must log unknown.frx. Check 8 has DIRTY 1 and a
            // detail row with no print place. Neither check may be marked, while check 9 shows
            // that printing carried on.
            var printList = "[[{'FISCOUNTER':7,'DEPID':1,'DIRTY':0,'DOSMODE':false,'POS_CHECKPRINTER_TYPE':5},{'FISCOUNTER':8,'DEPID':1,'DIRTY':1,'DOSMODE':false},"
                + "{'FISCOUNTER':9,'DEPID':1,'DIRTY':0,'DOSMODE':false}],[{'FISCOUNTER':7,'ADET':1},{'FISCOUNTER':8,'ADET':1},{'FISCOUNTER':9,'ADET':1}],[],[]]";
            using (var run = new CloudRun(Data(printList)))
            {
                run.StartProgram();
                Assert.True(run.Logged("Printed ID:9"));
                Assert.Contains("unknown.frx", run.Output);
                Assert.DoesNotContain("PRINTDONE 7", run.ServerOutput);
                Assert.DoesNotContain("PRINTDONE 8", run.ServerOutput);
            }
        }

        [Fact]
        public void DosText_TheDosPrintSettingPrintsEveryCheckAsText()
        {
            using (var run = new CloudRun(Data(OneCheck())))
            {
                // DOSPRINT as the fifth credentials line sends even this DOSMODE false check down
                // the text path.
                run.StartProgram(Credentials + "DOSPRINT\n");
                Assert.True(run.Logged("Printed ID:5"));
                Assert.Contains("DOS PRINT MemoryStream hazır", run.Output);
                Assert.Contains("CHECK 5", run.Printed("Cashier", "CHECK 5"));
            }
        }

        [Fact]
        public void Socket_NoServiceDepartmentOpensNoSocket()
        {
            // The only department has the printer service off, so no socket may open and no check
            // may be marked.
            var departments = "[{'ID':1,'POSCHECKPRINTER':'Cashier','PRINTERSERVICEACTIVE':false,'CLOUDPRINTERACTIVE':1}]";
            using (var run = new CloudRun(Data(OneCheck(), departments: departments)))
            {
                run.StartProgram("demo\nadmin\nsecret\n\n");
                Assert.True(run.Logged("Taranacak departman yok."));
                Thread.Sleep(3000);
                Assert.DoesNotContain("WS bağlantı Açıldı", run.Output);
                Assert.DoesNotContain("PRINTDONE", run.ServerOutput);
            }
        }
    }
}
