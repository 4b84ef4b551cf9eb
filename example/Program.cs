using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using FormatCheck.Managed;
using FormatCheck4BaseManaged;
using NdsCawsCheck;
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
                case "caws":
                    return args[1] == "--settings" ? Caws(args[2], args.Skip(3)) : Caws(null, args.Skip(1));
                default:
                    Console.Error.WriteLine("usage: pack <main.xml> [attachment name ...] | source <file.xml> | caws [--settings <file>] <document.xml> ...");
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
        /// Checks the counterparties of the documents as the engine does: a batch of documents, each with
        /// fc_knd from its Документ/@КНД, the batch settings in the main dictionary; prints the protocol.
        /// </summary>
        private static int Caws(string settingsFile, System.Collections.Generic.IEnumerable<string> documentFiles)
        {
            // The checker comes first: it makes code page 1251 readable.
            var checker = new CheckerNP();
            var batch = new ManagedDocumentBatch();
            if (settingsFile != null)
            {
                batch.GetMainDictionary().Add("formatcheck_batch_settings", File.ReadAllText(settingsFile));
            }
            foreach (var file in documentFiles)
            {
                var document = new ManagedDocument(file);
                var knd = (string)XDocument.Load(file).XPathEvaluate("string(/*/Документ/@КНД)");
                if (knd != "")
                {
                    document.Dictionary().Add("fc_knd", knd);
                }
                batch.Add(Path.GetFileName(file), document);
            }
            using (var result = new CheckResultPX())
            {
                checker.validate(batch, result);
                Console.Write(result.GetProtocol());
            }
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
                    source = new Nds2015SourceFile((std.NativeWideString*)nativeName, (std.NativeStream*)GCHandle.ToIntPtr(nativeStream));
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
