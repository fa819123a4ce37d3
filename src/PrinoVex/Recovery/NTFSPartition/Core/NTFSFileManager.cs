/*
 * Rebuilds an NTFS partition's folder tree and file list by reading its Master File Table straight
 * from the raw drive. ScanPartition reads the boot sector on the caller's thread to learn the
 * cluster size and MFT offset, then starts a thread running ReadMFT. ReadMFT follows the MFT's own
 * data runs, parses each 1024-byte record, links folders into the tree breadth-first from the root
 * record, and then adds one table row per file with the drive offset of its record. Stop sets a
 * flag that the loops check between chunks, folders and files, so a running scan ends at the next
 * check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PrinoVex.Gadgets;
using log4net;

namespace PrinoVex.Recovery.NTFSPartition.Core
{
    /// <summary>
    /// Scans an NTFS partition's MFT on its own thread: folders go to the tree (tag: record number),
    /// files to the table with the byte offset of their record, which RecoverFileManager reads.
    /// </summary>
    public class NTFSFileManager : DllImportClass
    {
        /// <summary>
        /// Records are taken to be 1024 bytes; the chunk sizes and the fixup loop rely on it.
        /// </summary>
        private const int RECORD_SIZE = 1024;
        /// <summary>
        /// Record 5 is the root directory in NTFS.
        /// </summary>
        private const ulong ROOT_RECORD = 5;
        /// <summary>
        /// Set by Stop and read by the scan thread; nothing in this class clears it, so a manager
        /// scans only once.
        /// </summary>
        private bool m_threadFlag;
        private string m_driveName;
        /// <summary>
        /// Where the partition starts on the physical drive, in bytes; every cluster offset is
        /// added to it.
        /// </summary>
        private UInt64 m_partOffset;
        private ulong m_clusterSize;
        /// <summary>
        /// Byte offset of MFT record 0 on the drive, not within the partition.
        /// </summary>
        private ulong m_mftOffset;
        private DataTable m_objdtFiles;
        private PartitionData m_objPartitionData;
        /// <summary>
        /// Public so the progress control's TotalRead can read it.
        /// </summary>
        public ulong m_TotalBytesRead;
        public static ILog m_objLogFile = LogManager.GetLogger("class");

        //A record's name, parent, state and times, as read from its $FILE_NAME
        private class Record
        {
            public ulong m_Number;
            public ulong m_Offset;
            public ulong m_Parent;
            public string m_Name;
            public bool m_InUse;
            public bool m_IsFolder;
            public UInt64 m_Size;
            public DateTime m_Create;
            public DateTime m_Modify;
            /// <summary>
            /// Set once the folder is placed in the tree; null marks a folder not placed yet, which
            /// addFolders uses to avoid adding it twice.
            /// </summary>
            public TreeNode m_Node;
        }

        public NTFSFileManager(DataTable p_dtfilelist, PartitionData p_objPartData)
        {
            // Loads the log4net settings from the application configuration each time a manager is
            // made.
            log4net.Config.XmlConfigurator.Configure();
            m_objdtFiles = p_dtfilelist;
            m_objPartitionData = p_objPartData;
        }

        public bool ScanPartition(string p_partitionname, string p_drive, string p_offset, TreeView p_DirStruct, DataGridView p_dgfilelist, bool p_showDeletedItems, string p_sizeofPartition)
        {
            NodeData objTreeNode = new NodeData();
            objTreeNode.setNodeData("machinceName", null, false);
            TreeNode machine = new TreeNode(Environment.MachineName);
            machine.Tag = objTreeNode;
            // An existing top node is reused, so every scanned partition hangs under the one
            // machine node.
            if (p_DirStruct.Nodes.Count == 0)
            {
                p_DirStruct.Nodes.Add(machine);
            }
            else
            {
                machine = p_DirStruct.Nodes[0];
            }
            // The boot sector is read before the thread starts, so a partition that is not NTFS
            // returns false to the caller at once.
            if (readBootSector(p_drive, p_offset) == null)
            {
                m_objLogFile.Error("NTFSFileManager -> ScanPartition() -> Boot sector not found");
                return false;
            }
            m_objPartitionData.SizeofPartition = p_sizeofPartition;
            // machine is captured, so the thread attaches the root folder to the node found above.
            Thread threadInstance = new Thread(delegate () { ReadMFT(p_partitionname, machine); });
            threadInstance.Start();
            return true;
        }

        //The boot sector, which gives the cluster size and the MFT's offset on the drive; null when it is no NTFS boot sector
        private BOOTSECTOR? readBootSector(string p_drive, string p_offset)
        {
            m_driveName = p_drive;
            // Convert throws when the offset is not a number.
            m_partOffset = Convert.ToUInt64(p_offset);
            byte[] boot = ReadFileData(m_partOffset, 512);
            // An NTFS boot sector carries "NTFS" in its OEM ID at byte 3.
            if (boot == null || Encoding.ASCII.GetString(boot, 3, 4) != "NTFS")
            {
                return null;
            }
            // The array is pinned so the GC cannot move it while PtrToStructure reads its bytes.
            GCHandle pinned = GCHandle.Alloc(boot, GCHandleType.Pinned);
            BOOTSECTOR bootSector = (BOOTSECTOR)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(BOOTSECTOR));
            pinned.Free();
            // Bytes per sector times sectors per cluster: 512 × 8 gives 4096.
            m_clusterSize = (ulong)BitConverter.ToUInt16(bootSector.wd_SectorSize, 0) * bootSector.by_ClusterSize;
            // The boot sector gives the MFT in clusters from the partition start: cluster 786432 ×
            // 4096 = 3221225472, plus m_partOffset, is its drive offset.
            m_mftOffset = m_partOffset + (ulong)bootSector.lng_MFTOffset * m_clusterSize;
            return bootSector;
        }

        //Reads every record of the MFT, whose extents are the data runs of its own record 0
        private void ReadMFT(string p_partitionName, TreeNode p_machine)
        {
            m_objPartitionData.StartPgBar(0);
            // Folders are keyed by record number so files and subfolders can find their parent;
            // files are kept in read order.
            Dictionary<ulong, Record> folders = new Dictionary<ulong, Record>();
            List<Record> files = new List<Record>();
            try
            {
                // Record 0 is the MFT's own entry; its data runs say where the rest of the table
                // lies, since the table can be in pieces.
                byte[] first = ReadFileData(m_mftOffset, RECORD_SIZE);
                // Counts records across all extents, so it matches the MFT record number while the
                // extents are in order.
                ulong number = 0;
                foreach (KeyValuePair<ulong, ulong> extent in dataRuns(first))
                {
                    // Reads 64 records (64 KiB) per call; the stop flag is checked before each
                    // chunk.
                    for (ulong done = 0; done < extent.Value && !m_threadFlag; done += 64 * RECORD_SIZE)
                    {
                        // The last chunk of an extent can be shorter: a 100 KiB extent is read as
                        // 64 KiB, then 36 KiB.
                        int count = (int)Math.Min(64 * RECORD_SIZE, extent.Value - done);
                        byte[] chunk = ReadFileData(extent.Key + done, count);
                        // number grows for empty records too, so the numbering stays in step with
                        // the table.
                        for (int at = 0; at + RECORD_SIZE <= count; at += RECORD_SIZE, number++)
                        {
                            Record record = readRecord(chunk, at, number, extent.Key + done + (ulong)at);
                            // Records 0 to 15 are the NTFS system files and are skipped, except
                            // the root.
                            if (record != null && (number >= 16 || number == ROOT_RECORD))
                            {
                                if (record.m_IsFolder)
                                {
                                    folders[number] = record;
                                }
                                else
                                {
                                    files.Add(record);
                                }
                            }
                        }
                        m_TotalBytesRead = (ulong)count;
                        // Invoke runs the update on the UI thread, which owns the progress
                        // control.
                        m_objPartitionData.pgCtrl.Invoke(new Action<NTFSFileManager>(m_objPartitionData.pgCtrl.TotalRead), this);
                    }
                }
                // The root is placed and renamed first, so its whole subtree hangs under the
                // partition's node.
                if (folders.ContainsKey(ROOT_RECORD))
                {
                    folders[ROOT_RECORD].m_Name = "NTFS(" + p_partitionName + ":)";
                    addFolders(folders, folders[ROOT_RECORD], p_machine);
                }
                // Folders whose parent chain never reaches the root, such as those with deleted
                // parents, become their own branches under the machine node.
                foreach (Record folder in folders.Values)
                {
                    if (folder.m_Node == null && !m_threadFlag)
                    {
                        addFolders(folders, folder, p_machine);
                    }
                }
                foreach (Record file in files)
                {
                    if (m_threadFlag)
                    {
                        break;
                    }
                    Record parent;
                    // parent stays null when the file's parent is not a collected folder; its path
                    // is then empty.
                    folders.TryGetValue(file.m_Parent, out parent);
                    // The extension is the text after the last dot; a name with no dot has none.
                    int dot = file.m_Name.LastIndexOf('.');
                    // !file.m_InUse marks deleted files, and m_Offset is the record's drive
                    // offset, from which the file can be read again.
                    m_objdtFiles.Rows.Add(new object[] { null, file.m_Name, file.m_Size, dot < 0 ? null : file.m_Name.Substring(dot + 1),
                        file.m_Create, file.m_Parent.ToString(), file.m_Modify, file.m_Offset, parent == null ? "" : parent.m_Node.FullPath,
                        !file.m_InUse, m_partOffset.ToString(), m_driveName, true });
                    m_objPartitionData.pgCtrl.Invoke(new Progress.UpdatePgBar(m_objPartitionData.pgCtrl.updatePgBar), new object[] { true, file.m_Name });
                }
            }
            catch (Exception e)
            {
                m_objLogFile.Error("NTFSFileManager -> ReadMFT() -> " + e.Message);
            }
            // Runs whether the scan finished, was stopped or threw, so the progress form always
            // closes.
            m_objPartitionData.pgCtrl.closefrm(m_objPartitionData);
        }

        //Adds the folder under its parent, then its subfolders under it
        private void addFolders(Dictionary<ulong, Record> p_folders, Record p_folder, TreeNode p_parent)
        {
            // Breadth-first: each folder taken from the queue gets all its unplaced children from
            // a pass over every folder.
            Queue<Record> pending = new Queue<Record>();
            p_folder.m_Node = newNode(p_folder);
            m_objPartitionData.updateTreeView(p_parent, p_folder.m_Node);
            pending.Enqueue(p_folder);
            while (pending.Count > 0 && !m_threadFlag)
            {
                Record parent = pending.Dequeue();
                foreach (Record child in p_folders.Values)
                {
                    // The number check keeps the root, which is its own parent in NTFS, from
                    // becoming its own child.
                    if (child.m_Node == null && child.m_Parent == parent.m_Number && child.m_Number != parent.m_Number)
                    {
                        child.m_Node = newNode(child);
                        m_objPartitionData.updateTreeView(parent.m_Node, child.m_Node);
                        m_objPartitionData.pgCtrl.Invoke(new Progress.UpdatePgBar(m_objPartitionData.pgCtrl.updatePgBar), new object[] { false, child.m_Name });
                        pending.Enqueue(child);
                    }
                }
            }
        }

        private TreeNode newNode(Record p_folder)
        {
            TreeNode node = new TreeNode(p_folder.m_Name);
            // In-use and deleted folders get different images; a deleted folder uses the same
            // image selected or not.
            node.ImageIndex = p_folder.m_InUse ? 2 : 7;
            node.SelectedImageIndex = p_folder.m_InUse ? 3 : 7;
            NodeData tag = new NodeData();
            // The tag holds the record number as text, the same form ReadMFT writes into each
            // file's parent column.
            tag.setNodeData(p_folder.m_Number.ToString(), m_objdtFiles.TableName, true);
            node.Tag = tag;
            return node;
        }

        //The record at p_at with its fixups applied; null for an empty or extension record
        private Record readRecord(byte[] p_chunk, int p_at, ulong p_number, ulong p_offset)
        {
            // Works on a copy, so the fixups do not alter the chunk.
            byte[] data = new byte[RECORD_SIZE];
            Array.Copy(p_chunk, p_at, data, 0, RECORD_SIZE);
            // A valid record starts with "FILE"; a nonzero base reference at byte 32 marks an
            // extension record, whose attributes belong to another record.
            if (Encoding.ASCII.GetString(data, 0, 4) != "FILE" || BitConverter.ToUInt64(data, 32) != 0)
            {
                return null;
            }
            // Byte 4 gives the offset of the update sequence array.
            int fixups = BitConverter.ToUInt16(data, 4);
            // The last two bytes of each 512-byte sector hold the sequence number; the true bytes
            // sit in the array after its first entry. With a count of 3, bytes 510–511 and
            // 1022–1023 are restored.
            for (int i = 1; i < BitConverter.ToUInt16(data, 6) && i * 512 <= RECORD_SIZE; i++)
            {
                data[i * 512 - 2] = data[fixups + i * 2];
                data[i * 512 - 1] = data[fixups + i * 2 + 1];
            }
            // Bit 0 marks the record in use and bit 1 marks a directory.
            ushort flags = BitConverter.ToUInt16(data, 22);
            Record record = new Record { m_Number = p_number, m_Offset = p_offset, m_InUse = (flags & 1) == 1, m_IsFolder = (flags & 2) == 2 };
            // Walks the attributes from the offset at byte 20, stepping by each one's length,
            // until the 0xFFFFFFFF end marker or the record's end.
            for (int at = BitConverter.ToUInt16(data, 20); at + 24 <= RECORD_SIZE && BitConverter.ToUInt32(data, at) != 0xFFFFFFFF; at += BitConverter.ToInt32(data, at + 4))
            {
                uint type = BitConverter.ToUInt32(data, at);
                // The content offset at +20 is that of a resident attribute; $FILE_NAME is always
                // resident.
                int content = at + BitConverter.ToUInt16(data, at + 20);
                // A zero length would never advance the loop.
                if (BitConverter.ToUInt32(data, at + 4) == 0)
                {
                    break;
                }
                // A later $FILE_NAME replaces the first one unless its namespace byte at +65 is 2,
                // the DOS short name, so long names win.
                if (type == (uint)NTFS_ATTRIBUTE_TYPE.AT_FILENAME && (record.m_Name == null || data[content + 65] != 2))
                {
                    // The low 48 bits are the parent's record number; the top 16 are its sequence
                    // number.
                    record.m_Parent = BitConverter.ToUInt64(data, content) & 0xFFFFFFFFFFFF;
                    record.m_Create = DateTime.FromFileTime(BitConverter.ToInt64(data, content + 8));
                    record.m_Modify = DateTime.FromFileTime(BitConverter.ToInt64(data, content + 16));
                    // The name length at +64 counts UTF-16 characters, hence two bytes each.
                    record.m_Name = unicode2ascii(subArray(data, content + 66, data[content + 64] * 2), data[content + 64] * 2);
                }
                else if (type == (uint)NTFS_ATTRIBUTE_TYPE.AT_DATA && data[at + 9] == 0)
                {
                    // Only the unnamed stream (name length 0 at +9) counts. Byte 8 tells resident
                    // from non-resident: a resident size is the value length at +16, a
                    // non-resident one the real size at +48.
                    record.m_Size = data[at + 8] == 0 ? BitConverter.ToUInt32(data, at + 16) : BitConverter.ToUInt64(data, at + 48);
                }
            }
            // Records with no $FILE_NAME have no name and are dropped.
            return record.m_Name == null ? null : record;
        }

        private static byte[] subArray(byte[] p_data, int p_start, int p_length)
        {
            byte[] part = new byte[p_length];
            Array.Copy(p_data, p_start, part, 0, p_length);
            return part;
        }

        //The extents (drive offset, length in bytes) of the unnamed $DATA of an MFT record
        private List<KeyValuePair<ulong, ulong>> dataRuns(byte[] p_record)
        {
            List<KeyValuePair<ulong, ulong>> extents = new List<KeyValuePair<ulong, ulong>>();
            // The first attribute's offset is at byte 20 of the record.
            int at = BitConverter.ToUInt16(p_record, 20);
            while (BitConverter.ToUInt32(p_record, at) != (uint)NTFS_ATTRIBUTE_TYPE.AT_DATA)
            {
                at += BitConverter.ToInt32(p_record, at + 4);
            }
            // The allocated size caps the total of all extents.
            ulong allocated = BitConverter.ToUInt64(p_record, at + 40);
            long lcn = 0;
            // The run list starts at the offset held at +32 of the attribute and ends at a zero
            // header byte.
            for (int run = at + BitConverter.ToUInt16(p_record, at + 32); p_record[run] != 0 && allocated > 0;)
            {
                // The low nibble is the size of the length field and the high nibble the size of
                // the offset field: 0x31 means a 1-byte length and a 3-byte offset.
                int lengthSize = p_record[run] & 15, offsetSize = p_record[run] >> 4;
                ulong length = 0;
                long delta = 0;
                for (int i = 0; i < lengthSize; i++)
                {
                    length |= (ulong)p_record[run + 1 + i] << (8 * i);
                }
                for (int i = 0; i < offsetSize; i++)
                {
                    delta |= (long)p_record[run + 1 + lengthSize + i] << (8 * i);
                }
                // Offsets are signed: a 1-byte offset of 0xF0 reads as 240 - 256 = -16.
                if (offsetSize > 0 && (p_record[run + lengthSize + offsetSize] & 0x80) != 0)
                {
                    delta -= 1L << (8 * offsetSize);
                }
                // Each run's offset is relative to the previous run's cluster.
                lcn += delta;
                // The last run is clamped so the extents add up to no more than the allocated
                // size.
                ulong bytes = Math.Min(length * m_clusterSize, allocated);
                extents.Add(new KeyValuePair<ulong, ulong>(m_partOffset + (ulong)lcn * m_clusterSize, bytes));
                allocated -= bytes;
                run += 1 + lengthSize + offsetSize;
            }
            return extents;
        }

        //The free bytes of the partition: the clear bits of its cluster bitmap, the data of MFT record 6
        internal ulong FreeBytes(string p_drive, string p_offset)
        {
            // Value throws when the boot sector is not NTFS.
            BOOTSECTOR boot = readBootSector(p_drive, p_offset).Value;
            // The cluster count stops the bit count before the padding bits in the bitmap's last
            // byte.
            ulong clusters = (ulong)boot.lng_TotalSectors / boot.by_ClusterSize, free = 0, cluster = 0;
            // Record 6 is the cluster bitmap file.
            byte[] bitmapRecord = ReadFileData(m_mftOffset + 6 * RECORD_SIZE, RECORD_SIZE);
            foreach (KeyValuePair<ulong, ulong> extent in dataRuns(bitmapRecord))
            {
                foreach (byte bits in ReadFileData(extent.Key, (int)extent.Value))
                {
                    for (int bit = 0; bit < 8 && cluster < clusters; bit++, cluster++)
                    {
                        // A clear bit is a free cluster: byte 0x0F has bits 4 to 7 clear, giving
                        // 4.
                        free += (ulong)(~bits >> bit & 1);
                    }
                }
            }
            return free * m_clusterSize;
        }

        private byte[] ReadFileData(ulong p_offset, int p_count)
        {
            byte[] buffer = ReadBytes(m_driveName, p_offset, p_count);
            if (buffer == null)
            {
                // GetLastWin32Error gives the reason CreateFile failed, kept by its SetLastError =
                // true.
                m_objLogFile.Error("NTFSFileManager -> ReadFileData() -> " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            return buffer;
        }

        public bool Stop(bool p_Flag)
        {
            // With p_Flag the user is asked first; answering No returns false and leaves the scan
            // running.
            if (p_Flag && Util.ShowAlert(DIALOGCAPTION, "Are you sure you want to stop the Recovery Process?", Choice.YESNO) != DialogResult.Yes)
            {
                return false;
            }
            // The scan thread sees the flag at its next check and ends early.
            m_threadFlag = true;
            m_objPartitionData.pgCtrl.closefrm(m_objPartitionData);
            return true;
        }
    }
}
