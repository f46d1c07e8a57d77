/*
 * Parses an ABIF binary file into its directory entries, lets text entries be changed, and writes
 * the whole file back out. The constructor checks the signature and version, then reads the main
 * entry that points at the directory. It then reads each directory entry, and each entry fetches
 * its own out-of-line data by seeking away and back. WriteFile writes the header and main entry,
 * then every data block larger than 4 bytes, then the directory, so WriteData sets each entry's
 * offset before WriteIndex records it. All multi-byte integers are big-endian, through
 * BinaryExtensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MLPA_Sample_Anonymiser_Support_Tool.File
{
    public class FSAFile
    {
        public FileInfo SourceFile { get; }

        /// <summary>
        /// Main entry read right after the header; its DataOffset locates the directory and its
        /// NumberOfElements gives how many entries to read. WriteFile reuses it to write the header
        /// with a new directory offset.
        /// </summary>
        FSADirectoryEntry index = null;
        public List<FSADirectoryEntry> Entries { get; } = new List<FSADirectoryEntry>();

        public FSAFile(FileInfo SourceFile)
        {
            this.SourceFile = SourceFile;

            // The BinaryExtensions helpers reverse bytes before calling BitConverter, which gives
            // big-endian values only on a little-endian host, so other hosts are refused.
            if (!BitConverter.IsLittleEndian)
                throw new Exception("Endiannes on this system is wrong");

            using (BinaryReader reader = new BinaryReader(SourceFile.OpenRead()))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "ABIF")
                    throw new Exception(SourceFile.Name + " is not in valid FSA file");

                if (reader.ReadBigEndInt16() < 101)
                    throw new Exception(SourceFile.Name + " unsuported file version");

                index = new FSADirectoryEntry(reader, true);
                // Each entry's constructor leaves the stream just past its own 28-byte record, so
                // the loop below reads the records back to back from here.
                reader.BaseStream.Seek(index.DataOffset, SeekOrigin.Begin);
                reader.BaseStream.Flush();

                for (int i = 0; i < index.NumberOfElements; i++)
                {
                   
                    Entries.Add(new FSADirectoryEntry(reader, false));
                }
            }
        }

        public void WriteFile(FileInfo targetFile)
        {
            using (BinaryWriter writer = new BinaryWriter(targetFile.Create()))
            {
                writer.Write(Encoding.ASCII.GetBytes("ABIF"));
                writer.WriteBigEndInt((short)101);
                // The directory goes after everything else: the 6 bytes already written, the
                // 28-byte main entry with its 94 padding bytes, and every block over 4 bytes. For
                // example, blocks of 100 and 20 bytes give 6 + 120 + 28 + 94 = 248. Inline entries
                // add nothing because their data sits inside the directory record.
                int overrideOffset= (int)writer.BaseStream.Position + Entries.Where(x => x.DataSize > 4).Sum(x => x.DataSize) + 28 + FSADirectoryEntry.emptySpaceMainIndex;

                index.WriteIndex(writer, overrideOffset);

                // Out-of-line data is written in order of its original offsets. WriteData replaces
                // each DataOffset with the new position, and the directory loop below writes that
                // value, so this loop must run first.
                foreach (FSADirectoryEntry e in Entries.OrderBy(x=>x.DataOffset).ToArray())
                {
                    e.WriteData(writer);
                }

                // Directory records follow in list order, 28 bytes each, starting at
                // overrideOffset.
                foreach(FSADirectoryEntry e in Entries)
                    e.WriteIndex(writer);
            }
        }

        

        //First FSADirectory is a pointer to where the data offset is
        //to get around reading data in the correct order
        public class FSADirectoryEntry
        {
            /// <summary>
            /// Padding after the main entry; 28 + 94 bytes plus the 6-byte signature and version
            /// make a 128-byte header.
            /// </summary>
            public const int emptySpaceMainIndex = 94;

            byte[] NameBytes { get; }
            public string Name { get; }
            public int Number { get; }
            public short ElementType { get; }
            public short ElementSize { get; }
            public int NumberOfElements { get; private set; }
            public int DataSize { get; private set; }
            public int DataOffset { get; private set; }
            public int DataHandle { get; }

            bool MainEntry { get; }


            public string Text { get => GetAsString(); }
            /// <summary>
            /// Holds the raw bytes for both inline and out-of-line entries. For a main entry with
            /// more than 4 bytes it stays unset, because its data is the directory itself and is
            /// not read here.
            /// </summary>
            public byte[] Data { get; set; }



            /// <summary>
            /// Reads one 28-byte record: name, number, type, element size, element count, data
            /// size, a 4-byte field holding either the offset or the inline data, and the handle.
            /// For a directory entry with more than 4 bytes of data, it seeks to DataOffset, reads
            /// Data and seeks back so the caller can read the next record.
            /// </summary>
            public FSADirectoryEntry(BinaryReader reader, bool MainEntry)
            {
                this.MainEntry = MainEntry;

                NameBytes = reader.ReadBytes(4);
                Name = Encoding.ASCII.GetString(NameBytes);
                Number = reader.ReadBigEndInt32();
                ElementType = reader.ReadBigEndInt16();
                ElementSize = reader.ReadBigEndInt16();
                NumberOfElements = reader.ReadBigEndInt32();
                DataSize = reader.ReadBigEndInt32();

                //if the data size is 4 or less the data is stored in
                //the data offset rather than coeged as a poiter
                if (DataSize > 4)
                    DataOffset = reader.ReadBigEndInt32();
                else
                {
                    // For example, DataSize 2 reads 2 data bytes and then skips 2 padding bytes,
                    // which keeps the record 28 bytes long.
                    Data = reader.ReadBytes(DataSize);
                    reader.ReadBytes(4 - DataSize);
                }

                DataHandle = reader.ReadBigEndInt32();

                //The main index includes some empty space so read 
                //past this
                if (MainEntry)
                    reader.ReadBytes(emptySpaceMainIndex);
                else if (DataSize > 4)
                {
                    long cacheLocation = reader.BaseStream.Position;

                    reader.BaseStream.Seek(DataOffset, SeekOrigin.Begin);
                    reader.BaseStream.Flush();

                    Data = reader.ReadBytes(DataSize);

                    reader.BaseStream.Seek(cacheLocation, SeekOrigin.Begin);
                    reader.BaseStream.Flush();
                }
            }

            public void WriteData(BinaryWriter writer)
            {
                if(DataSize>4)
                {
                    DataOffset = (int)writer.BaseStream.Position;
                    writer.Write(Data);
                }
            }

            //the base stream is no longer available unless we pass the final
            //file name in and calculate the offset from that. This is easier
            public void WriteIndex(BinaryWriter writer, int? overrideOffset=null)
            {
                writer.Write(NameBytes);
                writer.WriteBigEndInt(Number);
                writer.WriteBigEndInt(ElementType);
                writer.WriteBigEndInt(ElementSize);
                writer.WriteBigEndInt(NumberOfElements);
                writer.WriteBigEndInt(DataSize);
                if (DataSize > 4)
                {
                    // The main entry is given the directory position; other entries get nothing
                    // and keep the offset that WriteData just set.
                    DataOffset = overrideOffset??DataOffset;
                    writer.WriteBigEndInt(DataOffset);
                }
                else
                {
                    // Inline data is padded with zeros to fill the 4-byte field, which mirrors how
                    // the constructor reads it.
                    writer.Write(
                        Data
                                .Concat(new byte[4 - DataSize])
                                .ToArray()
                    );
                }

                writer.WriteBigEndInt(DataHandle);

                if (MainEntry)
                    writer.Write(new byte[emptySpaceMainIndex]);
            }

            public void UpdateString(string Value)
            {
                // The 0x12 form stores its length in a single byte, so longer values cannot be
                // encoded.
                if (Value.Length > 255)
                    throw new NotImplementedException("string cannot be longer as 255");

                switch (ElementType)
                {
                    case 0x12:
                        //String is encoded as its length bute + string
                        Data = new byte[] { (byte)Value.Length }.Concat(Encoding.ASCII.GetBytes(Value)).ToArray();
                        break;
                    case 0x13:
                        //Encode string as its byte values and terminate with zero
                        Data = Encoding.ASCII.GetBytes(Value + "\0");
                        break;
                    default:
                        throw new Exception("Trying to update non text field");
                }

                // For example, "AB" becomes 3 bytes in either form, so DataSize and
                // NumberOfElements are both 3. Values that end up 4 bytes or shorter are then
                // written inline rather than as separate data. Call this before WriteFile, because
                // its offset sum reads DataSize.
                DataSize = Data.Length;
                NumberOfElements = Data.Length;
            }

            public string GetAsString()
            {
                switch (ElementType)
                {
                    case 0x12:
                        //String is encoded as its length bute + string
                        return Encoding.ASCII.GetString(Data.Skip(1).Take(DataSize - 1).ToArray());
                    case 0x13:
                        //Encode string as its byte values and terminate with zero
                        return Encoding.ASCII.GetString(Data.TakeWhile(x => x != 0).ToArray());
                    default:
                        //Other data types not handled
                        //Intergers are 4 bytes so hard to present
                        //May need an observer of some kind to look at the data
                        return "";
                }
            }

            public override string ToString()
            {
                return Name + ": " + this.GetAsString();
            }
        }


    }

    static class BinaryExtensions
    {

        /// <summary>
        /// Reads the bytes in file order and reverses them for BitConverter; for example, 00 65
        /// becomes 101.
        /// </summary>
        public static short ReadBigEndInt16(this BinaryReader reader)
            => BitConverter.ToInt16(reader.ReadBytes(2).Reverse().ToArray(), 0);
        public static int ReadBigEndInt32(this BinaryReader reader)
            => BitConverter.ToInt32(reader.ReadBytes(4).Reverse().ToArray(), 0);
        public static long ReadBigEndInt64(this BinaryReader reader)
            => BitConverter.ToInt64(reader.ReadBytes(8).Reverse().ToArray(), 0);

        /// <summary>
        /// The writers mirror the readers, reversing BitConverter output so the file gets the most
        /// significant byte first.
        /// </summary>
        public static void WriteBigEndInt(this BinaryWriter writer, short V)
            => writer.Write(BitConverter.GetBytes(V).Reverse().ToArray());
        public static void WriteBigEndInt(this BinaryWriter writer, int V)
            => writer.Write(BitConverter.GetBytes(V).Reverse().ToArray());
        public static void WriteBigEndInt(this BinaryWriter writer, long V)
            => writer.Write(BitConverter.GetBytes(V).Reverse().ToArray());
    }
}
