/*
 * Builds small ABIF files byte by byte in temp files and checks that FSAFile reads entry names,
 * texts and raw data, writes updated strings back, and refuses bad headers and unsupported
 * updates. WriteAbif and Find are shared with MainFormTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MLPA_Sample_Anonymiser_Support_Tool.File;
using Xunit;

namespace MLPA_Sample_Anonymiser_Support_Tool.Tests
{
    public class FSAFileTests
    {
        /// <summary>
        /// Gives the low size bytes of value in big-endian order on a little-endian machine:
        /// BigEnd(101, 2) takes 65 00 from GetBytes and reverses it to 00 65.
        /// </summary>
        static byte[] BigEnd(int value, int size) => BitConverter.GetBytes(value).Take(size).Reverse().ToArray();

        /// <summary>
        /// Builds a 28-byte entry: name, number 1, element type, element size, element count (size
        /// / elementSize, so DATA's 6 bytes give 3), data size, offset and a zero handle.
        /// </summary>
        static IEnumerable<byte> Entry(string name, int type, int elementSize, int size, int offset)
            => Encoding.ASCII.GetBytes(name).Concat(BigEnd(1, 4)).Concat(BigEnd(type, 2)).Concat(BigEnd(elementSize, 2))
                .Concat(BigEnd(size / elementSize, 4)).Concat(BigEnd(size, 4)).Concat(BigEnd(offset, 4)).Concat(BigEnd(0, 4));

        // A small ABIF file: header, directory entry and its padding, the out-of-line data, then the
        // entries SMPL (pString), CTNM (cString) and DATA (three shorts).
        internal static string WriteAbif(string sampleName, string magic = "ABIF", int version = 101)
        {
            // SMPL is a pString with a leading length byte ("Patient Smith" gives 14 bytes), CTNM
            // a null-terminated cString, DATA three big-endian shorts.
            byte[][] data =
            {
                new[] { (byte)sampleName.Length }.Concat(Encoding.ASCII.GetBytes(sampleName)).ToArray(),
                Encoding.ASCII.GetBytes("Plate 0001\0"),
                new byte[] { 0, 1, 0, 2, 0, 3 },
            };
            // Magic, version, the 28-byte tdir entry and 94 padding bytes make 128, so data starts
            // there and the directory follows it; for "Patient Smith" that is 128 + 14 + 11 + 6 =
            // 159.
            IEnumerable<byte> bytes = Encoding.ASCII.GetBytes(magic).Concat(BigEnd(version, 2))
                .Concat(Entry("tdir", 1023, 28, 3 * 28, 128 + data.Sum(x => x.Length))).Concat(new byte[94])
                .Concat(data.SelectMany(x => x))
                .Concat(Entry("SMPL", 0x12, 1, data[0].Length, 128))
                .Concat(Entry("CTNM", 0x13, 1, data[1].Length, 128 + data[0].Length))
                .Concat(Entry("DATA", 4, 2, data[2].Length, 128 + data[0].Length + data[1].Length));
            string path = Path.GetTempFileName();
            System.IO.File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        internal static FSAFile.FSADirectoryEntry Find(FSAFile file, string name) => file.Entries.Single(x => x.Name == name);

        [Fact]
        public void ReadsEntriesAndTexts()
        {
            FSAFile file = new FSAFile(new FileInfo(WriteAbif("Patient Smith")));

            Assert.Equal(new[] { "SMPL", "CTNM", "DATA" }, file.Entries.Select(x => x.Name));
            Assert.Equal(new[] { "Patient Smith", "Plate 0001", "" }, file.Entries.Select(x => x.Text));
            Assert.Equal(new byte[] { 0, 1, 0, 2, 0, 3 }, Find(file, "DATA").Data);
        }

        [Fact]
        public void UpdatedTextsSurviveWriteFile()
        {
            FSAFile file = new FSAFile(new FileInfo(WriteAbif("Patient Smith")));
            Find(file, "SMPL").UpdateString("A much longer anonymous sample name");
            Find(file, "CTNM").UpdateString("abc");
            FileInfo target = new FileInfo(Path.GetTempFileName());
            // The target is first filled with 1000 zero bytes so the length check below shows the
            // write replaces it rather than overlaying it.
            System.IO.File.WriteAllBytes(target.FullName, new byte[1000]);
            file.WriteFile(target);

            FSAFile written = new FSAFile(target);
            Assert.Equal(new[] { "A much longer anonymous sample name", "abc", "" }, written.Entries.Select(x => x.Text));
            // "abc" plus its null is 4 bytes, small enough for ABIF to keep inside the entry,
            // which is why the length below counts only SMPL's 36 (1 + 35) and DATA's 6 data
            // bytes.
            Assert.Equal(4, Find(written, "CTNM").DataSize);
            Assert.Equal(new byte[] { 0, 1, 0, 2, 0, 3 }, Find(written, "DATA").Data);
            // A longer file that stood there before is replaced: the copy ends with its directory.
            Assert.Equal(128 + 36 + 6 + 3 * 28, new FileInfo(target.FullName).Length);
        }

        [Fact]
        public void RefusesWhatItCannotHandle()
        {
            // xUnit's Throws<Exception> needs exactly Exception, not a subtype; version 101 is
            // accepted, 100 is not.
            Assert.Throws<Exception>(() => new FSAFile(new FileInfo(WriteAbif("x", magic: "ABIX"))));
            Assert.Throws<Exception>(() => new FSAFile(new FileInfo(WriteAbif("x", version: 100))));

            FSAFile file = new FSAFile(new FileInfo(WriteAbif("x")));
            Assert.Throws<Exception>(() => Find(file, "DATA").UpdateString("name"));
            // 256 characters cannot fit a pString's one-byte length.
            Assert.Throws<NotImplementedException>(() => Find(file, "SMPL").UpdateString(new string('x', 256)));
        }
    }
}
