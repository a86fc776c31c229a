/*
 * Gives each test its own world: a temp folder with a copy of the built program, a data file for
 * the CloudServer process, and empty CUPS queue files. The constructor starts the server and waits
 * for its port. StartProgram launches CloudPrinter.exe under mono in a chosen working folder and
 * environment. The output lines of both processes are gathered under locks for Logged, Count and
 * the Output properties, and Printed and Until poll for up to 30 seconds because the child works
 * on its own schedule.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudPrinter.Tests
{
    // One test's world: the cloud stand-in on the test's data, and CloudPrinter.exe copied to a
    // temp folder and run with mono as a child process, as the README starts it.
    sealed class CloudRun : IDisposable
    {
        /// <summary>
        /// With a base folder such as tests/bin/Debug/net48/, trimming the slash makes net48 the
        /// leaf, so its parent gives Debug. The same build name then picks the src and server
        /// outputs.
        /// </summary>
        static readonly string Build = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Tenant, user, password and server URL lines that match the one user Data writes, so the
        /// server's Login succeeds.
        /// </summary>
        public const string Credentials = "demo\nadmin\nsecret\nhttp://127.0.0.1:5000\n";

        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cloudprinter-" + Guid.NewGuid())).FullName;
        public readonly string Reports;
        private readonly string dataFile;
        private readonly StringBuilder output = new StringBuilder(), serverOutput = new StringBuilder();
        private Process server, program;

        // Data for the stand-in: one user, hotel 7, a department printing on the CUPS queues.
        public static JObject Data(string printList, string tenancy = "{'POSVERSION':'4.1','POS_CHECKPRINTER_TYPE':1}", string departments = null)
        {
            var data = JObject.Parse("{'Users':[{'Tenant':'demo','Usercode':'admin','Password':'secret'}]}");
            data["Tenancy"] = JObject.Parse(tenancy);
            data["Tenancy"]["HOTELID"] = 7;
            // The default is one department, ID 1, whose Cashier, Kitchen, Bar and Invoice queues
            // the job tests read.
            data["HOTEL_DEPARTMENT"] = JArray.Parse(departments ?? "[{'ID':1,'DEPARTMENTNAME':'Restaurant','POSCHECKPRINTER':'Cashier','POSORDERPRINTER1':'Kitchen','POSORDERPRINTER2':'Bar','POSINVOICEPRINTER':'Invoice','PRINTERSERVICEACTIVE':true,'CLOUDPRINTERACTIVE':1}]");
            data["PrintList"] = JArray.Parse(printList);
            return data;
        }

        public CloudRun(JObject data)
        {
            // The program runs from this copy, so the files it writes beside itself
            // (Credentials.txt, its log, downloaded templates) land in Folder and are removed with
            // it.
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "src/bin", Build, "net48")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Reports = Directory.CreateDirectory(Path.Combine(Folder, "reports")).FullName;
            dataFile = Path.Combine(Folder, "data.json");
            File.WriteAllText(dataFile, data.ToString());
            // Every run shares the queue files, so old jobs are deleted before this one starts.
            // The assembly attribute runs the tests one at a time for the same reason.
            foreach (var queue in Directory.GetFiles("/var/tmp/printers")) File.Delete(queue);
            StartServer();
        }

        public void StartServer()
        {
            server = Start("dotnet", $"{Root}/stubs/CloudServer/bin/{Build}/net10.0/CloudServer.dll {dataFile} 5000 {Reports}", Folder, serverOutput);
            // Port 443 is probed because the server opens it together with 5000, and a failed
            // connect counts as not ready yet.
            Assert.True(Until(() => { try { new TcpClient("127.0.0.1", 443).Close(); return true; } catch { return false; } }), "stand-in did not start");
        }

        public void StopServer()
        {
            server.Kill();
            server.WaitForExit();
        }

        // Starts CloudPrinter with these Credentials.txt lines in its working folder (null: none there).
        public void StartProgram(string credentials = Credentials, string workingFolder = null, string allUsersProfile = null, string cupsServer = null)
        {
            StopProgram();
            workingFolder = workingFolder ?? Folder;
            if (credentials != null) File.WriteAllText(Path.Combine(workingFolder, "Credentials.txt"), credentials);
            lock (output) output.Clear();
            program = Start("mono", Path.Combine(Folder, "CloudPrinter.exe"), workingFolder, output, p =>
            {
                if (allUsersProfile != null) p.EnvironmentVariables["ALLUSERSPROFILE"] = allUsersProfile;
                if (cupsServer != null) p.EnvironmentVariables["CUPS_SERVER"] = cupsServer;
            });
        }

        public void StopProgram()
        {
            if (program != null && !program.HasExited) program.Kill();
            program?.WaitForExit();
        }

        public int? WaitForExit()
        {
            // A null result means the program was still running after 30 seconds. The second,
            // unbounded wait returns only once the redirected output events have all been handled,
            // so Output is complete.
            if (!program.WaitForExit(30000)) return null;
            program.WaitForExit();
            return program.ExitCode;
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public string ServerOutput { get { lock (serverOutput) return serverOutput.ToString(); } }
        /// <summary>
        /// Escaping makes the match literal, so "Searching for print jobs...*" counts only that
        /// exact text, dots and star included.
        /// </summary>
        public int Count(string text) => Regex.Matches(Output, Regex.Escape(text)).Count;

        public bool Logged(string text) => Until(() => Output.Contains(text));

        // The text of the last job on a CUPS queue, once it holds this text.
        public string Printed(string queue, string text)
        {
            string printed = "";
            // If no match appears within 30 seconds, it returns whatever was last read and leaves
            // the caller's assertion to fail.
            Until(() => (printed = ReadQueue(queue)).Contains(text));
            return printed;
        }

        private static string ReadQueue(string queue)
        {
            // A job reaches a queue as a PostScript file, which ps2ascii turns into plain text. A
            // queue that has no file yet reads as empty.
            var file = "/var/tmp/printers/" + queue + ".ps";
            if (!File.Exists(file)) return "";
            var reader = Start("ps2ascii", file, "/tmp", null);
            var text = reader.StandardOutput.ReadToEnd();
            reader.WaitForExit();
            return text;
        }

        public static bool Until(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        private static Process Start(string file, string arguments, string folder, StringBuilder sink, Action<ProcessStartInfo> setup = null)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = sink != null };
            setup?.Invoke(info);
            var process = Process.Start(info);
            if (sink == null) return process;
            // The handlers run on other threads, so each line is appended under the same lock the
            // Output properties read with. A null line marks the end of the stream and is skipped.
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (sink) sink.AppendLine(e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Dispose()
        {
            StopProgram();
            StopServer();
            Directory.Delete(Folder, true);
        }
    }
}
