/*
 * Runs the service by calling DoSync on the ConsoleService instance about once a second until
 * stopProgram is set. It logs the message of any exception, so one failed pass does not end the
 * loop, and exits with code 0 when the loop ends.
 */
using System;
using System.Reflection;
using System.Threading;

namespace CloudPrinter
{
    class Program
    {
        public static DateTime STARTTIME = DateTime.Now;
        public static int TIMEOUT = 30000;
        public static string EXEVERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static bool stopProgram = false;

        static void Main(string[] args)
        {
            while (!stopProgram)
            {
                try
                {
                    ConsoleService.Instance.DoSync();
                }
                catch (Exception e)
                {
                    ConsoleService.Instance.log(e.Message);
                }
                Thread.Sleep(1000);
            }
            Environment.Exit(0);
        }
    }
}
