using System;
using System.IO;
using System.Linq;
using System.Text;
using NdsPackChecker;

namespace Example
{
    /// <summary>
    /// The host's part for the back end's parts, one command each.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            switch (args.Length > 1 ? args[0] : "")
            {
                case "pack":
                    return Pack(args[1], args.Skip(2).ToList());
                default:
                    Console.Error.WriteLine("usage: pack <main.xml> [attachment name ...]");
                    return 2;
            }
        }

        /// <summary>
        /// Rewrites the main declaration in place and prints it.
        /// </summary>
        private static int Pack(string mainFile, System.Collections.Generic.List<string> attachesName)
        {
            using (var stream = new FileStream(mainFile, FileMode.Open, FileAccess.ReadWrite))
            {
                new PackChecker().Check(stream, attachesName);
            }
            Console.WriteLine(File.ReadAllText(mainFile, Encoding.GetEncoding(1251)));
            return 0;
        }
    }
}
