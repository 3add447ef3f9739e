using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

namespace PortMon
{
    // Each test runs in a temporary working folder, where the service writes its log. The tests
    // share one class, so xunit runs them one at a time.
    public class PortMonTests : IDisposable
    {
        private readonly string startFolder = Directory.GetCurrentDirectory();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string logPath;
        private Process device;

        public PortMonTests()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            logPath = Path.Combine(folder, "c:\\portlog.txt");
        }

        public void Dispose()
        {
            if (device != null)
            {
                device.Kill();
            }
            Directory.SetCurrentDirectory(startFolder);
            Directory.Delete(folder, true);
        }

        private string Log
        {
            get { return File.Exists(logPath) ? File.ReadAllText(logPath) : ""; }
        }

        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        // The socat pair that stands in for the device: what is written to "device" arrives on port.
        private void StartDevice(string port)
        {
            device = Process.Start("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=device");
            WaitFor(() => File.Exists(port) && File.Exists("device"));
        }

        private static object Invoke(Type type, object target, string name, params object[] args)
        {
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, Type.GetTypeArray(args), null);
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static void Signal(string name, int pid)
        {
            Process.Start("kill", "-" + name + " " + pid).WaitForExit();
        }

        // Writes text to the device and raises DataReceived on the port, as .NET Framework does;
        // Mono never raises it.
        private static void Receive(SerialPort port, string text)
        {
            File.WriteAllText("device", text);
            WaitFor(() => port.BytesToRead == text.Length);
            object e = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null);
            Invoke(typeof(SerialPort), port, "OnDataReceived", e);
        }

        [Fact]
        public void MonoServiceStartsOnCom3SurvivesHangupAndStopsOnTerm()
        {
            StartDevice("COM3");
            string exe = typeof(PortMon).Assembly.Location;
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "-d:" + folder + " -l:" + folder + "/lock --no-daemon " + exe);
            info.UseShellExecute = false;
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Path.GetDirectoryName(exe), "libcomport.so");
            using (Process host = Process.Start(info))
            {
                WaitFor(() => Log.Contains("#Service started"));
                string names = "";
                foreach (string name in SerialPort.GetPortNames())
                {
                    names += "<" + name + ">\r\n";
                }
                Assert.StartsWith(names + "#Service started on port COM3 at ", Log);

                // The console control handler takes CTRL_CLOSE_EVENT, so the service keeps running.
                Signal("HUP", host.Id);
                Thread.Sleep(1000);
                Assert.False(host.HasExited);

                Signal("TERM", host.Id);
                Assert.True(host.WaitForExit(10000));
                Assert.Equal(0, host.ExitCode);
            }
            Assert.Contains("#Service stopped at ", Log);
        }

        [Fact]
        public void PortThatFailsToOpenLeavesNoStartEntry()
        {
            PortMon service = new PortMon();
            Assert.ThrowsAny<IOException>(() => Invoke(typeof(PortMon), service, "OnStart", (object)new[] { Path.Combine(folder, "missing") }));
            Assert.DoesNotContain("#Service started", Log);
        }

        [Fact]
        public void CtrlCheckPassesOnLogoffAndHandlesEveryOtherEvent()
        {
            foreach (PortMon.CtrlTypes ctrlType in Enum.GetValues(typeof(PortMon.CtrlTypes)))
            {
                Assert.Equal(ctrlType != PortMon.CtrlTypes.CTRL_LOGOFF_EVENT, Invoke(typeof(PortMon), null, "CtrlCheck", ctrlType));
            }
        }

        [Fact]
        public void ReceivedLinesAreLoggedOnceTheirNewlineArrives()
        {
            StartDevice("COM7");
            PortMon service = new PortMon();
            Invoke(typeof(PortMon), service, "OnStart", (object)new[] { "COM7" });
            SerialPort port = (SerialPort)typeof(PortMon).GetField("myComPort", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);

            Receive(port, "first\r\nsecond\npar");
            Receive(port, "tial\n");
            Invoke(typeof(PortMon), service, "OnStop");

            Assert.Matches("#Service started on port COM7 at [^\r\n]*\r\nfirst,date=[^\r\n]*\r\nsecond,date=[^\r\n]*\r\npartial,date=[^\r\n]*\r\n#Service stopped at ", Log);
        }
    }
}
