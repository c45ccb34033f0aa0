/*
 * Extracts entries from an archive whose index sits at its end. The last 8 bytes hold an entry
 * count, and fixed-size header records are stacked backward in front of it. Run loads the whole
 * file into memory and walks the headers from the end toward the start, parsing each one with
 * ReadHeader. It then copies each entry's byte range to a path under the output directory,
 * skipping any path that IsInsideDirectory rejects.
 */
using System;
using System.IO;

namespace OldOWPExtractor
{
    internal class Program
    {
        /// <summary>
        /// Width of the trailing count field, which is read as an unsigned 64-bit integer.
        /// </summary>
        private static int FilesCountHeader = 8;
        /// <summary>
        /// Byte length of each header record; ReadHeader parses only the leading fields and the
        /// length-prefixed path inside it.
        /// </summary>
        private static int HeaderLength = 148;

        private static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: program <input owp file> <output directory>");
                return;
            }
            var file = args[0];
            var targetDir = args[1];

            if (!File.Exists(file))
            {
                Console.WriteLine("Given file doesn't exists.");
                return;
            }

            Run(file, targetDir);
            Console.WriteLine("Done.\nPress key to close...");
            Console.ReadKey();
        }

        private static void Run(string file, string outputDirectory)
        {
            var data = File.ReadAllBytes(file);
            var fileSize = data.Length;

            Console.WriteLine($"File size: {fileSize:0,0}");

            var iterator = 0;
            // Example: in a 10,000-byte file the count sits at 9,992, the first header at 9,844,
            // and the second at 9,696.
            var currentStart = fileSize - FilesCountHeader;

            if (!Directory.Exists(outputDirectory))
                Directory.CreateDirectory(outputDirectory);

            using (var ms = new MemoryStream(data))
            {
                using (var br = new BinaryReader(ms))
                {
                    br.BaseStream.Seek(currentStart, SeekOrigin.Begin);
                    var rest = br.ReadUInt64();
                    // Post-decrement means a count of 0 reads no headers and a count of 3 runs the
                    // loop three times.
                    while (rest-- > 0)
                    {
                        currentStart -= HeaderLength;
                        br.BaseStream.Seek(currentStart, SeekOrigin.Begin);
                        var fileHeader = ReadHeader(br.ReadBytes(HeaderLength));
                        Console.WriteLine(
                            $"[{iterator++}] File: {fileHeader.Path} " +
                            $"| Size: {fileHeader.Size:0,0} bytes " +
                            $"|  Start: {fileHeader.StartPosition:0,0} bytes");

                        // Path.GetDirectoryName returns an empty string for a bare file name, so
                        // such an entry is written directly into outputDirectory.
                        var entryDirectory = Path.Combine(outputDirectory, Path.GetDirectoryName(fileHeader.Path));
                        var fsOutput = Path.Combine(
                            entryDirectory,
                            Path.GetFileName(fileHeader.Path));

                        // Relative segments such as ".." are resolved before the comparison, so an
                        // entry cannot be written outside outputDirectory.
                        if (!IsInsideDirectory(outputDirectory, fsOutput))
                        {
                            Console.WriteLine($"Skipping entry outside output directory: {fileHeader.Path}");
                            continue;
                        }

                        if (!Directory.Exists(entryDirectory))
                            Directory.CreateDirectory(entryDirectory);

                        br.BaseStream.Seek(fileHeader.StartPosition, SeekOrigin.Begin);
                        // ReadBytes returns fewer bytes than requested if the entry runs past the
                        // end of data.
                        var file2Write = br.ReadBytes((int)fileHeader.Size);
                        File.WriteAllBytes(fsOutput, file2Write);
                    }
                }
            }
            Console.WriteLine($"All files: {iterator}");
        }

        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            var basePath = Path.GetFullPath(baseDirectory);
            // The trailing separator stops a sibling directory such as "out2" from matching the
            // base "out" as a prefix.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }

        private static FileHeader ReadHeader(byte[] data)
        {
            var fileHeader = new FileHeader();
            using (var ms = new MemoryStream(data))
            {
                using (var br = new BinaryReader(ms))
                {
                    // These 8 bytes are stored but never interpreted.
                    fileHeader.Unknown = br.ReadBytes(8);
                    fileHeader.Size = br.ReadUInt32();
                    fileHeader.StartPosition = br.ReadUInt32();
                    // BinaryReader.ReadString reads a 7-bit-encoded length prefix followed by
                    // UTF-8 bytes.
                    fileHeader.Path = br.ReadString();
                }
            }
            return fileHeader;
        }
    }

    internal struct FileHeader
    {
        public byte[] Unknown;
        public uint Size;
        public uint StartPosition;
        public string Path;
    }
}
