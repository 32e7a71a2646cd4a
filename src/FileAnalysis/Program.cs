using System;
using System.Windows.Forms;

namespace FileAnalysis
{
    static class Program
    {
        /// <summary>
        /// The first argument, when given, says where the reader agent is: HOST:PORT to connect
        /// to it, or PORT to wait for it on the loopback address.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new FormMain(args));
        }
    }
}
