/*
 * Runs as a Windows service that listens on one serial port and appends each complete line it
 * receives to c:\portlog.txt, tagged with the local time. On start it logs every port name the
 * system reports, opens the chosen port and installs a console control handler. Received text
 * builds up in the shared static buf, and splitStr writes out finished lines while keeping any
 * trailing partial line for the next read. Start and stop events are logged as lines beginning
 * with '#'.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.IO;

namespace PortMon
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new PortMon() 
            };
            // ServiceBase.Run hands the service to the service control manager and returns only
            // when it stops.
            ServiceBase.Run(ServicesToRun);
        }
    }

    public class PortMon : ServiceBase
    {
        // Declare the SetConsoleCtrlHandler function 
        // as External and receiving a delegate.
        [DllImport("kernel32")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

      
        // An enumerated type for the control messages
        // sent to the handler routine.
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }

        
        // A delegate type to be used as the handler routine 
        // for SetConsoleCtrlHandler.
        public delegate bool HandlerRoutine(CtrlTypes CtrlType);


        private System.ComponentModel.IContainer components = null;

        private SerialPort myComPort;
        public static string buf;

        // Kept alive so the native callback is not garbage collected.
        private static HandlerRoutine ctrlHandler;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.myComPort = new System.IO.Ports.SerialPort(this.components);
            this.myComPort.DataReceived += new SerialDataReceivedEventHandler(this.OnReceive);
            // 
            // PortMon
            // 
            this.ServiceName = "ComPort Monitor";
        }
        public PortMon()
        {
            InitializeComponent();
            buf = "";
        }
        /// <summary>
        /// Returning true marks the event as handled so no later handler runs; logoff returns false
        /// so it passes on to the next handler.
        /// </summary>
        static bool CtrlCheck(CtrlTypes ctrlType)
        {
            switch (ctrlType)
	        {
                case CtrlTypes.CTRL_LOGOFF_EVENT:
                    return false;
                default:
                    // CTRL_C, CTRL_BREAK, CTRL_CLOSE, CTRL_SHUTDOWN
                    return true;
	        }
        }
        /// <summary>
        /// Writes every piece ending in '\n' and returns what follows the last '\n'; for "a\r\nb"
        /// it logs "a,date=..." and returns "b", and with no '\n' it logs nothing and returns the
        /// input unchanged.
        /// </summary>
        protected string splitStr(string ins)
        {
            string[] lst = ins.Split('\n');
            for (int i = 0; i < lst.Length - 1; i++)
            {
                // The '\r' of a CR LF ending is dropped, so it does not land ahead of ",date=".
                string entry = lst[i].TrimEnd('\r') + ",date=" + DateTime.Now.ToString() + "\r\n";
                File.AppendAllText("c:\\portlog.txt", entry);
            }
            return lst[lst.Length - 1];
        }
        protected void OnReceive(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            // Appending before splitting joins a line that arrives across several events before it
            // is logged.
            buf += sp.ReadExisting();
            buf = splitStr(buf);
        }
        protected override void OnStart(string[] args)
        {
            string[] allPortNames = SerialPort.GetPortNames();
            foreach (string s in allPortNames)
            {
                File.AppendAllText("c:\\portlog.txt", "<"+s+">\r\n");
            }

            // COM3 is used unless the first start argument names another port.
            string the_port = "COM3";

            if (args.Length >= 1)
            {
                the_port = args[0];
            }
            // PortName has to be set before Open, as it cannot change while the port is open.
            myComPort.PortName = the_port;
            myComPort.Open();
            ctrlHandler = new HandlerRoutine(CtrlCheck);
            SetConsoleCtrlHandler(ctrlHandler, true);
            string entry = "#Service started on port " + the_port + " at ";
            entry += DateTime.Now.ToString() + "\r\n";
            File.AppendAllText("c:\\portlog.txt", entry);
        }

        protected override void OnStop()
        {
            string entry = "#Service stopped at " + DateTime.Now.ToString() + "\r\n";
            File.AppendAllText("c:\\portlog.txt", entry);
        }
    }
}
