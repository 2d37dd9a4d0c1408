// Stand-in for Amouzesh, the program this updater keeps current: prints "Amouzesh <its file version>"
// (set by the build, -p:Version=) and exits.
using System;
using System.Diagnostics;
using System.Reflection;

namespace Amouzesh
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("Amouzesh " + FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion);
        }
    }
}
