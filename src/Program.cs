/*
 * Runs the Windows Forms app as a single instance guarded by a machine-wide named mutex. Unhandled
 * UI-thread exceptions are logged, reported and then end the app. On shutdown the process
 * relaunches itself if Form1 reports a restart, and otherwise exits.
 */
using JalroLor.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace JalroLor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static private void Main()
        {
            // The mutex name comes from the assembly's GuidAttribute; GetValue(0) throws if the
            // assembly declares none.
            string appGuid = ((GuidAttribute)System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value;
            Mutex mutex = null;
            bool ownsMutex = false;

            // The Global\ prefix makes the name shared across all sessions on the machine.
            using (mutex = new Mutex(false, @"Global\{" + appGuid + @"}"))
            {
                try
                {
                    // A zero timeout tests ownership without waiting; false means another process
                    // holds the mutex.
                    ownsMutex = mutex.WaitOne(0, false);
                    if (!ownsMutex)
                    {
                        MessageBox.Show("Another instance of the application is already running.",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
                    Application.EnableVisualStyles();
                    Application.Run(new Form1());
                }
                finally
                {
                    if (mutex != null)
                    {
                        // Only a mutex this process acquired can be released.
                        if (ownsMutex) mutex.ReleaseMutex();
                        mutex.Dispose();
                    }

                    // This runs after the mutex is released, so the relaunched process can acquire
                    // it.
                    if (Form1.IsRestarting)
                    {
                        Process.Start(Application.ExecutablePath);
                        Environment.Exit(0);
                    }
                    else
                    {
                        Environment.Exit(0);
                    }
                }
            }
        }

        /// <summary>
        /// The log call is not awaited. The handler reports error code 10000, then Application.Exit
        /// makes Run return so that Main's finally block runs.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            var resultState = "ERROR";
            var resultMessage = "ApplicationThreadException occured!";
            var eventParameters = new Dictionary<string, object>
                {
                    { "ex_message", e.Exception.Message },
                    { "inner_ex_message", e.Exception.InnerException == null ? string.Empty : e.Exception.InnerException.Message },
                    { "stack_trace", e.Exception.StackTrace ?? "" }
                };
            CloudLogging.SendLogAsync(resultState, resultMessage, eventParameters);
            ErrorManager.Instance.HandleError(10000u, LogType.ClientExceptionsOperation, false, e.Exception.Message);
            Application.Exit();
        }
    }
}
