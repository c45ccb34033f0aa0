/*
 * Tests call the extractor's non-public static Run and Main by reflection, capturing console
 * output so the printed messages can be checked. Each test gets its own temporary directory, which
 * Dispose deletes. WriteArchive builds a small archive there: all entry bytes first, then one
 * fixed-size header per entry, then the entry count.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace OldOWPExtractor.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Resolved by assembly-qualified name, so it is null if that assembly cannot be loaded,
        /// and every Call then fails.
        /// </summary>
        private static readonly Type Program = Type.GetType("OldOWPExtractor.Program, OldOWPExtractor");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own fresh directory.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The recursive delete also removes the extracted "out" tree.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Any exception thrown by the invoked method surfaces wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private static string Call(string method, params object[] args)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            finally
            {
                // Restoring in finally keeps a failing call from leaving later tests writing into
                // a stale StringWriter.
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        // Entry bytes, then a 148-byte header per entry with the first entry's nearest the end, then the count.
        private string WriteArchive(params (string Path, byte[] Data)[] entries)
        {
            var file = Path.Combine(root, "test.owp");
            using (var bw = new BinaryWriter(File.Create(file)))
            {
                var starts = new uint[entries.Length];
                for (var i = 0; i < entries.Length; i++)
                {
                    starts[i] = (uint)bw.BaseStream.Position;
                    bw.Write(entries[i].Data);
                }
                // Walking backwards puts the first entry's header last, just before the count.
                for (var i = entries.Length - 1; i >= 0; i--)
                {
                    var header = bw.BaseStream.Position;
                    bw.Write(ulong.MaxValue);
                    bw.Write((uint)entries[i].Data.Length);
                    bw.Write(starts[i]);
                    // BinaryWriter writes a length prefix and then the UTF-8 bytes, so
                    // "readme.txt" takes 11 bytes.
                    bw.Write(entries[i].Path);
                    // Pads each header to 148 bytes: for "readme.txt", 8+4+4+11=27 bytes are
                    // written, so 121 zero bytes follow.
                    bw.Write(new byte[148 - (bw.BaseStream.Position - header)]);
                }
                bw.Write((ulong)entries.Length);
            }
            return file;
        }

        [Fact]
        public void RunWritesEveryEntryUnderTheOutputDirectory()
        {
            var entries = new[]
            {
                ("readme.txt", Encoding.ASCII.GetBytes("hello")),
                ("data/maps/level1.map", new byte[] { 1, 2, 3, 0, 255 }),
                ("empty.bin", new byte[0]),
            };
            var output = Path.Combine(root, "out");

            var printed = Call("Run", WriteArchive(entries), output);

            foreach (var (path, data) in entries)
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(output, path)));
            Assert.Contains("All files: 3", printed);
        }

        [Fact]
        public void RunSkipsAnEntryThatLeadsOutsideTheOutputDirectory()
        {
            var output = Path.Combine(root, "out");

            // Joined to the output directory, "../outside.txt" would land directly in root.
            var printed = Call("Run", WriteArchive(("../outside.txt", new byte[] { 1 }), ("inside.txt", new byte[] { 2 })), output);

            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(output, "inside.txt")));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.Contains("Skipping entry outside output directory: ../outside.txt", printed);
        }

        [Fact]
        public void MainRefusesWrongArgumentsAndAMissingFile()
        {
            var output = Path.Combine(root, "out");

            // The cast passes the array as Main's single argument instead of spreading it over
            // params.
            Assert.Contains("Usage: program <input owp file> <output directory>", Call("Main", (object)new[] { "only.owp" }));
            Assert.Contains("Given file doesn't exists.", Call("Main", (object)new[] { Path.Combine(root, "missing.owp"), output }));
            Assert.False(Directory.Exists(output));
        }
    }
}
