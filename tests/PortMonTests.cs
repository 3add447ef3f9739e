/*
 * Tests a serial-port logging service in two ways: by running it under mono-service with a socat
 * pseudo-terminal pair as the device, and by calling its non-public members directly through
 * reflection. Each test works in a fresh temporary folder set as the current directory, so the
 * port links, lock file and log file all land there and are deleted on dispose. The checks read
 * the log text and match its start entry, stop entry and per-line entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PortMon
{
    // Each test works in a folder of its own, where the log lands; one class, so one at a time.
    public class PortMonTests : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private Process device;

        public PortMonTests()
        {
            // On Unix the backslash is not a path separator, so the log path read below names a
            // file in this folder.
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            device?.Kill();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Returning empty text when no log exists yet lets the Contains and DoesNotContain checks
        /// run before the service has written anything.
        /// </summary>
        private string Log => File.Exists("c:\\portlog.txt") ? File.ReadAllText("c:\\portlog.txt") : "";

        // The socat pair that stands in for the device: what is written to "device" arrives on port.
        private void StartDevice(string port)
        {
            // socat links the two pseudo-terminals and names them by symlinks in the current
            // folder.
            device = Process.Start("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=device");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(port) && File.Exists("device"), 10000));
        }

        private static object Invoke(Type type, object target, string name, params object[] args)
        {
            // Picks the overload by the runtime types of args, and an exception thrown inside the
            // called method arrives wrapped in TargetInvocationException.
            return type.GetMethod(name, Hidden, null, Type.GetTypeArray(args), null).Invoke(target, args);
        }

        [Fact]
        public void MonoServiceStartsOnCom3SurvivesHangupAndStopsOnTerm()
        {
            StartDevice("COM3");
            string exe = typeof(PortMon).Assembly.Location;
            // --no-daemon keeps mono-service in the foreground, so Id, HasExited and ExitCode
            // refer to the service itself.
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "-d:" + folder + " -l:lock --no-daemon " + exe) { UseShellExecute = false };
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Path.GetDirectoryName(exe), "libcomport.so");
            Process host = Process.Start(info);
            Assert.True(SpinWait.SpinUntil(() => Log.Contains("#Service started"), 10000));
            string names = string.Concat(Array.ConvertAll(SerialPort.GetPortNames(), name => "<" + name + ">\r\n"));
            // The log must open with each port name in angle brackets on its own CRLF line,
            // followed by the start entry.
            Assert.StartsWith(names + "#Service started on port COM3 at ", Log);

            // The console control handler takes SIGHUP's CTRL_CLOSE_EVENT.
            Process.Start("kill", "-HUP " + host.Id).WaitForExit();
            // Gives the handler time to run before the test checks that the host is still alive.
            Thread.Sleep(1000);
            Assert.False(host.HasExited);
            Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            Assert.True(host.WaitForExit(10000));
            Assert.Equal(0, host.ExitCode);
            Assert.Contains("#Service stopped at ", Log);
        }

        [Fact]
        public void PortThatFailsToOpenLeavesNoStartEntry()
        {
            // The cast stops the string array from being spread as the params list, so OnStart
            // gets a single string[] argument.
            Exception e = Assert.Throws<TargetInvocationException>(() => Invoke(typeof(PortMon), new PortMon(), "OnStart", (object)new[] { folder + "/missing" }));
            Assert.IsAssignableFrom<IOException>(e.InnerException);
            Assert.DoesNotContain("#Service started", Log);
        }

        [Fact]
        public void CtrlCheckPassesOnLogoffAndHandlesEveryOtherEvent()
        {
            foreach (PortMon.CtrlTypes ctrlType in Enum.GetValues(typeof(PortMon.CtrlTypes)))
            {
                // The target is null because CtrlCheck is static, and it must return false only
                // for the logoff event.
                Assert.Equal(ctrlType != PortMon.CtrlTypes.CTRL_LOGOFF_EVENT, Invoke(typeof(PortMon), null, "CtrlCheck", ctrlType));
            }
        }

        [Fact]
        public void ReceivedLinesAreLoggedOnceTheirNewlineArrives()
        {
            StartDevice("COM7");
            PortMon service = new PortMon();
            Invoke(typeof(PortMon), service, "OnStart", (object)new[] { "COM7" });
            SerialPort port = (SerialPort)typeof(PortMon).GetField("myComPort", Hidden).GetValue(service);
            // "par" and "tial\n" arrive in separate reads, so the half line must be held until its
            // newline comes and then logged once as "partial".
            foreach (string text in new[] { "first\r\nsecond\npar", "tial\n" })
            {
                // Mono never raises DataReceived; .NET Framework does once the bytes arrive.
                File.WriteAllText("device", text);
                // The text is ASCII, so its byte count equals the string length.
                Assert.True(SpinWait.SpinUntil(() => port.BytesToRead == text.Length, 10000));
                // Raises DataReceived by hand through SerialPort's non-public OnDataReceived,
                // building the event args with their non-public constructor.
                Invoke(typeof(SerialPort), port, "OnDataReceived", Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), Hidden, null, new object[] { SerialData.Chars }, null));
            }
            Invoke(typeof(PortMon), service, "OnStop");
            // Each received line, whether it ended in CRLF or LF, must be logged with a date
            // suffix and a CRLF.
            Assert.Matches("#Service started on port COM7 at .*\r\nfirst,date=[^\r]*\r\nsecond,date=[^\r]*\r\npartial,date=[^\r]*\r\n#Service stopped at ", Log);
        }
    }
}
