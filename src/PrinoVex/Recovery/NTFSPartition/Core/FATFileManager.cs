/*
 * Lists the files and folders of a FAT32 volume by reading the raw device, parsing its 32-byte
 * directory entries and publishing them as TreeView nodes and as rows of a DataTable.
 * ScanPartition checks the boot sector, works out where the data region starts and starts a worker
 * thread. For a normal volume the worker follows FAT cluster chains from the root
 * (ReadFATCompletely, then traverseSubDirectories). For a partition marked as formatted it sweeps
 * every sector for directory signatures (ReadFormattedFATCompletely, getDirectoryEntries,
 * traverse). Both paths share one breadth-first queue of pending directories, a running folder
 * number, the parsed boot sector and the in-memory FAT, so one instance can run only one scan at a
 * time. UI updates go out through events whose handlers read what the scanner last stored in the
 * mediator, and Stop sets a flag that every scan loop polls.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Collections;
using System.Windows.Forms;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;
using System.Management;
using PrinoVex.Gadgets;
using PrinoVex.Recovery.NTFSPartition.Core;
using log4net;

namespace PrinoVex.Recovery.NTFSPartition.Core{
    /// <summary>
    /// A scan needs the two-argument constructor. The default one leaves the mediator, the
    /// directory queue and the event handlers unset, and the worker methods use them without null
    /// checks; startProgressBar, for example, is invoked directly.
    /// </summary>
    public class FATFileManager:DllImportClass
    {
        /// <summary>
        /// All events share this parameterless signature. Handlers get their data from
        /// m_objMediater, which the scanner fills (fileorfld, filefldname, the tree nodes) just
        /// before it raises an event.
        /// </summary>
        public delegate void FileorFolderFound();
        /// <summary>
        /// Raised after each folder node has been handed to the mediator. registerEvents binds it
        /// to updateDataTable.
        /// </summary>
        public event FileorFolderFound folderFound;
        /// <summary>
        /// Raised after each file row is added to the table. registerEvents binds it to
        /// updateCount.
        /// </summary>
        public event FileorFolderFound fileFound;
        /// <summary>
        /// stopProgressBar and startProgressBar are invoked without a null check, so they must have
        /// handlers; registerEvents supplies StartProgressBar and StopProgressBar.
        /// </summary>
        public event FileorFolderFound stopProgressBar;
        public event FileorFolderFound startProgressBar;
        public event FileorFolderFound LastCount;
        /// <summary>
        /// Cancellation flag that every scan loop polls. Stop sets it, and the constructor is the
        /// only place that sets it back to false.
        /// </summary>
        private bool                    m_threadFlag;
        /// <summary>
        /// Next number to give a folder node. The number is stored in the node's NodeData and
        /// written into the two parent-number columns of each file row found in that folder, which
        /// is how rows are tied to nodes. It starts at 1 and is set back to 1 when a scan finishes.
        /// </summary>
        private ulong                   m_SequenceNo;
        private string                  m_driveName;
        /// <summary>
        /// FIFO of DirectoryTable objects whose contents are still to be listed. Folders are
        /// enqueued as they are found and dequeued one per traversal call, so directories are
        /// listed breadth-first.
        /// </summary>
        private Queue                   m_objSubDirectories;
        /// <summary>
        /// Receives one row per file found. The worker replaces it with the table carried in
        /// ThreadData when it starts.
        /// </summary>
        private DataTable               m_objdtFiles;
        private PartitionData           m_objPartitionData;
        private MediaterClass           m_objMediater;
        /// <summary>
        /// The worker's ThreadData, stored when a worker method starts. Later methods read the
        /// partition name, drive, partition size and progress control from it.
        /// </summary>
        private ThreadData              m_objThreadParam;
        /// <summary>
        /// Absolute byte offsets of directory clusters already reached during the formatted sweep;
        /// a signature found at one of these offsets is not turned into an orphan folder. Only
        /// ReadFormattedFATCompletely creates the list, so getDirectoryEntries and traverse rely on
        /// it having run first.
        /// </summary>
        private ArrayList               m_allDIRMarkers;
        /// <summary>
        /// Parsed boot sector. Every offset and size calculation below reads its geometry, so
        /// ScanPartition or ReadBootSectorAndFAT must load it before any cluster read.
        /// </summary>
        internal FATBootSector          m_fat_boot_sector;

        /// <summary>
        /// Raw copy of the first FAT, four bytes per cluster entry, which readFATTable indexes
        /// directly.
        /// </summary>
        public byte[]                   m_FATbuffer;
        /// <summary>
        /// Size of the latest directory read (one cluster, or one 64 KiB block in the formatted
        /// sweep), not a running total. The progress control receives this instance in each
        /// TotalRead call.
        /// </summary>
        public ulong                    m_TotalBytesRead;
        /// <summary>
        /// One static logger shared by all instances and by the static WorkerThreadHandler.
        /// </summary>
        public static ILog m_objLogFile = LogManager.GetLogger("class");

        #region Constructor region
        /// <summary>
        /// Default Constructor
        /// </summary>
        public FATFileManager()
        {
            // Only the counter is set. Such an instance still serves ReadBootSectorAndFAT and
            // ReadFileData, which need only m_driveName and the logger.
            m_SequenceNo = 1;
        }
        public FATFileManager(DataTable p_dtfilelist, PartitionData p_objPartData)
        {
            m_SequenceNo = 1;
            // log4net is configured from the application configuration each time an instance is
            // built.
            log4net.Config.XmlConfigurator.Configure();
            // Removing the handler before adding it keeps one subscription of the static handler
            // however many instances are constructed.
            AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(WorkerThreadHandler);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(WorkerThreadHandler);
            m_objMediater = new MediaterClass();
            m_objSubDirectories = new Queue();
            m_objdtFiles = p_dtfilelist;
            m_objPartitionData = p_objPartData;
            m_threadFlag = false;
            registerEvents();
        }
        #endregion

        //Registration Done to update all events on form
        private void registerEvents()
        {
            folderFound += new FileorFolderFound(updateDataTable);
            fileFound += new FileorFolderFound(this.updateCount);
            startProgressBar += new FileorFolderFound(StartProgressBar);
            stopProgressBar += new FileorFolderFound(StopProgressBar);
        }
        //Removes invalid characters from a sting
        private string removeInvalidChar(string p_FileName)
        {
            // Returns the name with each character from the framework's invalid-path list, and
            // '?', turned into '_', all spaces removed and '$' turned into '_'.
            bool firstPass = true;
            char[] invalidFileNameChars = System.IO.Path.InvalidPathChars;
            char FileNameChar = '?';
            foreach (char c in invalidFileNameChars)
            {
                p_FileName = p_FileName.Replace(c, '_');
                // The flag makes the extra '?' replacement run once, on the first pass, instead of
                // once per invalid character.
                if (firstPass)
                {
                    firstPass = false;
                    p_FileName = p_FileName.Replace(FileNameChar, '_');
                }
            }
            // Removing spaces strips the padding of 8.3 names, so "README  " + "." + "TXT" becomes
            // "README.TXT". Real spaces in long names go too, so "My File.doc" becomes
            // "MyFile.doc".
            p_FileName = p_FileName.Replace(" ", String.Empty);
            p_FileName = p_FileName.Replace('$', '_');
            return p_FileName;
        }
        //To get datetime from Date integer variable and time variable
        private DateTime GetDateTime(UInt32 p_Date, UInt32 p_Time)
        {
            // Unpacks a FAT packed date word and time word. Impossible values, such as month 0 or
            // day 0, make the DateTime constructor throw; that is logged and the default DateTime
            // (year 1, midnight) is returned.
            ushort year = 0;
            ushort month = 0;
            ushort day = 0;
            ushort hour = 0;
            ushort min = 0;
            ushort sec = 0;
            DateTime dt = new DateTime();
            try
            {
                //Year
                year = (UInt16)(p_Date >> 9);
                // The top seven bits of the date word count years from 1980.
                year += 1980;
                //Month
                month = (UInt16)(p_Date << 7);
                // Shifting left and truncating to 16 bits drops the year bits, and shifting right
                // by 12 leaves bits 8 to 5, the month.
                month >>= 12;
                //Day
                day = (UInt16)(p_Date << 11);
                // The same shift pair keeps bits 4 to 0, the day of the month. The hour is the top
                // five bits of the time word.
                day >>= 11;
                //Hour
                hour = (UInt16)(p_Time >> 11);
                //Min
                min = (UInt16)(p_Time << 5);
                // Bits 10 to 5 of the time word hold the minute.
                min >>= 10;
                //Seconds
                sec = (UInt16)(p_Time << 11);
                sec >>= 11;
                // Seconds are stored in two-second units in bits 4 to 0. For a time word of 0x6A2F
                // this gives hour 13, minute 17 and a field of 15, doubled to 30 seconds.
                sec *= 2;
                dt = new DateTime(year, month, day, hour, min, sec);
            }
            catch (Exception p_obj)
            {
                m_objLogFile.Error("FATFileManager -> GetDateTime : " + p_obj.Message);
            }
            return dt;
        }
        //To get file name from long and short data
        private string GetFileName(IntPtr p_ptrtoBuff)
        {
            // Marshals the long-name entry at the pointer; callers always pass the current entry.
            // Its three name parts hold UTF-16 code units. They are joined as one hex string,
            // passed to StringToByteArray and decoded as Unicode, then the 0x0000 terminator and
            // the 0xFFFF padding that fill the end of the last part are dropped.
            FATLongEntry longEntry = (FATLongEntry)Marshal.PtrToStructure(p_ptrtoBuff, typeof(FATLongEntry));
            return System.Text.Encoding.Unicode.GetString(StringToByteArray(
                          System.BitConverter.ToString(longEntry.FileNameFirstPart).Replace("-", "")
                         +  System.BitConverter.ToString(longEntry.FileNameSecondPart).Replace("-", "")
                         + System.BitConverter.ToString(longEntry.FileNameThirdPart).Replace("-", ""))).Replace("\0","").Replace("\uFFFF", "");
        }
        //Scanning Logical Partition
        public unsafe bool ScanPartition(string p_partitionname, string p_drive, string p_offset, TreeView p_DirStruct, DataGridView p_dgfilelist, bool p_showDeletedItems, string p_sizeofPartition)
        {
            // Returns true only when the worker thread has been started. An unopenable device, an
            // unrecognised boot sector, bad geometry or an exception returns false. The method
            // returns at once; the listing itself arrives later through the events. p_offset and
            // p_sizeofPartition are decimal byte counts in strings.
            m_driveName = p_drive;
            // This read-only handle is used only for the boot sector and is closed before
            // returning. The worker opens its own handles through ReadFileData, which uses
            // m_driveName set above.
            IntPtr hDevice = DllImportClass.CreateFile(p_drive, GENERIC_READ, SHARE_READ_MODE, IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS, IntPtr.Zero);
            Thread threadInstance;
            NodeData objTreeNode;
            TreeNode p_parentNode;
            bool started = false;

            // A handle value of -1 is INVALID_HANDLE_VALUE; the Win32 error text is logged.
            if (hDevice.ToInt32() == -1)
            {
                string message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                m_objLogFile.Error(" FATFileManager -> ScanPartition()-> " + message);
                return false;
            }
            objTreeNode =new NodeData();
            objTreeNode.setNodeData("machinceName", null, false);
            p_parentNode = new TreeNode(Environment.MachineName);
            p_parentNode.ImageIndex = 0;
            p_parentNode.SelectedImageIndex = 0;
            p_parentNode.Tag = objTreeNode;
            // The machine-name node is added only to an empty tree; otherwise the existing first
            // top-level node is reused, so repeated scans share one top node. That node becomes
            // the worker's root node, and the worker replaces its Tag with a "root" NodeData.
            if (p_DirStruct.Nodes.Count == 0)
            {
                p_DirStruct.Nodes.Add(p_parentNode);
            }
            else
            {
                p_parentNode = p_DirStruct.Nodes[0];
            }
            try
            {
                int bytesread;
                byte[] Buffer = new byte[512];
                UInt64 ReadBoot = 0;
                UInt64 RootDirOffset = 0;
                // Pinning Buffer keeps the raw pointer valid for ReadFile and for PtrToStructure.
                fixed (byte* tempBufferPtr = Buffer)
                {
                    // ReadBoot ends up as p_offset + 512 in both branches; the branches differ
                    // only in the extra seek to a nonzero partition offset.
                    if (Convert.ToUInt64(p_offset) != 0)
                    {
                        moveptr(hDevice, Convert.ToUInt64(p_offset));
                        ReadBoot = Convert.ToUInt64(p_offset) + 512;
                    }
                    else
                    {
                        ReadBoot = Convert.ToUInt64(p_offset) + 512;
                    }
                    IntPtr p1 = new IntPtr(tempBufferPtr);
                    moveptr(hDevice, 3072);
                    // The 512 bytes read after these seeks are what gets parsed as the boot sector
                    // below.
                    DllImportClass.ReadFile(hDevice, tempBufferPtr, 512, &bytesread, 0);
                    p1 = new IntPtr(tempBufferPtr);

                    moveptr(hDevice,ReadBoot);
                    Marshal.Copy(Buffer,0,p1,84);

                    m_fat_boot_sector = (FATBootSector)Marshal.PtrToStructure(p1, typeof(FATBootSector));
                    // Only two patterns of the first three jump bytes are accepted. Any other
                    // pattern is logged as "Boot sector not found" and the method returns false.
                    if ((m_fat_boot_sector.JumpInstruction[0] == 0xEB && m_fat_boot_sector.JumpInstruction[1] == 0x58 && m_fat_boot_sector.JumpInstruction[2] == 0x90) || (m_fat_boot_sector.JumpInstruction[0] == 0xEB && m_fat_boot_sector.JumpInstruction[1] == 0x00 && m_fat_boot_sector.JumpInstruction[2] == 0x90))
                    {
                        UInt32 reservedSectors = m_fat_boot_sector.ReservedSectorCount;
                        UInt32 sectorsPerFAT = m_fat_boot_sector.SectorPerFAT;
                        UInt32 totalFATS = m_fat_boot_sector.NumberOfFATS;
                        int bytespersec = BitConverter.ToInt16(m_fat_boot_sector.BytePerSector, 0);
                        UInt32 sectorsPerCluster = Convert.ToUInt32(m_fat_boot_sector.SectorPerCluster);
                        UInt64 partitionSize = Convert.ToUInt64(p_sizeofPartition);
                        // Geometry check: bytes per sector must be a positive multiple of 512,
                        // sectors per cluster nonzero, and one FAT copy no larger than the whole
                        // partition. A failure is only logged, so no thread starts and false is
                        // returned.
                        if (bytespersec < 512 || bytespersec % 512 != 0 || sectorsPerCluster == 0 || (UInt64)sectorsPerFAT * (UInt64)bytespersec > partitionSize)
                        {
                            m_objLogFile.Error("FATFileManager -> ReadBootSector() -> Boot sector geometry is not valid");
                        }
                        else
                        {
                            // Offset of the data region from the partition start: reserved sectors
                            // plus all FAT copies, in bytes. With 32 reserved sectors, 1000
                            // sectors per FAT, 2 FATs and 512-byte sectors this is (32 + 2000) ×
                            // 512 = 1,040,384. p_offset is added below to make it absolute.
                            RootDirOffset = Convert.ToUInt64((reservedSectors + (sectorsPerFAT * totalFATS)) * bytespersec);
                            // readasFormatted selects the sector-by-sector sweep instead of the
                            // FAT chain walk.
                            if (!m_objPartitionData.readasFormatted)
                            {
                                threadInstance = new Thread(new ParameterizedThreadStart(ReadFATCompletely));
                            }
                            else
                            {
                                threadInstance = new Thread(new ParameterizedThreadStart(ReadFormattedFATCompletely));
                            }
                            ThreadData thrdParm = new ThreadData(p_partitionname, p_drive, RootDirOffset + Convert.ToUInt64(p_offset), p_parentNode, p_dgfilelist, m_objdtFiles, false,m_objPartitionData,p_showDeletedItems, p_offset, partitionSize);
                            // The thread is not marked as a background thread, so it keeps the
                            // process alive until the scan ends or is stopped.
                            threadInstance.Start(thrdParm);
                            started = true;
                        }
                    }
                    else
                    {
                        m_objLogFile.Error("FATFileManager -> ReadBootSector() -> Boot sector not found");
                    }
                }
            }
            catch (Exception e)
            {
                m_objLogFile.Error("FATFileManager -> ReadBootSector() ->" + e.Message);
            }
            // The handle is closed on every path after a successful open, including the rejected
            // boot sector and a caught exception.
            DllImportClass.CloseHandle(hDevice);
            return started;
        }

        //Reads the boot sector and the FAT again, for recovery from a scan loaded from a file
        internal unsafe void ReadBootSectorAndFAT(string p_drive, string p_offset)
        {
            // Reloads the boot sector and the FAT so that cluster offsets and chains can be
            // computed without a new scan. Unlike ScanPartition, it makes no jump-byte or geometry
            // check.
            byte[] boot;
            m_driveName = p_drive;
            // Here the boot sector is read directly at p_offset, with no extra seeks.
            ReadFileData(out boot, Convert.ToUInt64(p_offset), 512);
            fixed (byte* bootPtr = boot)
            {
                m_fat_boot_sector = (FATBootSector)Marshal.PtrToStructure(new IntPtr(bootPtr), typeof(FATBootSector));
            }
            ulong bytespersec = BitConverter.ToUInt16(m_fat_boot_sector.BytePerSector, 0);
            // The FAT starts right after the reserved sectors and is SectorPerFAT ×
            // bytes-per-sector long. With offset 1,048,576, 32 reserved sectors and 512-byte
            // sectors it starts at 1,064,960; 1000 sectors give 512,000 bytes, or 128,000 entries.
            ReadFileData(out m_FATbuffer, Convert.ToUInt64(p_offset) + m_fat_boot_sector.ReservedSectorCount * bytespersec, m_fat_boot_sector.SectorPerFAT * bytespersec);
        }

        //Join the high word of the start cluster with its low word
        private UInt32 addHigherByteToStartCluster(byte[] p_HighByte, UInt16 p_StartCluster)
        {
            // Builds the 32-bit start cluster from the entry's 16-bit low word and its two
            // high-word bytes. On a little-endian machine, Location 0x1234 with high bytes {0x05,
            // 0x00} gives the bytes 34 12 05 00, which read back as 0x00051234.
            UInt32 StartCluster=0;

            byte[] temphsc = BitConverter.GetBytes(p_StartCluster);
            byte[] joinedBytes=null;
            joinedBytes = new byte[temphsc.Length + 2];
            for (int k = 0; k < temphsc.Length; k++)
            {
                joinedBytes[k] = temphsc[k];
            }
            joinedBytes[temphsc.Length] = p_HighByte[0];
            // The fourth byte is either copied from p_HighByte[1] or left at 0; the else-if branch
            // also writes 0, so both paths give the same number.
            if (p_HighByte[1] != 0)
            {
                joinedBytes[temphsc.Length + 1] = p_HighByte[1];
            }
            else if (p_HighByte[0] != 0)
            {
                joinedBytes[temphsc.Length + 1] = 0x0;
            }
            StartCluster = BitConverter.ToUInt32(joinedBytes, 0);
            return StartCluster;
        }

        //Read 28 bit FAT file system
        private unsafe void ReadFATCompletely(object p_objThreadParam)
        {
            // Worker entry for a normal scan. It loads the whole FAT, lists the root directory
            // cluster by cluster, queues each subfolder with its cluster chain, then drains the
            // queue through traverseSubDirectories.
            int buffCount = 0;
            bool fileIsNotEmpty = true;
            bool flag = true;
            bool hasLongName = false;
            string longName = null;
            m_TotalBytesRead = 0;
            byte[] buffer = null;
            ArrayList ClusterChain = null;
            DirectoryTable NodeDt = null;
            TreeNode rootnode = null;
            UInt32 StartClusterNo=0;
            m_objThreadParam = (ThreadData)p_objThreadParam;
            // The mediator gets the partition data here, so event handlers can reach the form for
            // this partition.
            m_objMediater.objcurrPData = m_objThreadParam.objPdata;
            m_objMediater.threadFlag = false;
            m_objdtFiles = m_objThreadParam.dtFiles;
            TreeNode thrdrootnode = m_objThreadParam.rootNode;
            NodeData objT = new NodeData();
            // objT is the root node's Tag, and it is reused at the first root entry to give the
            // root its folder number.
            objT.setNodeData("root", m_objdtFiles.TableName, true);
            thrdrootnode.Tag = objT;
            m_objThreadParam.objPdata.SizeofPartition = m_objThreadParam.sizeofPartition.ToString();
            int bytespersec = BitConverter.ToInt16(m_fat_boot_sector.BytePerSector, 0);
            // Absolute offset of the first FAT. The reserved count comes from the boot sector held
            // by m_objPartitionData.m_objFAT, while SectorPerFAT and the sector size come from
            // this instance's copy.
            UInt64 FirstFATOffset = Convert.ToUInt64(m_objPartitionData.m_PartitionInfo.partitionOffset) + ((ulong)m_objPartitionData.m_objFAT.m_fat_boot_sector.ReservedSectorCount * (ushort)bytespersec);
            // The whole FAT is read once; every chain below is then built from memory.
            ReadFileData(out m_FATbuffer, FirstFATOffset, Convert.ToUInt64(m_fat_boot_sector.SectorPerFAT * bytespersec));
            // The root chain is built from cluster 2 regardless of the boot sector's contents.
            readFATTable(2, out ClusterChain);
            // The chain is null only when m_objPartitionData is null. A partial chain left by a
            // false return from readFATTable is still walked. Returning here happens before the
            // progress bar starts, so there is nothing to stop.
            if (ClusterChain == null || ClusterChain.Count == 0)
            {
                return;
            }
            if(flag)
            {
                startProgressBar();
                flag = false;
            }
            // One root cluster per pass. A set m_threadFlag ends the walk before the next cluster.
            while (buffCount < ClusterChain.Count && !m_threadFlag)
            {
                int loopCount = 0;
                UInt64 dataoffset = 0;
                StartClusterNo = (UInt32)ClusterChain[buffCount];
                dataoffset = getOffsetFromClusterNo(StartClusterNo);
                // One whole cluster is read at its absolute offset, e.g. 512 × 8 = 4096 bytes, or
                // 128 entries.
                if (ReadFileData(out buffer, dataoffset, Convert.ToUInt32(bytespersec * Convert.ToUInt16(m_fat_boot_sector.SectorPerCluster))))
                {
                    m_TotalBytesRead = (UInt64)(bytespersec * m_fat_boot_sector.SectorPerCluster);
                    // Invoke runs TotalRead on the progress control's UI thread and waits for it.
                    // The call is skipped once the scan is cancelled.
                    if (!m_threadFlag)
                        m_objThreadParam.objPdata.pgCtrl.Invoke(new Progress.TotalBytesReadFAT(m_objThreadParam.objPdata.pgCtrl.TotalRead), new object[] { this });
                    do
                    {
                        fixed (byte* tempBufferPtr = buffer)
                        {
                            IntPtr p1 = new IntPtr(tempBufferPtr);
                            // The entry at loopCount is copied over the first 32 bytes of the same
                            // buffer, which were already parsed, and is marshalled from there. p1
                            // therefore always points at the current entry, which GetFileName
                            // depends on. At loopCount 0 the copy is onto itself.
                            Marshal.Copy(buffer, loopCount, p1, 32);

                            FATShortEntry STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));

                            // An entry whose first name byte and attributes are both zero marks
                            // the end of the directory and sets fileIsNotEmpty, which ends the
                            // entry loop for this cluster.
                            if (m_TotalBytesRead > m_objThreadParam.sizeofPartition || (STEntry.FileName[0] == 0 && STEntry.FileAttributes == 0))
                            {
                                fileIsNotEmpty = false;
                            }
                            else
                            {
                                // The first root entry that is not a volume label creates the
                                // root's DirectoryTable. Since objT is still the root's Tag, the
                                // root takes the current number, 1 on a fresh scan, which is why
                                // root file rows carry "1" as their parent number.
                                if (NodeDt == null && (STEntry.FileAttributes & 8) != 8)
                                {
                                    NodeDt = new DirectoryTable();
                                    NodeDt.m_ParentNode = thrdrootnode;
                                    objT.setNodeData(m_SequenceNo++.ToString(), m_objdtFiles.TableName, true);
                                }
                                // Volume label: bit 0x08 set and not the long-name value 0x0F. It
                                // becomes a node under the root, named by its 11 raw bytes plus
                                // "(partition:)". NodeDt's parent node is pointed at it, so later
                                // root file rows use the label node's path.
                                if ((STEntry.FileAttributes & 8) == 8 && STEntry.FileAttributes != 15)
                                {
                                    NodeDt = new DirectoryTable();
                                    String directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "") + System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", ""))) + "(" + m_objThreadParam.partitionName + ":)";
                                    directory = removeInvalidChar(directory);
                                    rootnode=new TreeNode(directory);
                                    rootnode.ImageIndex = 1;
                                    rootnode.SelectedImageIndex = 1;
                                    objT = new NodeData();
                                    // The label node takes the current number; the counter is
                                    // advanced only after NodeDt has copied it.
                                    objT.setNodeData(m_SequenceNo.ToString(), m_objdtFiles.TableName, true);
                                    rootnode.Tag = objT;
                                    m_objMediater.SetTreeView(rootnode, thrdrootnode, m_objThreadParam.objPdata);
                                    m_objMediater.fileorfld = false;
                                    if (folderFound != null && !m_threadFlag)
                                    {
                                        folderFound();
                                    }
                                    NodeDt.m_SequenceNo = m_SequenceNo;
                                    NodeDt.m_ParentNode = rootnode;
                                    m_SequenceNo++;
                                }
                                else if ((STEntry.FileAttributes & 16) == 16 && STEntry.FileAttributes != 15 && STEntry.Location != 0)
                                {
                                    // Directory entry: bit 0x10 set, not a long-name entry, and a
                                    // nonzero low start-cluster word. A pending long name is used
                                    // and then cleared so it cannot attach to a later entry. The
                                    // short-name fallback joins the 8 and 3 bytes without a dot,
                                    // unlike file names.
                                    NodeDt = new DirectoryTable();
                                    string directory = null;
                                    if (hasLongName)
                                    {
                                        if (!String.IsNullOrEmpty(longName))
                                        {
                                            directory = longName;
                                        }
                                        else
                                        {
                                            directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                            directory += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                        }
                                        longName = null;
                                        hasLongName = false;
                                    }
                                    else
                                    {
                                        directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                        directory += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                    }
                                    TreeNode tnode = null;
                                    directory = removeInvalidChar(directory);
                                    tnode = new TreeNode(directory);
                                    // A first name byte of 0xE5 marks a deleted entry. Its node
                                    // gets image 7 and its DirectoryTable is flagged deleted,
                                    // which traverseSubDirectories passes on to everything inside
                                    // it.
                                    if (STEntry.FileName[0] != 0xE5)
                                    {
                                        tnode.ImageIndex = 2;
                                        tnode.SelectedImageIndex = 3;
                                        NodeDt.m_isDeleted = false;
                                    }
                                    else
                                    {
                                        tnode.ImageIndex = 7;
                                        tnode.SelectedImageIndex = 7;
                                        NodeDt.m_isDeleted = true;
                                    }
                                    objT = new NodeData();
                                    objT.setNodeData(m_SequenceNo.ToString(), m_objdtFiles.TableName, true);
                                    tnode.Tag = objT;
                                    // The folder goes under the volume label node if one was seen,
                                    // otherwise under the root.
                                    if (rootnode != null)
                                    {
                                        m_objMediater.SetTreeView(tnode, rootnode, m_objThreadParam.objPdata);
                                    }
                                    else
                                    {
                                        m_objMediater.SetTreeView(tnode, thrdrootnode, m_objThreadParam.objPdata);
                                    }
                                    m_objMediater.fileorfld = false;
                                    if (folderFound != null && !m_threadFlag)
                                    {
                                        folderFound();
                                    }
                                    NodeDt.m_SequenceNo = m_SequenceNo;
                                    NodeDt.m_ParentNode = tnode;
                                    UInt32 startCluster = 0;
                                    // The high word is joined only when nonzero; with a zero high
                                    // word both paths give the same number.
                                    if (STEntry.HighBit[0] != 0 || STEntry.HighBit[1] != 0)
                                    {
                                        startCluster = addHigherByteToStartCluster(STEntry.HighBit, STEntry.Location);
                                    }
                                    else
                                    {
                                        startCluster = STEntry.Location;
                                    }
                                    // The chain is built now from the in-memory FAT and stored
                                    // with the directory, so traverseSubDirectories can read its
                                    // clusters in order.
                                    readFATTable(startCluster, out NodeDt.m_ClusterChain);
                                    // Subfolders are queued, not listed at once, which gives
                                    // breadth-first order.
                                    m_objSubDirectories.Enqueue(NodeDt);
                                    m_SequenceNo++;
                                }
                                else if (STEntry.FileAttributes == 15)
                                {
                                    // Attribute value exactly 0x0F marks a long-name entry. These
                                    // come before their short entry with the last part first, so
                                    // each part is prepended: parts "NOP" then "ABCDEFGHIJKLM"
                                    // build "ABCDEFGHIJKLMNOP".
                                    hasLongName = true;
                                    longName = GetFileName(p1) + longName;
                                }
                                else if ((STEntry.FileAttributes & 0x1) == 0x1 || (STEntry.FileAttributes & 0x2) == 0x2 || (STEntry.FileAttributes & 0x04) == 0x04 || (STEntry.FileAttributes & 0x20) == 0x20)
                                {
                                    // File entry: read-only, hidden, system or archive bit set. In
                                    // the root, entries that match no branch above, such as
                                    // attributes 0 with a nonzero name, are passed over without
                                    // stopping.
                                    if ((STEntry.FileAttributes & 8) != 8 && (STEntry.FileAttributes & 16) != 16 && STEntry.FileAttributes != 15)
                                    {
                                        FileMetaData p_file = new FileMetaData();
                                        if (hasLongName)
                                        {
                                            if (!String.IsNullOrEmpty(longName))
                                            {
                                                p_file.m_Name = longName;
                                            }
                                            else
                                            {
                                                p_file.m_Name = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                                p_file.m_Name += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                            }
                                            longName = null;
                                            hasLongName = false;
                                        }
                                        else
                                        {
                                            p_file.m_Name = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                            p_file.m_Name = p_file.m_Name + "." + System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                        }
                                        p_file.m_Size = STEntry.SizeOfFile;
                                        p_file.m_Name = removeInvalidChar(p_file.m_Name);
                                        p_file.m_CreateDateTime = GetDateTime(STEntry.CreateDate, STEntry.CreateTime);
                                        p_file.m_LastModifiedDateTime = GetDateTime(STEntry.ModifyDate, STEntry.ModifyTime);
                                        // The type is the text after the last dot, so
                                        // "report.final.pdf" gives "pdf". A name without a dot
                                        // leaves m_Type unset.
                                        int extnLen = p_file.m_Name.LastIndexOf('.');
                                        if (extnLen != -1)
                                        {
                                            p_file.m_Type = p_file.m_Name.Substring(extnLen + 1, p_file.m_Name.Length - extnLen - 1);
                                        }
                                        UInt32 startCluster = 0;
                                        if (STEntry.HighBit[0] != 0 || STEntry.HighBit[1] != 0)
                                        {
                                            startCluster = addHigherByteToStartCluster(STEntry.HighBit, STEntry.Location);
                                        }
                                        else
                                        {
                                            startCluster = STEntry.Location;
                                        }
                                        // The two rows differ only in the deleted column. The
                                        // columns are: null, name, size, type, created, parent
                                        // number, modified, parent number, parent path, deleted,
                                        // start cluster as text, drive, false.
                                        if (STEntry.FileName[0] == 0xE5)
                                        {
                                            m_objdtFiles.Rows.Add(new object[] { 
                                                                              null, 
                                                                              p_file.m_Name, 
                                                                              p_file.m_Size, 
                                                                              p_file.m_Type, 
                                                                              p_file.m_CreateDateTime, 
                                                                              "1", 
                                                                              p_file.m_LastModifiedDateTime, 
                                                                              "1",
                                                                              NodeDt.m_ParentNode.FullPath, 
                                                                              true, 
                                                                              startCluster.ToString(),
                                                                              m_objThreadParam.drive,
																			  false
                            });
                                        }
                                        else
                                        {
                                            m_objdtFiles.Rows.Add(new object[] { 
                                                                              null, 
                                                                              p_file.m_Name, 
                                                                              p_file.m_Size, 
                                                                              p_file.m_Type, 
                                                                              p_file.m_CreateDateTime, 
                                                                              "1", 
                                                                              p_file.m_LastModifiedDateTime, 
                                                                              "1",
                                                                              NodeDt.m_ParentNode.FullPath, 
                                                                              false, 
                                                                              startCluster.ToString(),
                                                                              m_objThreadParam.drive,
																			  false
                            });
                                        }
                                        // The mediator fields are set before fileFound fires
                                        // because updateCount reads them.
                                        m_objMediater.fileorfld = true;
                                        m_objMediater.filefldname = p_file.m_Name;
                                        if (fileFound != null)
                                        {
                                            fileFound();
                                        }
                                    }
                                }
                                try
                                {
                                    // DoEvents pumps the message queue of the calling thread. Any
                                    // exception is logged and the scan goes on.
                                    Application.DoEvents();
                                }
                                catch (Exception p_e)
                                {
                                    m_objLogFile.Error("Application.DoEvent() -> " + p_e.Message );
                                }
                            }
                        }
                        loopCount = loopCount + 32;
                        // The entry loop ends at the cluster boundary or at the end marker.
                        if (loopCount >= (bytespersec * m_fat_boot_sector.SectorPerCluster) || fileIsNotEmpty == false)
                        {
                            break;
                        }
                    } while (!m_threadFlag);
                }
                else
                {
                    // A failed cluster read returns at once. This skips the queue drain, the
                    // progress-bar stop and the counter reset below.
                    return;
                }
                buffCount++;
            }
            // Each call lists one queued directory. The loop ends when the queue is empty or a
            // cluster read fails.
            while (traverseSubDirectories())
            {
            }
            // The queue, folder counter and byte count are reset so the instance can scan again.
            stopProgressBar();
            m_objSubDirectories.Clear();
            m_SequenceNo = 1;
            m_TotalBytesRead = 0;
        }
        //Traverse every children file and folder for 28 bit FAT
        private unsafe bool traverseSubDirectories()
        {
            // Lists one queued directory across its whole cluster chain and queues its subfolders.
            // Returns true after handling one directory, even one found invalid, and false when
            // the queue is empty or a cluster read fails.
            byte[] buffer = null;
            bool isDeleted = false;
            bool notEmpty = true;
            bool hasLongName = false;
            string longName = null;
            NodeData objT = new NodeData();
            DirectoryTable dt = null;
            DirectoryTable babydt = null;

            if (m_objSubDirectories.Count == 0)
            {
                return false;
            }
            dt = (DirectoryTable)m_objSubDirectories.Dequeue();
            // Everything inside a deleted directory is also reported as deleted.
            isDeleted = dt.m_isDeleted;
            if (dt == null)
            {
                return false;
            }
            int clusChainCounter = 0;
            UInt32 StartClusterNo = 0;
            // Listing stops at the end of the chain, on cancellation, or once notEmpty turns
            // false, which happens at an end marker or an unexpected entry.
            while (clusChainCounter < dt.m_ClusterChain.Count && !m_threadFlag && notEmpty!=false)
            {
                int i = 0;
                UInt64 loc = 0;
                StartClusterNo = (UInt32)dt.m_ClusterChain[clusChainCounter];
                loc = getOffsetFromClusterNo(StartClusterNo);
                int bytespersec = BitConverter.ToInt16(m_fat_boot_sector.BytePerSector, 0);
                if (ReadFileData(out buffer, loc, Convert.ToUInt32(bytespersec * Convert.ToUInt16(m_fat_boot_sector.SectorPerCluster))))
                {
                    m_TotalBytesRead = (UInt64)(bytespersec * m_fat_boot_sector.SectorPerCluster);
                    if (!m_threadFlag)
                        m_objThreadParam.objPdata.pgCtrl.Invoke(new Progress.TotalBytesReadFAT(m_objThreadParam.objPdata.pgCtrl.TotalRead), new object[] { this });
                    do
                    {
                        fixed (byte* tempBufferPtr = buffer)
                        {
                            IntPtr p1 = new IntPtr(tempBufferPtr);
                            FATShortEntry STEntry;
                            // A real directory's first cluster starts with "." (0x2E) and then
                            // "..". If either is missing, notEmpty turns false and the directory
                            // adds nothing. Otherwise the third entry is loaded and i stays 64, so
                            // the step at the bottom moves on to 96.
                            if (clusChainCounter == 0 && i == 0)
                            {
                                Marshal.Copy(buffer, i, p1, 32);
                                STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                                i = i + 32;
                                if (STEntry.FileName[0] == 0x2E)
                                {
                                    Marshal.Copy(buffer, i, p1, 32);
                                    STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                                    i = i + 32;
                                    if (STEntry.FileName[0] != 0x2E || STEntry.FileName[1] != 0x2E)
                                    {
                                        notEmpty = false;
                                    }
                                    else
                                    {
                                        Marshal.Copy(buffer, i, p1, 32);
                                        STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                                    }
                                }
                                else
                                {
                                    notEmpty = false;
                                }
                            }
                            else
                            {
                                Marshal.Copy(buffer, i, p1, 32);
                                STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                            }
                            // Same end test as for the root: a zero first name byte together with
                            // zero attributes.
                            if (m_TotalBytesRead > m_objThreadParam.sizeofPartition || (STEntry.FileName[0] == 0 && STEntry.FileAttributes == 0))
                            {
                                notEmpty = false;
                            }
                            else if (notEmpty)
                            {
                                if ((STEntry.FileAttributes & 16) == 16 && STEntry.FileAttributes != 15 && STEntry.Location != 0)
                                {
                                    babydt = new DirectoryTable();
                                    string directory = null;
                                    if (hasLongName)
                                    {
                                        if (!String.IsNullOrEmpty(longName))
                                        {
                                            directory = longName;
                                        }
                                        else
                                        {
                                            directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                            directory += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                        }
                                        longName = null;
                                        hasLongName = false;
                                    }
                                    else
                                    {
                                        directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                        directory += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                    }
                                    TreeNode tnode = null;
                                    directory = removeInvalidChar(directory);
                                    tnode = new TreeNode(directory);
                                    // A subfolder is marked deleted if its own entry is or if its
                                    // containing directory is.
                                    if (!isDeleted && STEntry.FileName[0] != 0xE5)
                                    {
                                        tnode.ImageIndex = 2;
                                        tnode.SelectedImageIndex = 3;
                                        babydt.m_isDeleted = false;
                                    }
                                    else
                                    {
                                        tnode.ImageIndex = 7;
                                        tnode.SelectedImageIndex = 7;
                                        babydt.m_isDeleted = true;
                                    }
                                    objT = new NodeData();
                                    objT.setNodeData(m_SequenceNo.ToString(), m_objdtFiles.TableName, true);
                                    tnode.Tag = objT;
                                    // The node is attached under the node of the directory being
                                    // listed.
                                    m_objMediater.SetTreeView(tnode, dt.m_ParentNode, m_objThreadParam.objPdata);
                                    m_objMediater.fileorfld = false;
                                    if (folderFound != null && !m_threadFlag)
                                    {
                                        folderFound();
                                    }
                                    babydt.m_SequenceNo = m_SequenceNo;
                                    babydt.m_ParentNode = tnode;
                                    UInt32 startCluster = 0;
                                    if (STEntry.HighBit[0] != 0 || STEntry.HighBit[1] != 0)
                                    {
                                        startCluster = addHigherByteToStartCluster(STEntry.HighBit, STEntry.Location);
                                    }
                                    else
                                    {
                                        startCluster = STEntry.Location;
                                    }
                                    readFATTable(startCluster, out babydt.m_ClusterChain);
                                    m_objSubDirectories.Enqueue(babydt);
                                    m_SequenceNo++;
                                }
                                else if (STEntry.FileAttributes == 15)
                                {
                                    hasLongName = true;
                                    longName = GetFileName(p1) + longName;
                                }
                                else if ((STEntry.FileAttributes & 0x1) == 0x1 || (STEntry.FileAttributes & 0x2) == 0x2 || (STEntry.FileAttributes & 0x04) == 0x04 || (STEntry.FileAttributes & 0x20) == 0x20)
                                {
                                    if ((STEntry.FileAttributes & 8) != 8 && (STEntry.FileAttributes & 16) != 16 && STEntry.FileAttributes != 15)
                                    {
                                        FileMetaData p_file = new FileMetaData();
                                        if (hasLongName)
                                        {
                                            if (!String.IsNullOrEmpty(longName))
                                            {
                                                p_file.m_Name = longName;
                                            }
                                            else
                                            {
                                                p_file.m_Name = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                                p_file.m_Name += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                            }
                                            longName = null;
                                            hasLongName = false;
                                        }
                                        else
                                        {
                                            p_file.m_Name = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                            p_file.m_Name = p_file.m_Name + "." + System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                        }
                                        p_file.m_Size = STEntry.SizeOfFile;
                                        p_file.m_Name = removeInvalidChar(p_file.m_Name);
                                        p_file.m_CreateDateTime = GetDateTime(STEntry.CreateDate, STEntry.CreateTime);
                                        p_file.m_LastModifiedDateTime = GetDateTime(STEntry.ModifyDate, STEntry.ModifyTime);
                                        int extnLen = p_file.m_Name.LastIndexOf('.');
                                        if (extnLen != -1)
                                        {
                                            p_file.m_Type = p_file.m_Name.Substring(extnLen + 1, p_file.m_Name.Length - extnLen - 1);
                                        }
                                        m_objMediater.fileorfld = true;
                                        m_objMediater.filefldname = p_file.m_Name;
                                        // A failure adding the row is logged, and fileFound is
                                        // still raised for the entry.
                                        try
                                        {
                                            UInt32 startCluster = 0;
                                            if (STEntry.HighBit[0] != 0 || STEntry.HighBit[1] != 0)
                                            {
                                                startCluster = addHigherByteToStartCluster(STEntry.HighBit, STEntry.Location);
                                            }
                                            else
                                            {
                                                startCluster = STEntry.Location;
                                            }
                                            // Rows take their parent number and path from the
                                            // directory being listed. They are flagged deleted
                                            // when the entry or the directory is.
                                            if (STEntry.FileName[0] == 0xE5 || isDeleted == true)
                                            {
                                                m_objdtFiles.Rows.Add(new object[] { 
                                                                                  null, 
                                                                                  p_file.m_Name, 
                                                                                  p_file.m_Size, 
                                                                                  p_file.m_Type, 
                                                                                  p_file.m_CreateDateTime, 
                                                                                  dt.m_SequenceNo.ToString(), 
                                                                                  p_file.m_LastModifiedDateTime, 
                                                                                  dt.m_SequenceNo.ToString(),
                                                                                  dt.m_ParentNode.FullPath, 
                                                                                  true, 
                                                                                  startCluster.ToString(),
                                                                                  m_objThreadParam.drive,
																				  false
                                });
                                            }
                                            else
                                            {
                                                m_objdtFiles.Rows.Add(new object[] { 
                                                                                  null, 
                                                                                  p_file.m_Name, 
                                                                                  p_file.m_Size, 
                                                                                  p_file.m_Type, 
                                                                                  p_file.m_CreateDateTime, 
                                                                                  dt.m_SequenceNo.ToString(), 
                                                                                  p_file.m_LastModifiedDateTime, 
                                                                                  dt.m_SequenceNo.ToString(),
                                                                                  dt.m_ParentNode.FullPath, 
                                                                                  false, 
                                                                                  startCluster.ToString(),
                                                                                  m_objThreadParam.drive,
																				  false
                                });
                                            }
                                        }
                                        catch (Exception p_ex)
                                        {
                                            m_objLogFile.Error("FATFileManager -> traverseSubDirectories() : " + p_ex.Message);
                                        }
                                        if (fileFound != null)
                                        {
                                            fileFound();
                                        }
                                    }
                                    else
                                    {
                                        // An entry with file bits that also has 0x08 or 0x10, for
                                        // example 0x30 with a zero start cluster, ends this
                                        // directory's listing.
                                        notEmpty = false;
                                    }
                                }
                                else
                                {
                                    // Any other entry, such as a volume label or attributes 0 with
                                    // a nonzero name, also ends the listing here, unlike in the
                                    // root.
                                    notEmpty = false;
                                }
                                try
                                {
                                    Application.DoEvents();
                                }
                                catch (Exception p_e)
                                {
                                    m_objLogFile.Error("Application.DoEvent() -> " + p_e.Message);
                                }
                            }
                        }
                        i = i + 32;
                        // The entry loop ends at the cluster boundary or once notEmpty turns
                        // false.
                        if (i >= (BitConverter.ToInt16(m_fat_boot_sector.BytePerSector, 0) * m_fat_boot_sector.SectorPerCluster) || notEmpty == false)
                        {
                            break;
                        }
                    } while (!m_threadFlag);
                }
                else
                {
                    // A failed read returns false, which ends the caller's drain loop; directories
                    // still queued are then dropped by Clear.
                    return false;
                }
                clusChainCounter++;
            }
            return true;
        }
        //For Deleted Items
        private unsafe bool getDirectoryEntries(ulong p_ulDIROffset, TreeNode p_rootNode, string p_rootNodeSeqNo)
        {
            // Formatted-volume path. It lists one cluster at the absolute offset p_ulDIROffset and
            // attaches subfolders under p_rootNode. Files are written with p_rootNodeSeqNo and
            // p_rootNode's path and are always flagged deleted. It then drains the queue through
            // traverse and empties it; the return value is always true.
            bool notEmpty = true;
            bool hasLongName = false;
            UInt32 totalOffset = 0;
            UInt16 BpS = BitConverter.ToUInt16(m_fat_boot_sector.BytePerSector, 0);
            // Exactly one cluster is read, e.g. 512 × 8 = 4096 bytes; no FAT chain is followed
            // here.
            UInt32 size = (UInt32)BpS * (UInt32)Convert.ToUInt16(m_fat_boot_sector.SectorPerCluster);
            byte[] buffer = null;
            string longName = null;
            NodeData objT = null;
            TreeNode folder = null;
            DirectoryTable Dt = null;

            if (ReadFileData(out buffer, p_ulDIROffset, size))
            {
                while (totalOffset < size && notEmpty != false && !m_threadFlag)
                {
                    fixed (byte* tempBufferPtr = buffer)
                    {
                        IntPtr p1 = new IntPtr(tempBufferPtr);
                        Marshal.Copy(buffer, (int)totalOffset, p1, 32);
                        FATShortEntry STEntry;

                        STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                        // This test runs at every position, not only the first. A "." entry must
                        // be followed by "..", else listing stops; when both are present they are
                        // skipped and the next entry is loaded.
                        if (STEntry.FileName[0] == 0x2E)
                        {
                            totalOffset = totalOffset + 32;
                            Marshal.Copy(buffer, (int)totalOffset, p1, 32);
                            STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                            totalOffset = totalOffset + 32;
                            if (STEntry.FileName[0] != 0x2E || STEntry.FileName[1] != 0x2E)
                            {
                                notEmpty = false;
                            }
                            else
                            {
                                Marshal.Copy(buffer, (int)totalOffset, p1, 32);
                                STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                            }
                        }
                        // totalOffset, the position within this cluster, is compared with the
                        // partition size; the zero-name, zero-attribute end marker also stops the
                        // listing.
                        if (totalOffset > m_objThreadParam.sizeofPartition || (STEntry.FileName[0] == 0 && STEntry.FileAttributes == 0))
                        {
                            notEmpty = false;
                        }
                        else if (notEmpty)
                        {
                            // A volume label becomes a folder node under p_rootNode. Its
                            // DirectoryTable gets no start cluster and is never queued; it only
                            // serves as the parent for later folder nodes.
                            if ((STEntry.FileAttributes & 8) == 8 && STEntry.FileAttributes != 15)
                            {
                                Dt = new DirectoryTable();
                                String directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "") + System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", ""))) + "(" + m_objThreadParam.partitionName + ":)";
                                directory = removeInvalidChar(directory);
                                folder = new TreeNode(directory);
                                folder.ImageIndex = 7;
                                folder.SelectedImageIndex = 7;
                                objT = new NodeData();
                                objT.setNodeData(m_SequenceNo.ToString(), m_objdtFiles.TableName, true);
                                folder.Tag = objT;
                                m_objMediater.SetTreeView(folder, p_rootNode, m_objThreadParam.objPdata);
                                m_objMediater.fileorfld = false;
                                if (folderFound != null && !m_threadFlag)
                                {
                                    folderFound();
                                }
                                Dt.m_SequenceNo = m_SequenceNo;
                                Dt.m_ParentNode = folder;
                                m_SequenceNo++;
                            }
                            else if ((STEntry.FileAttributes & 16) == 16 && STEntry.FileAttributes != 15 && STEntry.Location != 0)
                            {
                                // Folders found on this path always get image 7 and are flagged
                                // deleted. They go under the volume label folder when one was seen
                                // earlier in this cluster.
                                Dt = new DirectoryTable();
                                string directory = null;
                                if (hasLongName)
                                {
                                    if (!String.IsNullOrEmpty(longName))
                                    {
                                        directory = longName;
                                    }
                                    else
                                    {
                                        directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                        directory += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                    }
                                    longName = null;
                                    hasLongName = false;
                                }
                                else
                                {
                                    directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                    directory += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                }
                                TreeNode tnode = null;
                                directory = removeInvalidChar(directory);
                                tnode = new TreeNode(directory);
                                tnode.ImageIndex = 7;
                                tnode.SelectedImageIndex = 7;
                                Dt.m_isDeleted = true;
                                objT = new NodeData();
                                objT.setNodeData(m_SequenceNo.ToString(), m_objdtFiles.TableName, true);
                                tnode.Tag = objT;
                                if (folder != null)
                                {
                                    m_objMediater.SetTreeView(tnode, folder, m_objThreadParam.objPdata);
                                }
                                else
                                {
                                    m_objMediater.SetTreeView(tnode, p_rootNode, m_objThreadParam.objPdata);
                                }
                                m_objMediater.fileorfld = false;
                                if (folderFound != null && !m_threadFlag)
                                {
                                    folderFound();
                                }
                                Dt.m_SequenceNo = m_SequenceNo;
                                Dt.m_ParentNode = tnode;
                                UInt32 startCluster = 0;
                                if (STEntry.HighBit[0] != 0 || STEntry.HighBit[1] != 0)
                                {
                                    startCluster = addHigherByteToStartCluster(STEntry.HighBit, STEntry.Location);
                                }
                                else
                                {
                                    startCluster = STEntry.Location;
                                }
                                // The start cluster is kept for traverse, and its absolute offset
                                // is recorded so the sector sweep does not list this directory a
                                // second time as an orphan.
                                Dt.m_StartCluster = startCluster;
                                UInt64 DirectoryOffset = getOffsetFromClusterNo(startCluster);
                                m_allDIRMarkers.Add(DirectoryOffset);
                                m_objSubDirectories.Enqueue(Dt);
                                m_SequenceNo++;
                            }
                            else if (STEntry.FileAttributes == 15)
                            {
                                hasLongName = true;
                                longName = GetFileName(p1) + longName;
                            }
                            else if ((STEntry.FileAttributes & 0x1) == 0x1 || (STEntry.FileAttributes & 0x2) == 0x2 || (STEntry.FileAttributes & 0x04) == 0x04 || (STEntry.FileAttributes & 0x20) == 0x20)
                            {
                                if ((STEntry.FileAttributes & 8) != 8 && (STEntry.FileAttributes & 16) != 16 && STEntry.FileAttributes != 15)
                                {
                                    FileMetaData p_file = new FileMetaData();
                                    if (hasLongName)
                                    {
                                        if (!String.IsNullOrEmpty(longName))
                                        {
                                            p_file.m_Name = longName;
                                        }
                                        else
                                        {
                                            p_file.m_Name = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                            p_file.m_Name += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                        }
                                        longName = null;
                                        hasLongName = false;
                                    }
                                    else
                                    {
                                        p_file.m_Name = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                        p_file.m_Name = p_file.m_Name + "." + System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                    }
                                    p_file.m_Size = STEntry.SizeOfFile;
                                    p_file.m_Name = removeInvalidChar(p_file.m_Name);
                                    p_file.m_CreateDateTime = GetDateTime(STEntry.CreateDate, STEntry.CreateTime);
                                    p_file.m_LastModifiedDateTime = GetDateTime(STEntry.ModifyDate, STEntry.ModifyTime);
                                    int extnLen = p_file.m_Name.LastIndexOf('.');
                                    if (extnLen != -1)
                                    {
                                        p_file.m_Type = p_file.m_Name.Substring(extnLen + 1, p_file.m_Name.Length - extnLen - 1);
                                    }
                                    UInt32 startCluster = 0;
                                    if (STEntry.HighBit[0] != 0 || STEntry.HighBit[1] != 0)
                                    {
                                        startCluster = addHigherByteToStartCluster(STEntry.HighBit, STEntry.Location);
                                    }
                                    else
                                    {
                                        startCluster = STEntry.Location;
                                    }
                                    // File rows always use p_rootNodeSeqNo and p_rootNode's path,
                                    // even when a volume label folder was created above.
                                    try
                                    {
                                        m_objdtFiles.Rows.Add(new object[] { 
                                                                          null, 
                                                                          p_file.m_Name, 
                                                                          p_file.m_Size, 
                                                                          p_file.m_Type, 
                                                                          p_file.m_CreateDateTime, 
                                                                          p_rootNodeSeqNo, 
                                                                          p_file.m_LastModifiedDateTime, 
                                                                          p_rootNodeSeqNo,
                                                                          p_rootNode.FullPath, 
                                                                          true, 
                                                                          startCluster.ToString(),
                                                                          m_objThreadParam.drive,
																          false
                        });
                                    }
                                    catch (Exception p_ex)
                                    {
                                        m_objLogFile.Error("FATFileManager -> getDirectoryEntries()" + p_ex.Message);
                                    }
                                    m_objMediater.fileorfld = true;
                                    m_objMediater.filefldname = p_file.m_Name;
                                    if (fileFound != null)
                                    {
                                        fileFound();
                                    }
                                }
                                else
                                {
                                    // File bits combined with 0x08 or 0x10 end this cluster's
                                    // listing.
                                    notEmpty = false;
                                }
                            }
                            else
                            {
                                // An entry of any other kind also ends this cluster's listing.
                                notEmpty = false;
                            }
                            try
                            {
                                Application.DoEvents();
                            }
                            catch (Exception p_e)
                            {
                                m_objLogFile.Error("Application.DoEvent() -> " + p_e.Message);
                            }
                        }
                    }
                    totalOffset = totalOffset + 32;
                }
                // The drain stops at the first false from traverse, i.e. when the queue is empty
                // or it hits an entry with no usable start cluster.
                while (traverse())
                {
                }
            }
            else
            {
                m_objLogFile.Error("FAT File Manager -> getDirectoryEntries()-> read error.");
            }
            // Emptying the queue here drops any directories left after traverse returned false.
            m_objSubDirectories.Clear();
            return true;
        }
        //Traverse
        private unsafe bool traverse()
        {
            // Lists only the first cluster of one queued directory; no FAT chain is followed.
            // Returns false for an empty queue, a null entry or a zero start cluster, which also
            // stops the drain. Otherwise it returns true, even after a failed read.
            byte[] buffer = null;
            bool notEmpty = true;
            bool hasLongName = false;
            string longName = null;
            ulong totalOffset = 0;
            NodeData objT = new NodeData();
            DirectoryTable dt = null;
            DirectoryTable baby_dt = null;

            if (m_objSubDirectories.Count == 0)
            {
                return false;
            }
            dt = (DirectoryTable)m_objSubDirectories.Dequeue();
            if (dt == null)
            {
                return false;
            }
            if (dt.m_StartCluster == 0)
            {
                return false;
            }
            ulong loc = getOffsetFromClusterNo(dt.m_StartCluster);
            UInt16 BpS = BitConverter.ToUInt16(m_fat_boot_sector.BytePerSector, 0);
            // One cluster of bytes per sector × sectors per cluster.
            ulong size = (uint)(BpS * Convert.ToUInt16(m_fat_boot_sector.SectorPerCluster));
            if (ReadFileData(out buffer, loc, size))
            {
                // The loop condition does not test notEmpty. After an end marker it keeps stepping
                // to the cluster end, but the else-if below processes nothing more.
                while (totalOffset < size && !m_threadFlag)
                {
                    fixed (byte* tempBufferPtr = buffer)
                    {
                        FATShortEntry STEntry;
                        IntPtr p1;
                        // The "." and ".." check applies only to the first entry; without both,
                        // the whole cluster is ignored.
                        if (totalOffset == 0)
                        {
                            p1 = new IntPtr(tempBufferPtr);
                            Marshal.Copy(buffer, (int)totalOffset, p1, 32);
                            STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                            totalOffset = totalOffset + 32;
                            if (STEntry.FileName[0] == 0x2E)
                            {
                                p1 = new IntPtr(tempBufferPtr);
                                Marshal.Copy(buffer, (int)totalOffset, p1, 32);
                                STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                                totalOffset = totalOffset + 32;
                                if (STEntry.FileName[0] != 0x2E || STEntry.FileName[1] != 0x2E)
                                {
                                    notEmpty = false;
                                }
                                else
                                {
                                    p1 = new IntPtr(tempBufferPtr);
                                    Marshal.Copy(buffer, (int)totalOffset, p1, 32);
                                    STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                                }
                            }
                            else
                            {
                                notEmpty = false;
                            }
                        }
                        else
                        {
                            p1 = new IntPtr(tempBufferPtr);
                            Marshal.Copy(buffer, (int)totalOffset, p1, 32);
                            STEntry = (FATShortEntry)Marshal.PtrToStructure(p1, typeof(FATShortEntry));
                        }
                        if (totalOffset > m_objThreadParam.sizeofPartition || (STEntry.FileName[0] == 0 && STEntry.FileAttributes == 0))
                        {
                            notEmpty = false;
                        }
                        else if (notEmpty)
                        {
                            if ((STEntry.FileAttributes & 16) == 16 && STEntry.FileAttributes != 15 && STEntry.Location != 0)
                            {
                                baby_dt = new DirectoryTable();
                                string directory = null;
                                if (hasLongName)
                                {
                                    if (!String.IsNullOrEmpty(longName))
                                    {
                                        directory = longName;
                                    }
                                    else
                                    {
                                        directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                        directory += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                    }
                                    longName = null;
                                    hasLongName = false;
                                }
                                else
                                {
                                    directory = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                    directory += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                }
                                TreeNode tnode = null;
                                directory = removeInvalidChar(directory);
                                tnode = new TreeNode(directory);
                                // Every folder reached on this path gets image 7 and is queued
                                // with its start cluster, and its offset is recorded in
                                // m_allDIRMarkers.
                                tnode.ImageIndex = 7;
                                tnode.SelectedImageIndex = 7;
                                objT = new NodeData();
                                objT.setNodeData(m_SequenceNo.ToString(), m_objdtFiles.TableName, true);
                                tnode.Tag = objT;
                                m_objMediater.SetTreeView(tnode, dt.m_ParentNode, m_objThreadParam.objPdata);
                                m_objMediater.fileorfld = false;
                                if (folderFound != null && !m_threadFlag)
                                {
                                    folderFound();
                                }
                                baby_dt.m_SequenceNo = m_SequenceNo;
                                baby_dt.m_ParentNode = tnode;
                                UInt32 startCluster = 0;
                                if (STEntry.HighBit[0] != 0 || STEntry.HighBit[1] != 0)
                                {
                                    startCluster = addHigherByteToStartCluster(STEntry.HighBit, STEntry.Location);
                                }
                                else
                                {
                                    startCluster = STEntry.Location;
                                }
                                baby_dt.m_StartCluster = startCluster;
                                UInt64 DirectoryOffset = getOffsetFromClusterNo(startCluster);
                                m_allDIRMarkers.Add(DirectoryOffset);
                                m_objSubDirectories.Enqueue(baby_dt);
                                m_SequenceNo++;
                            }
                            else if (STEntry.FileAttributes == 15)
                            {
                                hasLongName = true;
                                longName = GetFileName(p1) + longName;
                            }
                            else if ((STEntry.FileAttributes & 0x1) == 0x1 || (STEntry.FileAttributes & 0x2) == 0x2 || (STEntry.FileAttributes & 0x04) == 0x04 || (STEntry.FileAttributes & 0x20) == 0x20)
                            {
                                if ((STEntry.FileAttributes & 8) != 8 && (STEntry.FileAttributes & 16) != 16 && STEntry.FileAttributes != 15)
                                {
                                    FileMetaData p_file = new FileMetaData();
                                    if (hasLongName)
                                    {
                                        if (!String.IsNullOrEmpty(longName))
                                        {
                                            p_file.m_Name = longName;
                                        }
                                        else
                                        {
                                            p_file.m_Name = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                            p_file.m_Name += System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                        }
                                        longName = null;
                                        hasLongName = false;
                                    }
                                    else
                                    {
                                        p_file.m_Name = System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileName, 0, 8).Replace("-", "")));
                                        p_file.m_Name = p_file.m_Name + "." + System.Text.Encoding.ASCII.GetString(StringToByteArray(System.BitConverter.ToString(STEntry.FileExtension, 0, 3).Replace("-", "")));
                                    }
                                    p_file.m_Size = STEntry.SizeOfFile;
                                    p_file.m_Name = removeInvalidChar(p_file.m_Name);
                                    p_file.m_CreateDateTime = GetDateTime(STEntry.CreateDate, STEntry.CreateTime);
                                    p_file.m_LastModifiedDateTime = GetDateTime(STEntry.ModifyDate, STEntry.ModifyTime);
                                    int extnLen = p_file.m_Name.LastIndexOf('.');
                                    if (extnLen != -1)
                                    {
                                        p_file.m_Type = p_file.m_Name.Substring(extnLen + 1, p_file.m_Name.Length - extnLen - 1);
                                    }
                                    m_objMediater.fileorfld = true;
                                    m_objMediater.filefldname = p_file.m_Name;
                                    UInt32 startCluster = 0;
                                    if (STEntry.HighBit[0] != 0 || STEntry.HighBit[1] != 0)
                                    {
                                        startCluster = addHigherByteToStartCluster(STEntry.HighBit, STEntry.Location);
                                    }
                                    else
                                    {
                                        startCluster = STEntry.Location;
                                    }
                                    // Rows from this path are always flagged deleted and take the
                                    // parent number and path of the directory being listed.
                                    m_objdtFiles.Rows.Add(new object[] { 
                                                                          null, 
                                                                          p_file.m_Name, 
                                                                          p_file.m_Size, 
                                                                          p_file.m_Type, 
                                                                          p_file.m_CreateDateTime, 
                                                                          dt.m_SequenceNo.ToString(), 
                                                                          p_file.m_LastModifiedDateTime,
                                                                          dt.m_SequenceNo.ToString(), 
                                                                          dt.m_ParentNode.FullPath, 
                                                                          true, 
                                                                          startCluster.ToString(),
                                                                          m_objThreadParam.drive,
																		  false
                        });
                                    if (fileFound != null)
                                    {
                                        fileFound();
                                    }
                                }
                                else
                                {
                                    // File bits combined with 0x08 or 0x10 stop processing for the
                                    // rest of this cluster.
                                    notEmpty = false;
                                }
                            }
                            else
                            {
                                // An entry of any other kind also stops processing for the rest of
                                // this cluster.
                                notEmpty = false;
                            }
                            try
                            {
                                Application.DoEvents();
                            }
                            catch (Exception p_e)
                            {
                                m_objLogFile.Error("Application.DoEvent() -> " + p_e.Message);
                            }
                        }
                    }
                    totalOffset = totalOffset + 32;
                }
            }
            else
            {
                // A failed read is only logged, and true is still returned, so the drain goes on
                // with the next queued directory.
                m_objLogFile.Error("FATFileManager -> traverse() -> Read error");
            }
            return true;
        }
        //Read Every sector to look for deleted items
        private void ReadFormattedFATCompletely(object p_objThreadParam)
        {
            // Worker entry for a formatted partition. It sweeps from the start of the data region
            // to the end of the partition, reading 64 KiB blocks and testing each 512-byte sector.
            // It lists the root once, and it turns each directory signature not yet reached into
            // an orphan folder under the root.
            bool rootPending = true;
            bool flag=true;
            byte[] buffer = null;
            UInt32 blockSize =65536;
            // Starting blockOffset at blockSize forces a block read on the first pass.
            UInt32 blockOffset=blockSize;
            ulong totalBytes=0;
            ulong sectorCounter = 0;
            ulong currOffset = 0;
            NodeData objT=null;
            TreeNode thrdrootnode = null;
            m_allDIRMarkers = new ArrayList();
            // The progress control is told one block's worth of bytes per read.
            m_TotalBytesRead = blockSize;
            m_objThreadParam = (ThreadData)p_objThreadParam;
            m_objMediater.objcurrPData = m_objThreadParam.objPdata;
            m_objMediater.threadFlag = false;
            m_objdtFiles = m_objThreadParam.dtFiles;
            // The sweep starts at the absolute offset of the data region computed in
            // ScanPartition.
            currOffset = m_objThreadParam.rootDirOffset;
            m_objThreadParam.objPdata.SizeofPartition = m_objThreadParam.sizeofPartition.ToString();
            // Bytes of the partition before the data region, e.g. 1,040,384 in the ScanPartition
            // example. The loop ends once this plus the bytes swept reaches the partition size.
            totalBytes = m_objThreadParam.rootDirOffset - Convert.ToUInt64(m_objPartitionData.partoffset);
            if(flag)
            {
                startProgressBar();
                flag = false;
            }
            thrdrootnode = m_objThreadParam.rootNode;
            objT = new NodeData();
            objT.setNodeData("root", m_objdtFiles.TableName, true);
            thrdrootnode.Tag = objT;
            try
            {
                do
                {
                    if (blockOffset == blockSize)
                    {
                        // The result of the block read is not checked; whatever the buffer holds
                        // is examined. currOffset then points just past the block.
                        ReadFileData(out buffer, currOffset, blockSize);
                        blockOffset = 0;
                        currOffset = currOffset + blockSize;
                        if (!m_threadFlag)
                            m_objThreadParam.objPdata.pgCtrl.Invoke(new Progress.TotalBytesReadFAT(m_objThreadParam.objPdata.pgCtrl.TotalRead), new object[] { this });
                    }
                    // Only once, the first sector whose bytes 0, 11, 32, 33 and 43 are all nonzero
                    // triggers a listing of the root at its fixed offset, not of this sector. The
                    // current counter value is passed as the parent number of root files and is
                    // not advanced for it.
                    if (buffer[blockOffset] != 0 && buffer[blockOffset + 11] != 0 && buffer[blockOffset + 32] != 0 && buffer[blockOffset + 32 + 1] != 0 && buffer[blockOffset + 32 + 11] != 0 && rootPending)
                    {
                        rootPending=false;
                        getDirectoryEntries(m_objThreadParam.rootDirOffset, thrdrootnode,m_SequenceNo.ToString());
                    }
                    // Directory signature: a "." entry with attribute 0x10 at the sector start,
                    // followed by a ".." entry with attribute 0x10.
                    if (buffer[blockOffset] == 0x2E && buffer[blockOffset + 11] == 0x10 && buffer[blockOffset + 32] == 0x2E && buffer[blockOffset + 32 + 1] == 0x2E && buffer[blockOffset + 32 + 11] == 0x10)
                    {
                        // currOffset has already moved past the block, so one block is subtracted.
                        // With currOffset = R + 131072 after the second read and blockOffset 2048,
                        // the directory lies at R + 65536 + 2048.
                        UInt64 dirOffset = currOffset - blockSize + blockOffset;
                        // Directories already reached through a listed parent are in the marker
                        // list and are skipped. Nothing new is created once the scan is cancelled.
                        if (!m_allDIRMarkers.Contains(dirOffset) && !m_threadFlag)
                        {
                            m_allDIRMarkers.Add(dirOffset);
                            // The orphan folder takes the next number and CreateNewOrphanFolder
                            // advances the counter, so m_SequenceNo - 1 is that folder's number.
                            TreeNode tn = CreateNewOrphanFolder(thrdrootnode);
                            getDirectoryEntries(dirOffset, tn,(m_SequenceNo - 1).ToString());
                        }
                    }
                    // The sweep steps 512 bytes at a time whatever the boot sector's sector size.
                    // The loop condition ignores m_threadFlag, so after Stop the sweep still runs
                    // to the partition end, only without orphans or progress calls.
                    sectorCounter = sectorCounter + 512;
                    blockOffset = blockOffset + 512;
                } while (totalBytes + sectorCounter < m_objThreadParam.sizeofPartition);
            }
            catch (Exception p_e)
            {
                // Any exception ends the sweep; it is logged and cleanup below still runs.
                m_objLogFile.Error("FATFileManager -> ReadFormattedFATCompletely() -> "+p_e.Message);
            }
            // Progress bar stopped, marker list and queue emptied and counters reset for the next
            // scan.
            stopProgressBar();
            m_allDIRMarkers.Clear();
            m_objSubDirectories.Clear();
            m_SequenceNo = 1;
            m_TotalBytesRead = 0;
        }
        //Create New orphanned folder.
        private TreeNode CreateNewOrphanFolder(TreeNode p_ParentNode)
        {
            // Names the node "orphan" plus the current number, e.g. "orphan12", gives it that
            // number in its Tag, attaches it under p_ParentNode and advances the counter.
            string directory = "orphan" + m_SequenceNo; ;
            TreeNode tnode = new TreeNode(directory);
            NodeData objT = new NodeData();
            tnode.ImageIndex = 7;
            tnode.SelectedImageIndex = 7;
            objT.setNodeData(m_SequenceNo.ToString(), m_objdtFiles.TableName, true);
            tnode.Tag = objT;
            m_objMediater.SetTreeView(tnode, p_ParentNode, m_objThreadParam.objPdata);
            m_objMediater.fileorfld = false;
            if (folderFound != null && !m_threadFlag)
            {
                folderFound();
            }
            m_SequenceNo++;
            return tnode;
        }
        //Read Data from sub partition offset.
        public unsafe bool ReadFileData(out byte[] p_buffer, ulong p_offset, ulong p_readbytes)
        {
            // Opens a fresh handle on m_driveName, seeks to p_offset, reads exactly p_readbytes
            // bytes and closes the handle. p_buffer is allocated at the requested length even when
            // the open or the read fails. Returns true only when ReadFile succeeds and the full
            // count arrives.
            p_buffer = new byte[p_readbytes];

            IntPtr hFile = DllImportClass.CreateFile(m_driveName, GENERIC_READ, SHARE_READ_MODE, IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS, IntPtr.Zero);
            if (hFile.ToInt32() == -1)
            {
                string message = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                m_objLogFile.Error(" FATFileManager -> ReadFileData()-> " + message);
                return false;
            }

            int bytesread = 0;
            bool read;
            try
            {
                // A seek exception is only logged; the read still runs from wherever the handle
                // points.
                moveptrfrombegin(hFile, p_offset);
            }
            catch (Exception )
            {
                m_objLogFile.Error("FATFileManager -> ReadFileData -> Error while moving pointer to desired location");
            }
            fixed (byte* tempBufferPtr = p_buffer)
            {
                // A short read counts as a failure, like a failed ReadFile call.
                read = DllImportClass.ReadFile(hFile, tempBufferPtr, (int)p_readbytes, &bytesread, 0) && (ulong)bytesread == p_readbytes;
            }
            // The handle is closed on every path after a successful open.
            DllImportClass.CloseHandle(hFile);
            return read;
        }
        //Read fat table from a specific number
        private bool readFATTable(UInt32 p_StartClusterNo, out ArrayList p_ClusterChain)
        {
            // Builds the cluster chain that starts at p_StartClusterNo from the in-memory FAT.
            // Returns true at an end marker. Returns false with the partial chain when an entry
            // falls outside the buffer or the loop guard trips, and false with a null chain when
            // m_objPartitionData is null.
            UInt64 entryOffset;
            p_ClusterChain = null;
            if (m_objPartitionData != null)
            {
                // Four bytes per FAT32 entry; the count also caps the chain length.
                UInt64 fatEntryCount = (UInt64)m_FATbuffer.Length / 4;
                p_ClusterChain = new ArrayList();
                // The starting cluster is always the first element.
                p_ClusterChain.Add(p_StartClusterNo);
                while (true)
                {
                    byte[] tempBuffer = new byte[4];
                    entryOffset = (UInt64)p_StartClusterNo * 4;
                    // Stops when the entry lies beyond the loaded FAT, or when the chain has grown
                    // longer than the number of entries, which means it has looped back on itself.
                    if (entryOffset + 3 >= (UInt64)m_FATbuffer.Length || (UInt64)p_ClusterChain.Count > fatEntryCount)
                    {
                        return false;
                    }
                    tempBuffer[0] = m_FATbuffer[entryOffset];
                    tempBuffer[1] = m_FATbuffer[entryOffset + 1];
                    tempBuffer[2] = m_FATbuffer[entryOffset + 2];
                    tempBuffer[3] = m_FATbuffer[entryOffset + 3];
                    // The top four bits are masked off. Values from 0x0FFFFFF7 up are the
                    // bad-cluster and end-of-chain markers and end the chain.
                    if ((BitConverter.ToUInt32(tempBuffer, 0) & 0x0FFFFFFF) >= 0x0FFFFFF7)
                    {
                        break;
                    }
                    UInt32 nextCluster = BitConverter.ToUInt32(tempBuffer, 0);
                    // A nonzero value is the next cluster and is appended unmasked. A zero (free)
                    // entry moves to the next entry without adding anything. With FAT[5] = 6,
                    // FAT[6] = 0 and FAT[7] = 9, a chain from 5 becomes [5, 6, 9].
                    if (nextCluster != 0)
                    {
                        p_ClusterChain.Add(nextCluster);
                        p_StartClusterNo = nextCluster;
                    }
                    else
                    {
                        p_StartClusterNo++;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        //To get offset from a cluster number
        private UInt64 getOffsetFromClusterNo(uint p_ClusterNo)
        {
            // Returns the absolute byte offset of a data cluster, counting from cluster 2 as the
            // first cluster after the FAT copies. With partition offset 1,048,576, cluster 5, 8
            // sectors per cluster, 32 reserved sectors, 1000 sectors per FAT, 2 FATs and 512-byte
            // sectors: (3 × 8 + 32 + 2000) × 512 = 1,052,672, giving 2,101,248.
            ulong BootSectors=0;
            ulong ReservedSectors = m_fat_boot_sector.ReservedSectorCount;
            ulong sectorsPerFAT = m_fat_boot_sector.SectorPerFAT;
            ulong totalFATS = m_fat_boot_sector.NumberOfFATS;
            ulong bytespersect = BitConverter.ToUInt16(m_fat_boot_sector.BytePerSector, 0);
            ulong sectorPerCluster = Convert.ToUInt16(m_fat_boot_sector.SectorPerCluster);
            BootSectors=Convert.ToUInt64(m_objPartitionData.m_PartitionInfo.partitionOffset) + (((p_ClusterNo - 2) * sectorPerCluster) + (ReservedSectors + (sectorsPerFAT * totalFATS))) * bytespersect;
            return BootSectors;
        }

        //Functions for Progress bar
        public void StartProgressBar()
        {
            // Starts the progress display for the current partition with the mediator's count.
            m_objMediater.objcurrPData.StartPgBar(m_objMediater.pgcount);
        }
        /// <summary>
        /// If closing the progress form throws, the dialog is re-enabled instead.
        /// </summary>
        public void StopProgressBar()
        {
            try
            {
                m_objMediater.objcurrPData.pgCtrl.closefrm(m_objMediater.objcurrPData);
            }
            catch (Exception)
            {
                m_objMediater.objcurrPData.enabledlg();
            }
        }
        /// <summary>
        /// Handler for folderFound, run on the thread that raised the event. It calls
        /// updateTreeView directly with the mediator's nodes, then has updatePgBar run on the
        /// control's thread with the kind flag and name stored in the mediator.
        /// </summary>
        public void updateDataTable()
        {
            m_objMediater.objcurrPData.updateTreeView(m_objMediater.rootNode, m_objMediater.currentNode);
            // The progress control gets a reference to this instance, which it receives again with
            // each TotalRead call.
            m_objMediater.objcurrPData.pgCtrl.objFAT = this;
            m_objMediater.objcurrPData.pgCtrl.Invoke(new Progress.UpdatePgBar(m_objMediater.objcurrPData.pgCtrl.updatePgBar), new object[] { m_objMediater.fileorfld, m_objMediater.filefldname });
        }
        /// <summary>
        /// Handler for fileFound: the same progress update as updateDataTable without the tree
        /// update; any exception is logged.
        /// </summary>
        public void updateCount()
        {
            try
            {
                m_objMediater.objcurrPData.pgCtrl.objFAT = this;
                m_objMediater.objcurrPData.pgCtrl.Invoke(new Progress.UpdatePgBar(m_objMediater.objcurrPData.pgCtrl.updatePgBar),new object[] { m_objMediater.fileorfld, m_objMediater.filefldname });
            }
            catch (Exception p_e)
            {
                m_objLogFile.Error("NTFSFileManager -> updateCount() -> " + p_e.Message);
            }
        }
        //Default global exception handler
        public static void WorkerThreadHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // ThreadAbortException is ignored; any other unhandled exception in the domain has its
            // message logged.
            if (!(args.ExceptionObject is ThreadAbortException))
            {
                Exception e = args.ExceptionObject as Exception;
                m_objLogFile.Error("Default Crash " + e.Message);
            }
        }
        //Thread end
        public bool Stop(bool p_Flag)
        {
            // With p_Flag true the user is asked first. Answering No returns false and the scan
            // goes on. Any other path sets the flag, stops the progress bar and returns true. The
            // worker loops notice the flag only between entries or reads.
            if (p_Flag)
            {
                if (PrinoVex.Gadgets.Util.ShowAlert(DIALOGCAPTION, "Are you sure you want to stop the Recovery Process?", Choice.YESNO) == DialogResult.Yes)
                {
                    m_threadFlag = p_Flag;
                    stopProgressBar();
                    return true;
                }
                return false;
            }
            else
            {
                m_threadFlag = true;
                stopProgressBar();
                return true;
            }
        }

    }
}
