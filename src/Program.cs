/*
 * The start. With /service the executable runs as the Windows service "CyriRo", whose Engine loop
 * runs from OnStart until OnStop cancels it; with no argument it opens the settings form. The mode
 * is chosen by the argument alone, since Environment.UserInteractive can't be trusted everywhere.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyriRo
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Any(a => a.Equals("/service", StringComparison.OrdinalIgnoreCase)))
            {
                ServiceBase.Run(new ProbeService());
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ProbeForm());
        }
    }

    internal sealed class ProbeService : ServiceBase
    {
        private CancellationTokenSource _cts;
        private Task _loop;

        public ProbeService() { ServiceName = "CyriRo"; }

        protected override void OnStart(string[] args)
        {
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => new Engine().RunAsync(_cts.Token));
        }

        protected override void OnStop()
        {
            _cts.Cancel();
            // The loop ends at its next await; a check still in flight is abandoned with the process.
            try { _loop.Wait(TimeSpan.FromSeconds(30)); } catch (AggregateException) { }
        }
    }
}
