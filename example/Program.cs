using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using FormatCheck.Managed;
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
                case "source":
                    return Source(args[1]);
                default:
                    Console.Error.WriteLine("usage: pack <main.xml> [attachment name ...] | source <file.xml>");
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

        /// <summary>
        /// Hands the file to Nds2015SourceFile as the engine does, as a native wide string and a native
        /// stream, and prints what the converter would get.
        /// </summary>
        private static unsafe int Source(string file)
        {
            using (var content = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                GCHandle nativeStream = GCHandle.Alloc(content);
                Nds2015SourceFile source;
                fixed (char* nativeName = file)
                {
                    source = new Nds2015SourceFile((std.cv*)nativeName, (std.jc*)GCHandle.ToIntPtr(nativeStream));
                }
                Console.WriteLine("Filename: " + source.Filename);
                Console.Out.Flush();
                source.CreateContentStream().CopyTo(Console.OpenStandardOutput());
                nativeStream.Free();
            }
            return 0;
        }
    }
}
