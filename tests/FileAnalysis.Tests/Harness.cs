using System.Net;
using System.Net.Sockets;
using System.Threading;
using FileAnalysis;
using PCSCLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileAnalysis.Tests
{
    // The window as the program starts it, linked to a reader agent run in this process.
    static class Harness
    {
        private static long s_lastSecond;

        // A window as Program.Main opens it. Each window names its temporary log by the second it
        // opens in, so windows here open in different seconds.
        public static FormMain Window(params string[] args)
        {
            while (Second() <= s_lastSecond)
            {
                Thread.Sleep(50);
            }
            FormMain form = new FormMain(args);
            s_lastSecond = Second();
            return form;
        }

        private static long Second()
        {
            return System.DateTime.Now.Ticks / System.TimeSpan.TicksPerSecond;
        }

        public static FormMain StartWithAgent(CardAgent.Agent card = null)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread agent = new Thread(() =>
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    listener.Stop();
                    (card ?? new CardAgent.Agent()).Serve(client.GetStream());
                }
                catch (System.Exception)
                {
                }
            });
            agent.IsBackground = true;
            agent.Start();
            return Window("127.0.0.1:" + port);
        }

        public static ApduHelper Helper(FormMain form)
        {
            return (ApduHelper)form.UI_Access(8, "m_apduHelper");
        }

        public static string Output(FormMain form)
        {
            return (string)form.UI_Access(8, "m_tbOutput.Text");
        }

        public static string Status(FormMain form)
        {
            return (string)form.UI_Access(8, "m_tsslStatus.Text");
        }

        // Runs a typed line as Send does, and gives the output it adds.
        public static string Command(FormMain form, string line)
        {
            int start = Output(form).Length;
            Helper(form).RunBatCommand1(line);
            return Output(form).Substring(start);
        }
    }
}
