// Stand-in for dalnono_main.exe, the tunnel engine's program. Asked "info", it prints its version
// line, "<program>: <product> version <version>", with the product name and version taken from
// this assembly's attributes.
using System;
using System.Reflection;

namespace dalnono_main
{
    /// <summary>Entry point of the engine program stand-in.</summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1 || args[0] != "info")
            {
                Console.Error.WriteLine("usage: dalnono_main info");
                return 1;
            }

            var assembly = typeof(Program).Assembly;
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly.GetName().Version.ToString();
            // The build may append "+<source revision>"; only the version itself is printed.
            version = version.Split('+')[0];
            Console.WriteLine("{0}: {1} version {2}", assembly.GetName().Name, product, version);
            return 0;
        }
    }
}
