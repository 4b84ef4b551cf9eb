/*
 * Tests the native-facing pieces of the bridge: a source file built from a native name and stream,
 * and the read-only seekable stream it hands out. They also cover the assembly resolve handler
 * that loads from the bridge's own folder and InitAndLoadDocCircInfo loading its XML file. Managed
 * strings and streams are pinned or turned into handles so they can be passed as native pointers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using DocCircInfoLoader;
using FormatCheck.Managed;
using Xunit;

namespace Backend.Tests
{
    public unsafe class FormatCheckTests
    {
        private static readonly byte[] Bytes = Encoding.UTF8.GetBytes("<Файл ИдФайл=\"NO_NDS_1\"/>");

        /// <summary>
        /// The host's part: the file's name as a native wide string and its content as a native stream.
        /// </summary>
        private static Nds2015SourceFile SourceFile(string name, Stream content)
        {
            fixed (char* nativeName = name)
            {
                // The name is pinned only inside this block; the content goes across as a
                // GCHandle's IntPtr, which keeps the stream reachable from the native side.
                return new Nds2015SourceFile((std.NativeWideString*)nativeName, (std.NativeStream*)GCHandle.ToIntPtr(GCHandle.Alloc(content)));
            }
        }

        private static void LoadDocCircInfo(string fileName)
        {
            fixed (char* nativeName = fileName)
            {
                // The file name is pinned so its characters can be passed as a native wide string.
                Module1.InitAndLoadDocCircInfo((std.NativeWideString*)nativeName);
            }
        }

        [Fact]
        public void SourceFile_GivesNameAndContentOfTheNativeStream()
        {
            var source = SourceFile("NO_NDS_1.xml", new MemoryStream(Bytes));

            var content = new MemoryStream();
            source.CreateContentStream().CopyTo(content);
            Assert.Equal("NO_NDS_1.xml", source.Filename);
            Assert.Equal(Bytes, content.ToArray());
        }

        [Fact]
        public void SourceFile_ContentStream_SeeksAndRefusesToWrite()
        {
            var stream = SourceFile("NO_NDS_1.xml", new MemoryStream(Bytes)).CreateContentStream();

            Assert.Equal(Bytes.Length, stream.Length);
            stream.Position = 2;
            Assert.Equal(Bytes[2], stream.ReadByte());
            Assert.Equal(3, stream.Position);
            // From position 3, a seek of -2 relative to the current position lands at 1.
            Assert.Equal(1, stream.Seek(-2, SeekOrigin.Current));
            Assert.False(stream.CanWrite);
            // Writing and resizing both throw NotSupportedException, matching CanWrite being
            // false.
            Assert.Throws<NotSupportedException>(() => stream.Write(Bytes, 0, 1));
            Assert.Throws<NotSupportedException>(() => stream.SetLength(0));
        }

        [Fact]
        public void SameFolderResolveSetter_AnswersLoadsFromTheBridgeFolder()
        {
            // An assembly that the runtime does not know, in the bridge's folder.
            var file = Path.Combine(Path.GetDirectoryName(typeof(Nds2015SourceFile).Assembly.Location), "SameFolderProbe.dll");
            // An empty assembly with no types is enough, since only its name and location matter
            // here.
            var probe = new System.Reflection.Emit.PersistedAssemblyBuilder(new AssemblyName("SameFolderProbe, Version=1.0.0.0"), typeof(object).Assembly);
            probe.DefineDynamicModule("SameFolderProbe");
            probe.Save(file);
            SameFolderResolveSetter setter;
            // Constructing the setter registers the handler that the test then looks up.
            Module1.ConstructSameFolderResolveSetter(&setter);

            // The test host answers loads first, so the bridge's handler is found and called directly.
            var handlers = (ResolveEventHandler)typeof(System.Runtime.Loader.AssemblyLoadContext)
                .GetField("AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var handler = Assert.Single(handlers.GetInvocationList(), h => h.Method.DeclaringType == typeof(Module1));
            var loaded = (Assembly)handler.DynamicInvoke(null, new ResolveEventArgs("SameFolderProbe, Version=2.0.0.0"));
            Assert.Equal(file, loaded.Location);
            // A name with no file in the folder gives null, which leaves the load to other
            // handlers.
            Assert.Null(Module1.InnerAssemblyResolveEventHandler(null, new ResolveEventArgs("NoSuchAssembly, Version=1.0.0.0")));
        }

        [Fact]
        public void InitAndLoadDocCircInfo_LoadsTheNamedFile()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<DocCircInfo><Doc КНД=\"1151001\"/></DocCircInfo>");

            LoadDocCircInfo(file);

            Assert.Equal("1151001", (string)DocCircInfoLoaderClass.DocCircInfo.Root.Element("Doc").Attribute("КНД"));
            File.Delete(file);
            // After deletion the load fails with an IOException subtype whose message names the
            // path.
            Assert.Contains(file, Assert.ThrowsAny<IOException>(() => LoadDocCircInfo(file)).Message);
        }
    }
}
