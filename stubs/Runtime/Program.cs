// Stand-in for the runtime program (outside code) that the launcher starts as NDC_Update_Runtime.exe
// or NDC_Runtime.exe. It prints the settings it was started with, its working folder and the files
// it finds in the resource folders, and exits.
using System;
using System.IO;

internal static class Program
{
    private static int Main()
    {
        foreach (string name in new string[] { "BDC_TOOL_MODE", "NDC_PORTABLE_DIR", "NDC_RESOURCE_DIR", "BDC_RESOURCE_DIR" })
        {
            Console.WriteLine(name + "=" + Environment.GetEnvironmentVariable(name));
        }
        Console.WriteLine("WORKING_DIR=" + Environment.CurrentDirectory);

        foreach (string name in new string[] { "NDC_RESOURCE_DIR", "BDC_RESOURCE_DIR" })
        {
            string dir = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                Console.WriteLine(name + " file: " + file);
            }
        }
        return 0;
    }
}
