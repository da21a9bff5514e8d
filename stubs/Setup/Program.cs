// Stand-in for the outside setup programs in the payload (VC_redist.x86.exe, loki_hal_setup.exe,
// azeroth_hal_setup.exe), which are not part of this project: the setup's build copies it under
// each name; it prints the name it runs under and its arguments, and exits 0.
using System;
using System.IO;
using System.Reflection;

namespace Setup
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " ran with arguments: " + string.Join(" ", args));
        }
    }
}
