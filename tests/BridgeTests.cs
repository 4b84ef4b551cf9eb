/*
 * Tests the managed bridge containers end to end: batches of documents keyed by file name, string
 * multimaps, check messages and check results. They pin the lookup rules on a miss: first value,
 * empty default, or an exception. They also show that copying a batch shares its native parts and
 * that disposing each part twice is harmless. The last test shows that the native read callback
 * writes at the buffer offset it is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using FormatCheck4BaseManaged;
using FormatCheck4PX_Interfaces;
using Xunit;

namespace Backend.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// Builds a document whose content is the single byte given, with its kind code under
        /// "fc_knd", so each document can be told apart by content and by dictionary.
        /// </summary>
        private static ManagedDocument Document(byte content, string knd)
        {
            var document = new ManagedDocument(new MemoryStream(new[] { content }));
            document.Dictionary().Add("fc_knd", knd);
            return document;
        }

        [Fact]
        public void Batch_GivesDocumentsByFileName_WithContentAndDictionary()
        {
            var batch = new ManagedDocumentBatch();
            ManagedDocument first = Document(1, "1151001"), second = Document(2, "1151002"), other = Document(3, "1151003");
            batch.Add("b.xml", first);
            batch.Add("b.xml", second);
            batch.Add("a.xml", other);
            batch.GetMainDictionary().Add("formatcheck_batch_settings", "<settings/>");

            var entries = batch.ToList();
            // Entries come out ordered by file name, "a.xml" before "b.xml", though "b.xml" was
            // added first; documents under one name keep the order they were added in.
            Assert.Equal(new[] { "a.xml", "b.xml" }, entries.Select(e => e.Key));
            Assert.Equal(new IManagedDocument[] { first, second }, entries[1].Value);
            // FindOrThrow and FirstOrDefault both give the first document under the name, the one
            // with byte 1 and kind "1151001".
            Assert.Same(first, batch.FindOrThrow("b.xml"));
            Assert.Equal(1, batch.FirstOrDefault("b.xml").Content().ReadByte());
            Assert.Equal("1151001", batch.FirstOrDefault("b.xml").Dictionary().FirstOrDefault("fc_knd"));
            Assert.Equal("<settings/>", batch.GetMainDictionary().Single().Value.Single());
        }

        [Fact]
        public void Containers_SeveralValuesUnderOneKey_AndCopiedBatchSharesThem()
        {
            var batch = new ManagedDocumentBatch();
            var dictionary = (StringStringMultiDictImplementation)batch.GetMainDictionary();
            dictionary.Add("k", "1");
            dictionary.Add("k", "2");
            batch.Add("a.xml", Document(1, "1151001"));

            // The copy shares native containers with its source, so the document added to the copy
            // shows up in the original and "a.xml" then holds two documents.
            var copy = new ManagedDocumentBatch(batch);
            copy.Add("a.xml", Document(2, "1151001"));

            Assert.Equal(new[] { "1", "2" }, dictionary.Single().Value);
            Assert.Equal("1", dictionary.FindOrThrow("k"));
            // The copy's main dictionary is the very same wrapper object, not merely an equal one.
            Assert.Same(dictionary, copy.GetMainDictionary());
            Assert.Equal(2, batch.Single().Value.Count);
        }

        [Fact]
        public void Containers_MissingKey_GiveEmptyValueOrThrow()
        {
            var batch = new ManagedDocumentBatch();
            var dictionary = (StringStringMultiDictImplementation)batch.GetMainDictionary();
            // Arguments are checker type, level, file, text and xpath, matching the field order
            // checked in the result test.
            var message = new CheckMessagePX(CheckerType.task, ResultLevel.error, "a.xml", "text", "");

            // On a miss FirstOrDefault gives an empty string for strings, and for batches an empty
            // document with null content and an empty dictionary, never null itself.
            Assert.Equal("", dictionary.FirstOrDefault("fc_knd"));
            Assert.Equal("", message.FirstOrDefault("none"));
            var empty = batch.FirstOrDefault("none.xml");
            Assert.Null(empty.Content());
            Assert.Empty(empty.Dictionary());
            // FindOrThrow throws a plain Exception carrying the same message for every container
            // kind.
            Assert.Equal("значение не найдено в контейнере", Assert.Throws<Exception>(() => dictionary.FindOrThrow("fc_knd")).Message);
            Assert.Equal("значение не найдено в контейнере", Assert.Throws<Exception>(() => batch.FindOrThrow("none.xml")).Message);
            Assert.Equal("значение не найдено в контейнере", Assert.Throws<Exception>(() => message.FindOrThrow("none")).Message);
        }

        [Fact]
        public void Result_FindsMessagesByTypeAndLevel_AndWritesProtocol()
        {
            using (var result = new CheckResultPX())
            {
                Assert.True(result.AddMessage(new CheckMessagePX(CheckerType.task, ResultLevel.error, "a.xml", "bad INN", "")));
                result.AddMessage(new CheckMessagePX(CheckerType.HasSubset, ResultLevel.error, "b.xml", "no subset", "/x"));

                // GetResultI with a checker type gives only that type's messages, and the error
                // level there holds the one task message.
                var message = ((CheckMessagesPX)result.GetResultI(CheckerType.task)).FindOrThrow(ResultLevel.error);
                Assert.Equal(new[] { "file", "text", "xpath" }, message.Select(f => f.Key));
                Assert.Equal("a.xml", message.FirstOrDefault("file"));
                Assert.Equal("bad INN", message.FirstOrDefault("text"));
                // Without a type GetResultI gathers all messages; both were at error level, so
                // there is one level entry holding two messages.
                Assert.Equal(2, result.GetResultI().Single().Value.Count);
                // Protocol lines read "file: text", each ending with Environment.NewLine; the
                // HasSubset message comes first though it was added second, so the order is not
                // insertion order.
                Assert.Equal("b.xml: no subset" + Environment.NewLine + "a.xml: bad INN" + Environment.NewLine, result.GetProtocol());
            }
        }

        [Fact]
        public void Result_LevelWithNothing_GivesEmptyMessageOrThrows()
        {
            using (var result = new CheckResultPX())
            {
                var messages = (CheckMessagesPX)result.GetResultI(CheckerType.ObjCheckers);

                Assert.Empty(messages.FirstOrDefault(ResultLevel.error));
                Assert.Equal("значение не найдено в контейнере", Assert.Throws<Exception>(() => messages.FindOrThrow(ResultLevel.error)).Message);
                // With no messages the protocol is an empty string.
                Assert.Equal("", result.GetProtocol());
            }
        }
        [Fact]
        public void Dispose_CalledTwice_FreesEachNativePartOnce()
        {
            var batch = new ManagedDocumentBatch();
            var document = Document(1, "1151001");
            batch.Add("a.xml", document);
            var message = new CheckMessagePX(CheckerType.task, ResultLevel.error, "a.xml", "text", "");
            var result = new CheckResultPX();
            result.AddMessage(message);

            // Every wrapper kind, enumerators included, is disposed twice in a row; the test
            // passes only when neither call throws or crashes.
            foreach (var part in new IDisposable[] { document, batch, batch.GetEnumerator(), (IDisposable)batch.GetMainDictionary(),
                                                     batch.GetMainDictionary().GetEnumerator(), message, message.GetEnumerator(),
                                                     (IDisposable)result.GetResultI(CheckerType.task), result })
            {
                part.Dispose();
                part.Dispose();
            }
        }

        [Fact]
        public void NativeRead_AtAnOffset_FillsTheNativeBufferFromThatOffset()
        {
            // read is non-public, so it is reached through reflection; both callbacks take buffer,
            // offset and count and return the number of bytes read.
            var documentRead = typeof(ManagedDocument).GetMethod("read", BindingFlags.NonPublic | BindingFlags.Instance);
            var reads = new Func<IntPtr, int, int, int>[]
            {
                new Cutter.StreamReader(new MemoryStream(new byte[] { 7, 8 })).read,
                (buffer, offset, count) => (int)documentRead.Invoke(new ManagedDocument(new MemoryStream(new byte[] { 7, 8 })), new object[] { buffer, offset, count })
            };
            foreach (var read in reads)
            {
                IntPtr buffer = Marshal.AllocHGlobal(4);
                // Zeroes the unmanaged buffer first, since AllocHGlobal leaves its contents
                // undefined.
                Marshal.Copy(new byte[4], 0, buffer, 4);
                var bytes = new byte[4];

                Assert.Equal(2, read(buffer, 2, 2));
                Marshal.Copy(buffer, bytes, 0, 4);
                Marshal.FreeHGlobal(buffer);
                // Asking for 2 bytes at offset 2 of a 4-byte buffer leaves bytes 0 and 1 at zero
                // and writes the stream's 7 and 8 into bytes 2 and 3.
                Assert.Equal(new byte[] { 0, 0, 7, 8 }, bytes);
            }
        }
    }
}
