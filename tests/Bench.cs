using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    /// <summary>
    /// The service stand-in on the tests' port, and a UI thread with a message loop for the slot
    /// controls (their watch timer and Invoke need one).
    /// </summary>
    public sealed class Bench : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public readonly string PostedFolder = Path.Combine(Path.GetTempPath(), "bench-posted-" + Guid.NewGuid().ToString("N"));
        private readonly Process _service;
        private readonly Form _host;

        public Bench()
        {
            _service = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(Root, "stubs", "bench_service.py")}\" --port 8766 --posted \"{PostedFolder}\"") { UseShellExecute = false });
            for (var i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);

            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                var host = new Form();
                // Under Mono the form records its UI thread only after Load; a message posted from Load runs once the loop does.
                host.Load += (s, e) => host.BeginInvoke(new Action(ready.Set));
                Application.Run(host);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.Wait();
            _host = (Form)Application.OpenForms[0];
        }

        private static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 8766)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Runs on the UI thread; controls made there live on its message loop.</summary>
        public T OnUi<T>(Func<T> create) => (T)_host.Invoke(create);

        /// <summary>An enabled slot control with the stand-in meter of that slot, as MainForm makes it.</summary>
        public MeterStateControl Slot(int slot, bool thermometer = false, int paths = 3)
        {
            var ctl = OnUi(() => thermometer ? new TempMeterStateControl(slot) : new MeterStateControl(slot));
            ctl.Meter = new ZeroFlowGenesisMeter(slot, paths);
            ctl.SetChecked(true);
            return ctl;
        }

        public void Dispose()
        {
            _service.Kill();
            _host.BeginInvoke(new Action(Application.ExitThread));
        }
    }

    [CollectionDefinition("Bench")]
    public class BenchCollection : ICollectionFixture<Bench>
    {
    }
}
