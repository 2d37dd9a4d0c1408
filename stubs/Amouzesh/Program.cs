// Stand-in for Amouzesh, the program this updater keeps current (Amouzesh.exe beside the updater,
// Release.exe on the update host). It prints "Amouzesh <its file version>" and exits; the version
// comes from the build (-p:Version=).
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
