// Stand-in for SumatraPDF, a Windows program that can't be had here. It takes the arguments that
// MainForm.Shell() passes (-print-to "PRINTER" -print-settings "Nx" or "Nx,duplex" -silent
// -exit-when-done "FILE") and hands the file to CUPS with lp, exiting with lp's exit code.
using System;
using System.Diagnostics;

namespace SumatraPDF
{
    static class Program
    {
        static int Main(string[] args)
        {
            string printer = null, settings = "1x", file = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-print-to" && i + 1 < args.Length) printer = args[++i];
                else if (args[i] == "-print-settings" && i + 1 < args.Length) settings = args[++i];
                else if (!args[i].StartsWith("-")) file = args[i];
            }
            if (printer == null || file == null) return 2;
            string copies = settings.Split(',')[0].TrimEnd('x');
            string lp = "-d " + Quote(printer) + " -n " + copies +
                (settings.Contains(",duplex") ? " -o sides=two-sided-long-edge " : " ") + Quote(file);
            using (Process p = Process.Start(new ProcessStartInfo("lp", lp) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
    }
}
