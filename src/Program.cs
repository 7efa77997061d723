/*
 * Starts the Windows Forms application: Main first hooks a handler for unhandled exceptions on the
 * current AppDomain, then enables visual styles and runs Form1 on the STA thread.
 */
using BizFirewall;
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Windows.Forms;
using EvdeRex;
using System.Security;
using System.Security.Permissions;

namespace EvdeRex
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Example();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        public static void Example()
        {
            // Add the event handler for handling unhandled exceptions to the event.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);
        }
        /// <summary>
        /// The handler only prints the exception to the console. Subscribing to UnhandledException
        /// does not stop the process from terminating.
        /// </summary>
        static void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            Console.WriteLine("MyHandler caught : " + e.ToString());
        }
    }
}
