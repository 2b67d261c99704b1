// Stand-in for the main application, HEX-Tuner.exe, which is not in this repository. It is the
// entry point of every payload in tries (what Setup stages, what update packages carry and what
// HexTuner.Bootstrap.exe starts): it prints the folder it runs from and its arguments, then exits 0.
using System;

namespace HexTuner.StandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("HEX-Tuner stand-in running from " + AppDomain.CurrentDomain.BaseDirectory);
            for (int i = 0; i < args.Length; i++)
            {
                Console.WriteLine("argument " + i + ": " + args[i]);
            }
            return 0;
        }
    }
}
