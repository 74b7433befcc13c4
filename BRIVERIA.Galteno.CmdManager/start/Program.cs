using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.Start
{
    /// <summary>
    /// Starts Galteno: logs to the console, registers with the cloud at the server URL (without --server,
    /// the dbg_server setting when set, else the default) and serves relayed requests until stopped.
    /// Usage: Galteno.Start.exe [--server URL] [--cusid ID] [--email ADDRESS] [--ticket TICKET] [--name SYMBOLIC_NAME]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            Trace.AutoFlush = true;

            // Mono's Web API self-host holds a pool worker for every receive it keeps pending (100 a
            // processor, Mono's default maximum), so the maximum is doubled to leave workers for the rest.
            ThreadPool.GetMaxThreads(out int workers, out int completionPorts);
            ThreadPool.SetMaxThreads(workers * 2, completionPorts);

            string server = Option(args, "--server", null);

            Core core = Core.Instance;
            core.SetNotificationInterface((eventId, content) =>
            {
                Console.WriteLine($"Notification [{eventId}]: {Encoding.UTF8.GetString(content ?? new byte[0])}");
                return Task.CompletedTask;
            });
            core.mappingRequestEvent += (s, e) => PrintHostRequest("Mapping request", e as HostRequestEventArgs);
            core.pairDeviceRequestEvent += (s, e) => PrintHostRequest("Pair device request", e as HostRequestEventArgs);
            if (server != null)
            {
                core.UpdateServerUrl(server);
            }

            int result = core.RegisterCommand(Option(args, "--cusid", "provider"), Option(args, "--email", "provider@localhost"), Option(args, "--ticket", "ticket"), Option(args, "--name", "Galteno"), "Galteno.Start");
            if (result != 0)
            {
                Console.Error.WriteLine($"Registration at [{core.ServerUrl}] failed: {result}");
                return 1;
            }

            Console.WriteLine($"Serving relayed requests from [{core.ServerUrl}]; stop with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void PrintHostRequest(string kind, HostRequestEventArgs e)
        {
            Console.WriteLine($"{kind} [{e.Url}]: {e.Body}");
        }

        private static string Option(string[] args, string name, string defaultValue)
        {
            int index = Array.IndexOf(args, name);
            return (index >= 0 && index + 1 < args.Length) ? args[index + 1] : defaultValue;
        }
    }
}
