using System;
using System.Diagnostics;
using System.Threading;

namespace Ora_To_MSSQL_QUALENIA
{    
    class Program
    {
        static void Main(string[] args)
        {
            try
            {                
                // Counts processes with the same name, including this one. If another copy is
                // running, it waits so the message can be read and exits with code 565.
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    StaticLogger.Log("ERROR_TOO_MANY_THREADS");
                    Thread.Sleep(2500);
                    Environment.Exit(565);
                }

                StaticLogger.Log("*********************************************");
                StaticLogger.Log("********   APPLICATION START   **************");
                StaticLogger.Log("*********************************************");

               App_export app = new App_export();
               app.Init();
               app.Start();
            }
            catch (Exception e)
            {
                StaticLogger.Log("App catch:{0}\r\n", e.Message + "\r\n" + e.StackTrace);
                // A failed Init or Start ends the process, so it can be started again.
                Environment.Exit(1);
            }
            finally 
            {
                // Keeps the process alive forever after Start returns. Because of this, the lines
                // after the finally are never reached.
                bool StopApp = true;
                while (StopApp)
                {
                    Thread.Sleep(1000);

                }
            }
           
            StaticLogger.Log("If you see this message, it`s not good. Work application is finish.\r\nClose App and try again");
            Main(null);
            Console.ReadKey();
        }
    }
}
