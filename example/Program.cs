// Starts the plug-in the way the host does and runs the input lines: the arguments, each one line,
// or stdin when there are none. See README for the inputs.
using System;
using System.Collections.Generic;
using System.IO;

namespace ChestSnapping.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var lines = new List<string>(args);
            if (lines.Count == 0) { string l; while ((l = System.Console.ReadLine()) != null) lines.Add(l); }
            string dir = Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH")
                ?? Path.Combine(Path.GetTempPath(), "chestsnapping-" + Guid.NewGuid().ToString("N"));
            using (var host = new Host(dir))
                foreach (var line in lines)
                {
                    string output = host.Run(line);
                    if (output.Length > 0) System.Console.WriteLine(output);
                }
        }
    }
}
