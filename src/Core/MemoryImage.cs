/*
 * Holds a program's data as byte blocks keyed by start address, kept in ascending address order.
 * Loaders add blocks with AddFragment, which rejects only a repeated start address. CompressImage
 * then merges adjacent blocks and rejects partial overlaps. Process and Size walk the blocks in
 * address order.
 */
using System;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.Core
{
    internal class MemoryImage
    {
        public delegate void BlockProcessor(UInt32 address, byte[] data);

        private SortedDictionary<UInt32, byte[]> content;

        public MemoryImage()
        {
            content = new SortedDictionary<UInt32, byte[]>();
        }

        public void ClearImage()
        {
            content.Clear();
        }

        /// <summary>
        /// The processor is called once per block, in ascending address order.
        /// </summary>
        public void Process(BlockProcessor processor)
        {
            foreach (KeyValuePair<UInt32, byte[]> item in content)
            {
                processor(item.Key, item.Value);
            }
        }

        public UInt32 GetSize()
        {
            UInt32 size = 0;

            foreach (KeyValuePair<UInt32, byte[]> item in content)
            {
                size += (UInt32)item.Value.Length;
            }
            return size;
        }

        public UInt32 Size
        {
            get { return GetSize(); }
        }

        private InvalidOperationException Overlap(UInt32 address)
        {
            return new InvalidOperationException(string.Format("Data overlap at 0x{0:X4}", address));
        }

        /// <summary>
        /// Null or empty data is ignored. Only an identical start address is caught here; a block
        /// that starts inside another is caught by CompressImage.
        /// </summary>
        public void AddFragment(UInt32 address, byte[] data)
        {
            if(data != null && data.Length > 0)
            {
                if(content.ContainsKey(address))
                {
                    throw (Overlap(address));
                }

                content.Add(address, data);
            }
        }

        /// <summary>
        /// Concatenates the group's blocks in list order into one array stored at the group's start
        /// address. An empty total adds nothing.
        /// </summary>
        private static void AddMergedBlocks(SortedDictionary<UInt32, byte[]> target,
                                                            UInt32 address, LinkedList<byte[]> content)
        {
            //Calculate size
            int length = 0;

            foreach (byte[] block in content)
            {
                length += block.Length;
            }

            //Merge all blocks
            if (length > 0)
            {
                byte[] merged = new byte[length];
                int dst = 0;

                foreach (byte[] block in content)
                {
                    int count = block.Length;

                    Array.Copy(block, 0, merged, dst, count);
                    dst += count;
                }
                target.Add(address, merged);
            }
        }

        /// <summary>
        /// Blocks at 0x10 (4 bytes), 0x14 (4 bytes) and 0x20 (2 bytes) become 0x10 (8 bytes) and
        /// 0x20 (2 bytes). A block at 0x12 after the one at 0x10 throws an overlap. The image is
        /// replaced only at the end, so a throw leaves it unmerged.
        /// </summary>
        public void CompressImage()
        {
            LinkedList<byte[]> group = new LinkedList<byte[]>();
            UInt32 group_addr = 0;
            int group_len = 0;
            SortedDictionary<UInt32, byte[]> new_content = new SortedDictionary<UInt32, byte[]>();

            foreach (KeyValuePair<UInt32, byte[]> item in content)
            {
                //Check for contiguous content
                if(group.Count > 0)
                {
                    // Adding UInt32 and int is done in long, so the group's end address cannot
                    // wrap near the top of the address space.
                    if(item.Key > group_addr + group_len)
                    {
                        //noncontiguous encounter , append current block  , start a new block
                        AddMergedBlocks(new_content, group_addr, group);
                        group.Clear();
                    }
                    else if(item.Key < group_addr + group_len)
                    {
                        //mem overlapping occur
                        throw (Overlap(item.Key));
                    }
                }

                if (group.Count == 0)
                {
                    //Start new group of blocks
                    group_addr = item.Key;
                    group_len = 0;
                }

                group.AddLast(item.Value);
                group_len += item.Value.Length;
            }

            if (group.Count > 0)
            {
                AddMergedBlocks(new_content, group_addr, group);
            }
            content = new_content;
        }
    }
}
