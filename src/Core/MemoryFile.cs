/*
 * Loads a file of program data into the memory image that this class extends, recording the file's
 * creation time, last-write time and size so later calls can detect a change. The Load methods
 * pick a loader; LoadGenericFile stores that loader and the file name, captures the metadata, then
 * hands the work to the loader. Text loaders reset their own state, clear the image, feed each
 * line to a format-specific AddLine, and finally compress the image. The binary loader stores the
 * whole file as one block at address 0. Reload reruns the stored loader on the stored name.
 */
using System;
using System.IO;

namespace BriraDex.Power.Protocol.Core
{
    internal class MemoryFile : MemoryImage
    {
        public interface IFileLoader
        {
            void Load(string filename, MemoryImage image);
        }

        /// <summary>
        /// Any exception from a line is rethrown with the 1-based number of the line that failed as
        /// inner context. CompressImage runs only after every line has been added, so blocks that
        /// overlap only partly are reported then.
        /// </summary>
        public abstract class TextFileLoader : IFileLoader
        {
            public void Load(string filename, MemoryImage image)
            {
                Reset();
                image.ClearImage();
                using (StreamReader reader = new StreamReader(filename))
                {
                    string line;
                    int count = 1;
                    try
                    {
                        while((line = reader.ReadLine()) != null)
                        {
                            AddLine(line, image);
                            count++;
                        }
                    }
                    catch(Exception e)
                    {
                        throw new Exception(string.Format("Error in HEX file at line {0}", count), e);
                    }
                }
                image.CompressImage();
            }

            protected abstract void AddLine(string line, MemoryImage image);
            protected abstract void Reset();
        }

        /// <summary>
        /// An empty file gives a zero-length array, which AddFragment ignores, so the image stays
        /// empty.
        /// </summary>
        private class BinaryFileLoader : IFileLoader
        {
            public BinaryFileLoader()
            {
            }

            public void Load(string filename, MemoryImage image)
            {
                image.ClearImage();
                using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        int length = (int)stream.Length;
                        byte[] data = reader.ReadBytes(length);

                        image.AddFragment(0, data);
                    }
                }
            }
        }

        private abstract class HexFileLoaderBase : TextFileLoader
        {
            /// <summary>
            /// Accepts upper- and lower-case hex digits. Any other character throws, and the
            /// message gives its offset in the line.
            /// </summary>
            protected byte GetHexNibble(string line, int offset)
            {
                char c = line[offset];
                byte v;

                if (c >= '0' && c <= '9')
                {
                    v = (byte)(c - '0');
                }
                else if (c >= 'A' && c <= 'F')
                {
                    v = (byte)((c - 'A') + 10);
                }
                else if (c >= 'a' && c <= 'f')
                {
                    v = (byte)((c - 'a') + 10);
                }
                else
                {
                    throw new Exception(string.Format("Invalid HEX char at offset {0}", offset));
                }

                return v;
            }

            /// <summary>
            /// The first character is the high nibble, so "3F" at the offset gives 0x3F.
            /// </summary>
            protected byte GetHexByte(string line, int offset)
            {
                return (byte)(GetHexNibble(line, offset) << 4 | GetHexNibble(line, offset + 1));
            }
        }

        /// <summary>
        /// Record addresses are 16-bit; a linear-address record supplies the upper 16 bits, kept in
        /// segment and added to every later data record.
        /// </summary>
        private class HexFileLoader : HexFileLoaderBase
        {
            private class Fragment
            {
                public enum RecordType
                {
                    DataBlock = 0,
                    EndFile = 1,
                    SegAddress = 2,
                    SegStart = 3,
                    LinAddress = 4,
                    LinStart = 5,
                    Unassigned = 256,
                }
                public RecordType type;
                public UInt32 address;
                public byte[] content;

                public Fragment(RecordType t, UInt32 a, byte[] data, UInt32 offset, int length)
                {
                    this.type = t;
                    this.address = a;

                    if (length > 0)
                    {
                        this.content = new byte[length];
                        Array.Copy(data, offset, this.content, 0, length);
                    }
                    else
                    {
                        this.content = null;
                    }
                }
            }

            /// <summary>
            /// Once an end-of-file record is seen, all remaining lines are ignored. Reset clears
            /// this flag and the segment before each load, so a reused loader starts fresh.
            /// </summary>
            private bool done;
            private UInt32 segment;

            public HexFileLoader()
            {
                done = false;
                segment = 0;
            }

            protected override void Reset()
            {
                done = false;
                segment = 0;
            }

            protected override void AddLine(string line, MemoryImage image)
            {
                if (!done)
                {
                    Fragment fragment = ParseLine(line);

                    switch (fragment.type)
                    {
                        case Fragment.RecordType.DataBlock:
                            image.AddFragment(segment + fragment.address, fragment.content);
                            break;

                        // The record's address field must be 0 and it must carry exactly two
                        // bytes. For content 00 08, segment becomes 0x00080000, so a data record
                        // at 0x0010 is stored at 0x00080010.
                        case Fragment.RecordType.LinAddress:
                            if (fragment.address != 0 || fragment.content.Length != 2)
                            {
                                throw new Exception("Invalid record format");
                            }
                            segment = ((UInt32)fragment.content[0] << 24) | ((UInt32)fragment.content[1] << 16);
                            break;

                        case Fragment.RecordType.EndFile:
                            done = true;
                            break;

                        // Segment address, segment start and linear start records are rejected
                        // here, as is any unknown type.
                        default:
                            throw new Exception(string.Format("Invalid record type '{0}'", fragment.type));
                    }
                }
            }

            private Fragment ParseLine(string line)
            {
                int length = line.Length;
                int checksum, n;

                // A line needs a colon plus an even number of hex digits, at least five bytes in
                // total: count, two address bytes, type, checksum.
                if (length < 11 || (length % 2) != 1 || line[0] != ':')
                {
                    throw (new Exception("Invalid HEX line format"));
                }

                length = (length - 1) / 2;

                byte[] frg = new byte[length];

                for (n = 0; n < length; n++)
                {
                    frg[n] = GetHexByte(line, (n * 2) + 1);
                }

                // The count byte covers only the data, so the decoded bytes must number count + 5.
                if (length != frg[0] + 5)
                {
                    throw new Exception("Invalid HEX line count");
                }

                // The sum of all bytes, checksum included, must be 0 modulo 256. Example:
                // ":0400100001020304E2" decodes to nine bytes whose sum is 0x100, so it passes; it
                // is a data record of four bytes at address 0x0010.
                checksum = 0;
                for (n = 0; n < length; n++)
                {
                    checksum = (checksum + frg[n]) & 0xFF;
                }

                if (checksum != 0)
                {
                    throw new Exception("Invalid HEX line checksum");
                }

                Fragment.RecordType type = (Fragment.RecordType)frg[3];
                UInt32 addr = ((UInt32)frg[1] << 8) | frg[2];

                return new Fragment(type, addr, frg, 4, length - 5);
            }
        }

        /// <summary>
        /// Handles S-record files. Data records go straight into the image at their own address. A
        /// count record is checked against the number of data records added since the last Reset.
        /// </summary>
        private class SrecFileLoader : HexFileLoaderBase
        {
            private class Fragment
            {
                public enum RecordType
                {
                    Header = 0, //Manufacurer info
                    Data16 = 1,
                    Data24 = 2,
                    Data32 = 3,
                    DataCount = 5,
                    Start32 = 7,
                    Start24 = 8,
                    Start16 = 9,
                }
                public RecordType type;
                public UInt32 address;
                public byte[] content;

                public Fragment(RecordType t, UInt32 a, byte[] data, int offset, int length)
                {
                    this.type = t;
                    this.address = a;

                    if (length > 0)
                    {
                        this.content = new byte[length];
                        Array.Copy(data, offset, this.content, 0, length);
                    }
                    else
                    {
                        this.content = null;
                    }
                }
            }

            private int data_count;

            public SrecFileLoader()
            {
                data_count = 0;
            }

            protected override void Reset()
            {
                data_count = 0;
            }

            protected override void AddLine(string line, MemoryImage image)
            {
                Fragment fragment = ParseLine(line);

                switch (fragment.type)
                {
                    case Fragment.RecordType.Data16:
                    case Fragment.RecordType.Data24:
                    case Fragment.RecordType.Data32:
                        image.AddFragment(fragment.address, fragment.content);
                        data_count++;
                        break;

                    case Fragment.RecordType.Header:
                    case Fragment.RecordType.Start32:
                    case Fragment.RecordType.Start24:
                    case Fragment.RecordType.Start16:
                        //Assuming no actions required
                        break;

                    // The 16-bit address field of a count record holds the expected number of data
                    // records.
                    case Fragment.RecordType.DataCount:
                        if (fragment.address != data_count)
                        {
                            throw new Exception("Data count mismatch");
                        }
                        break;

                    default:
                        throw new Exception(string.Format("Invalid record type '{0}'", fragment.type));
                }
            }

            private Fragment ParseLine(string line)
            {
                int length = line.Length;

                // A line needs an 'S', a type digit, and an even number of characters in total, so
                // the rest forms whole hex bytes.
                if (length < 6 || (length & 1) != 0 || line[0] != 'S')
                {
                    throw new Exception("SREC line has invalid length");
                }

                // Types outside the enum, such as 4 or 6, parse with a 2-byte address but are then
                // rejected in AddLine.
                Fragment.RecordType type = (Fragment.RecordType)GetHexNibble(line, 1);
                int addr_len;

                switch (type)
                {
                    case Fragment.RecordType.Data16:
                    case Fragment.RecordType.Start16:
                        addr_len = 2;
                        break;

                    case Fragment.RecordType.Data24:
                    case Fragment.RecordType.Start24:
                        addr_len = 3;
                        break;

                    case Fragment.RecordType.Data32:
                    case Fragment.RecordType.Start32:
                        addr_len = 4;
                        break;

                    // Header, count and unknown types use a 2-byte address field.
                    default:
                        addr_len = 2;
                        break;
                }

                byte[] srec = new byte[(length - 2) / 2];
                int off = 2;
                int pos = 0;

                while (off < length)
                {
                    srec[pos] = GetHexByte(line, off);
                    off += 2;
                    pos++;
                }

                int size = srec[0];

                // The count byte covers address, data and checksum, so the decoded bytes after the
                // type must number count + 1. The count must leave room for the address and the
                // checksum.
                if (srec.Length != size + 1 || size < addr_len + 1)
                {
                    throw new Exception("SREC line is wrong length");
                }

                // The low byte of the sum of count, address and data must equal the ones'
                // complement of the checksum byte. Example: "S1070010AABBCCDDDA" sums to 0x325,
                // and ~0xDA is 0x25, so it passes; it is four data bytes at address 0x0010.
                int checksum = 0;
                int n;

                for(n = 0; n < size; n++)
                {
                    checksum += srec[n];
                }

                if ((checksum & 0xFF) != (~srec[size] & 0xFF))
                {
                    throw new Exception("SREC checksum error");
                }

                UInt32 addr = 0;

                // The address is big-endian: bytes 00 10 give 0x0010.
                for (n = 0; n < addr_len; n++)
                {
                    addr = (addr << 8) | srec[n + 1];
                }

                // Data starts after the count byte and the address. Its length is count minus
                // address length minus 1, which leaves out the checksum.
                return new Fragment(type, addr, srec, addr_len + 1, size - addr_len - 1);
            }

        }

        private string file_name;
        private DateTime file_created;
        private DateTime file_modified;
        private long file_size;
        private IFileLoader file_loader;

        /// <summary>
        /// The metadata is captured before the load runs, so ReloadRequired compares against the
        /// file as it was when loading began.
        /// </summary>
        private void LoadGenericFile(string filename, IFileLoader loader)
        {
            file_name = filename;
            file_loader = loader;            

            FileInfo info = new FileInfo(filename);
            file_created = info.CreationTime;
            file_modified = info.LastWriteTime;
            file_size = info.Length;

            loader.Load(filename, this);
        }

        public void LoadHexFile(string filename)
        {
            LoadGenericFile(filename, new HexFileLoader());
        }

        public void LoadSrecFile(string filename)
        {
            LoadGenericFile(filename, new SrecFileLoader());
        }

        public void LoadBinaryFile(string filename)
        {
            LoadGenericFile(filename, new BinaryFileLoader());
        }

        /// <summary>
        /// The file counts as changed if its creation time, last-write time or length differs from
        /// what the last load recorded.
        /// </summary>
        public bool ReloadRequired()
        {
            FileInfo info = new FileInfo(file_name);

            return (info.CreationTime != file_created ||
                    info.LastWriteTime != file_modified ||
                    info.Length != file_size);
        }

        /// <summary>
        /// Reuses the same loader instance. Text loaders reset their own state at the start of
        /// Load, so their counters and segment do not carry over.
        /// </summary>
        public void Reload()
        {
            LoadGenericFile(file_name, file_loader);
        }

    }
}
