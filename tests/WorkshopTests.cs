// The client's jobs, each run from its start against the stub server in stubs/server, which every
// test starts on port 443 of this machine (stubs/setup.sh makes it trusted). Run under Xvfb.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WorkshopTests
{
    /// <summary>
    /// The server checks an activation proof as an HMAC over this file's bytes, so the program that
    /// tests run under mono and the Client handed to the server must be this same file.
    /// </summary>
    static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taldevel.exe");
    /// <summary>
    /// A new folder name for each run of the test process, so a device file or profile left by an
    /// earlier run is never seen; tests within one run share it.
    /// </summary>
    static readonly string Data = Path.Combine(Path.GetTempPath(), "taldevel-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Static initializers run in order, so Data is set before this creates it along with its files
    /// folder, from which the server serves downloads.
    /// </summary>
    static readonly string Files = Directory.CreateDirectory(Path.Combine(Data, "files")).FullName;

    static WorkshopTests()
    {
        // Under Mono, LocalApplicationData and so the profile and device.bin follow XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    }

    sealed class Server : IDisposable
    {
        readonly Process process;
        public Server(long clockOffset = 0)
        {
            // Four folders up from the test output folder; the server runs from its own build
            // under stubs/server of that root.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            process = Process.Start(new ProcessStartInfo("dotnet", "bin/Debug/net10.0/WorkshopServer.dll --Client=\"" + Program + "\" --Files=\"" + Files + "\" --Logging:LogLevel:Default=Warning --ClockOffset=" + clockOffset)
                { WorkingDirectory = Path.Combine(root, "stubs", "server"), UseShellExecute = false });
            // Polls until port 443 accepts a connection: up to 101 tries 100 ms apart, about 10 s,
            // after which the last SocketException is rethrown.
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", 443).Close(); return; }
                catch (SocketException) { if (tries == 100) throw; Thread.Sleep(100); }
            }
        }
        /// <summary>
        /// Waiting for exit means the server is gone before the next test, which only runs after
        /// this one, starts its own on the same port.
        /// </summary>
        public void Dispose() { process.Kill(); process.WaitForExit(); process.Dispose(); }
    }

    static (int code, string output, string error) Start(string argument)
    {
        var info = new ProcessStartInfo("mono", "\"" + Program + "\" " + argument)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        using (Process program = Process.Start(info))
        {
            // Standard error is read asynchronously while standard output is read to its end, so
            // neither pipe can fill and stall the program while the other is being read.
            Task<string> error = program.StandardError.ReadToEndAsync();
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return (program.ExitCode, output, error.Result);
        }
    }

    static object Field(object owner, string name)
    {
        // Finds only a private field declared on the object's own type; a wrong name gives a null
        // FieldInfo and so a NullReferenceException.
        return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    /// <summary>
    /// One UI thread for every window, as in the program. Under Mono, a window on a second UI
    /// thread was seen never to get its await continuations, and so to hang while it opened.
    /// </summary>
    static readonly BlockingCollection<Action> Interface = new Func<BlockingCollection<Action>>(() => {
        var work = new BlockingCollection<Action>();
        // Background, so this thread never keeps the test process alive; it runs queued actions
        // one at a time, in the order added, for the whole run.
        var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        // Windows Forms expects its UI thread in a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    })();

    /// <summary>
    /// Opens the program's window on the UI thread, as Program.Main does, and calls step on that
    /// thread every 200 ms until it returns true. A failure overlay or 60 seconds fail.
    /// </summary>
    static void Drive(Func<WorkshopWindow, CoreWebView2, bool> step)
    {
        Exception failure = null;
        var finished = new ManualResetEventSlim();
        Interface.Add(() => {
            using (var window = new WorkshopWindow(WorkshopSite.Home, null, false))
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // The 60 s count from when the window is made, before it is shown.
                DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                timer.Tick += delegate {
                    try
                    {
                        // A visible retry button marks the window's failure overlay; its heading
                        // becomes the failure message.
                        if (((Button)Field(window, "retry")).Visible) throw new Exception(((Label)Field(window, "heading")).Text);
                        if (DateTime.UtcNow > deadline) throw new TimeoutException(((Label)Field(window, "heading")).Text);
                        // step returns false to keep polling and true to finish; an exception from
                        // any check also ends the drive and is kept for the test thread.
                        if (!step(window, (CoreWebView2)Field(window, "core"))) return;
                    }
                    catch (Exception error) { failure = error; }
                    // Stopping first keeps later Ticks off a closing window; Close then ends
                    // Application.Run, the usings dispose window and timer, and finished is set.
                    timer.Stop();
                    if (!window.IsDisposed) window.Close();
                };
                window.Shown += delegate { timer.Start(); };
                Application.Run(window);
            }
            finished.Set();
        });
        finished.Wait();
        // Rethrown on the test thread so xUnit reports it; the UI thread stays alive for later
        // tests.
        if (failure != null) throw failure;
    }

    static bool Portal(WorkshopWindow window, CoreWebView2 core)
    {
        // core can still be null while the window starts, and Source must equal Home exactly, so a
        // page with a query or fragment does not count.
        return !((Panel)Field(window, "overlay")).Visible && core != null && core.Source == WorkshopSite.Home;
    }

    [Fact]
    public void SelfTestPasses()
    {
        var run = Start("--self-test");
        Assert.Equal(0, run.code);
        Assert.StartsWith("PASS x64", run.output);
    }

    [Fact]
    public void OnlineTestPasses()
    {
        using (new Server())
        {
            var run = Start("--online-test");
            Assert.Equal(0, run.code);
            Assert.Contains("PASS isolated", run.output);
        }
    }

    [Fact]
    public void OnlineTestStopsAtAClockDifference()
    {
        // 600000 ms puts the server's serverTime 10 minutes ahead of this machine's clock; the
        // program must then stop with exit code 5 and its clock message on standard error.
        using (new Server(600000))
        {
            var run = Start("--online-test");
            Assert.Equal(5, run.code);
            Assert.Contains("请先同步系统时间", run.error);
        }
    }

    static string DeviceFile { get { return (string)typeof(Device).GetField("FileName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }

    /// <summary>Drops the device that Connect keeps in memory, as a new start of the program would.</summary>
    static void Restart() { typeof(Device).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); }

    [Fact]
    public void DeviceActivationStoresTheCredential()
    {
        using (new Server())
        {
            // With no file and no device in memory, Connect must activate against this server and
            // leave the file behind; File.Delete does nothing when the file is missing.
            File.Delete(DeviceFile);
            Restart();
            Device.Connect(false, false);
            Assert.True(File.Exists(DeviceFile));
        }
    }

    [Fact]
    public void StoredDeviceIsReused()
    {
        using (new Server())
        {
            Restart();
            Device.Connect(false, false);
            byte[] stored = File.ReadAllBytes(DeviceFile);
            Restart();
            Device.Connect(false, false);
            // A new activation would store a freshly random id and credential from the server, so
            // equal bytes show that the second Connect reused the stored device.
            Assert.Equal(stored, File.ReadAllBytes(DeviceFile));
        }
    }

    [Fact]
    public void WindowOpensThePortal()
    {
        using (new Server()) Drive(Portal);
    }

    [Fact]
    public void OffSiteNavigationIsBlocked()
    {
        using (new Server())
        {
            string blocked = null;
            Drive((window, core) => {
                if (!Portal(window, core)) return false;
                if (blocked != null) return true;
                // Added after any handler the program set up while starting, so e.Cancel already
                // holds their decision here; only a cancelled navigation records its URI.
                core.NavigationStarting += (s, e) => { if (e.Cancel) blocked = e.Uri; };
                core.ExecuteScriptAsync("location.href='https://example.invalid/'");
                // Marks the script as sent: the next tick, 200 ms later, ends the drive, and by
                // then the handler must have replaced this with the cancelled URI for the assert
                // to hold.
                blocked = "";
                return false;
            });
            Assert.Equal("https://example.invalid/", blocked);
        }
    }

    [Fact]
    public void ClosingDuringADownloadAsksFirst()
    {
        // 1 << 30 is 1073741824 bytes, 1 GiB, so the download is still running when the window is
        // closed; SetLength gives the size without this code writing the data.
        using (FileStream file = File.Create(Path.Combine(Files, "large"))) file.SetLength(1L << 30);
        using (new Server())
        {
            int prompts = 0;
            bool requested = false, stayed = false;
            Drive((window, core) => {
                // Requested once, as soon as the portal shows; later ticks wait until the window
                // counts an active download.
                if (!requested) { if (Portal(window, core)) { core.Navigate("https://workshop.example/api/files/large/full"); requested = true; } return false; }
                if ((int)Field(window, "activeDownloads") == 0) return false;
                // Mono runs no Tick of a timer while that timer's Tick is still running, so the prompt is answered by one of its own.
                using (var answer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    answer.Tick += delegate {
                        Form prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == WorkshopSite.Brand);
                        // The first prompt is answered No, so the window must stay; the second
                        // Yes, so it closes.
                        if (prompt != null) prompt.DialogResult = prompts++ == 0 ? DialogResult.No : DialogResult.Yes;
                    };
                    answer.Start();
                    // Close shows the prompt modally, and its nested message loop is what lets the
                    // answer timer tick before Close returns.
                    window.Close();
                    // Still not disposed here shows that the No answer kept the window open; the
                    // second Close gets Yes and ends it.
                    stayed = !window.IsDisposed;
                    window.Close();
                }
                // Drive closes the window again only if it is not yet disposed.
                return true;
            });
            Assert.True(stayed);
            // One prompt for each Close while the download runs.
            Assert.Equal(2, prompts);
        }
    }
}
