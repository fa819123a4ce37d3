/*
 * Recovers file contents by reading FAT32 and NTFS volumes raw, writing each file to a temp folder
 * for preview or to a chosen path for saving. For FAT, readFATTable walks the cluster chain into
 * m_FATClusterList. previewFatFile or getFatEntry then try the chain copy and fall back to reading
 * consecutive clusters from the start cluster. For NTFS, getEntry or getPreviewEntry read the boot
 * sector to set sector and cluster sizes, then readmft parses one MFT record, writing resident
 * data directly or decoding data runs that ReadRaw copies in fixed-size chunks. Finished files are
 * reported through the preview and save events, which route through the mediator to the owning
 * partition view or search form, while the static chthreadflag acts as a shared cancel flag.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using log4net;
using log4net.Config;
using PrinoVex.Gadgets;


namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// Uses the raw Win32 calls (CreateFile, ReadFile, WriteFile, SetFileTime, CreateDirectory,
    /// moveptr) and mode constants inherited from DllImportClass. An instance holds one volume's
    /// geometry plus one file's cluster chain or run list, so those lists are shared by every call
    /// made on the same instance.
    /// </summary>
    class RecoverFileManager : DllImportClass
	{
		/// <summary>
		/// When true the partition device (m_partName) is opened, so reads already start at the
		/// partition and no seek is needed; when false the whole drive is opened and m_partoffset
		/// is added.
		/// </summary>
		private bool m_useWMI = false;
		/// <summary>
		/// Byte offset of the partition on the drive, parsed from the constructor's string only
		/// when m_useWMI is false; otherwise it stays 0.
		/// </summary>
		private UInt64 m_partoffset=0;
		/// <summary>
		/// Sectors per cluster from the NTFS boot sector, set by getEntry or getPreviewEntry;
		/// readmft multiplies run lengths and LCNs by it, so one of those must run before readmft.
		/// </summary>
		private byte m_clustersize = 0;
		/// <summary>
		/// Bytes per sector from the same boot sector read, the other factor in every
		/// cluster-to-byte conversion in readmft.
		/// </summary>
		private UInt32 m_BytesPerSector = 0;
		private string m_partName = null;
		private string m_driveName = null;
		private Thread m_ReadThread = null;
		private PartitionData m_partData = null;
		private MediaterClass m_objMediater = null;
		/// <summary>
		/// Cluster numbers of one FAT file in chain order, starting with the start cluster;
		/// readFATTable builds it and the chain copy methods clear it when they succeed.
		/// </summary>
		private ArrayList m_FATClusterList = null;
        /// <summary>
        /// Data runs of the current NTFS file as absolute byte offsets and byte sizes; readmft
        /// clears and refills it, and ReadRaw copies the file from it in list order.
        /// </summary>
        private ArrayList m_NTFSDataRuns = null;
		/// <summary>
		/// Destination path handed to ReadByteData by getEntry and getPreviewEntry.
		/// </summary>
		public string t_Path = null;
		/// <summary>
		/// Record location handed to ReadByteData together with the drive or partition name;
		/// readmft seeks to objThdParam.m_offset before reading the record.
		/// </summary>
		public UInt64 fileindex ;
        /// <summary>
        /// Static cancel flag shared by every instance: stopevent sets it, and the MFT attribute
        /// loop, the FAT save loops and the watcher thread test it; this class only ever sets it to
        /// true.
        /// </summary>
        public static bool chthreadflag=false;
        public delegate void FileFldFound();
        /// <summary>
        /// Raised when a temp file is ready to show; only the parameterised constructor wires it to
        /// previewFile.
        /// </summary>
        public event FileFldFound preview;
        /// <summary>
        /// Raised after a file has been written in extract or save mode; wired to saveFile, which
        /// steps the progress display.
        /// </summary>
        public event FileFldFound save;        
        public event FileFldFound chckThreadEvent;
        /// <summary>
        /// Static, so one raise reaches every instance hooked by checkThdPool.
        /// </summary>
        public static event FileFldFound stopPrg;
        /// <summary>
        /// Shared log4net logger used by all instances and by the static handlers.
        /// </summary>
        public static log4net.ILog m_objLogFile = log4net.LogManager.GetLogger(" class"); 

       	public RecoverFileManager()
		{
		}

        /// <summary>
        /// p_obj must be a PartitionData or a FrmSearch; the mediator remembers which one, and
        /// saveFile and previewFile later branch on whether objcurrPData is set.
        /// </summary>
        public RecoverFileManager(string p_partName,
            string p_driveName,
            UInt64 p_fileindex,
            bool p_useWMI,
            object p_obj,
            string p_ofset, bool p_chFat)
        {
   
          
             m_objMediater = new MediaterClass();
            // Loads the log4net configuration from the application config before the first log
            // call.
            XmlConfigurator.Configure();
            // Removing before adding keeps a single subscription of this static handler however
            // many instances are built, because delegates to the same static method compare equal.
            AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(WorkerThreadHandler);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(WorkerThreadHandler);
          	registerEvents();

            if (p_chFat)
            {
                this.fileindex = p_fileindex;
            }
            else
            {
                this.fileindex = p_fileindex;

            }
            
            
            
            this.m_partName = p_partName;
			this.m_driveName = p_driveName;
			this.m_useWMI = p_useWMI;


            if (!p_useWMI)
            {
                // Only the whole-drive handle needs the offset; with WMI m_partoffset stays 0 and
                // is passed on as 0.
                this.m_partoffset = Convert.ToUInt64(p_ofset);
            }


            // The type is detected by its name; any other object falls to the FrmSearch cast,
            // which throws InvalidCastException if the object is not a FrmSearch.
            if (p_obj.GetType().ToString().Contains("PartitionData"))
            {

                this.m_partData = (PartitionData)p_obj;
                m_objMediater.objcurrPData = (PartitionData)p_obj;
            }
            else
            {

               m_objMediater.objSearch = (FrmSearch)p_obj;
                // For a search form the partition data is taken from the form, so the FAT methods
                // that read m_partData work for both callers.
                this.m_partData = m_objMediater.objSearch.m_objPartData;

            }
            // The run list is created only here, so readmft and ReadRaw need an instance built
            // with this constructor.
            this.m_NTFSDataRuns = new ArrayList();
		}

        /// <summary>
        /// Wires the instance events to this object's own handlers, so raising preview, save or
        /// chckThreadEvent runs previewFile, saveFile or checkThreadPool on the same instance.
        /// </summary>
        private void registerEvents()
        {
            save += new FileFldFound(saveFile);
            preview += new FileFldFound(previewFile);
            chckThreadEvent += new FileFldFound(checkThreadPool);
        }

        /// <summary>
        /// Process-wide handler for exceptions no catch block handled; thread aborts are ignored,
        /// so stopping a worker thread is not logged as a crash.
        /// </summary>
        private static void WorkerThreadHandler(object sender, UnhandledExceptionEventArgs args)
        {

            if (!(args.ExceptionObject is ThreadAbortException))
            {

                Exception ex = args.ExceptionObject as Exception;
                m_objLogFile.Error("Default Crash " + ex.Message);
            }
             
        }

        /// <summary>
        /// Follows a FAT32 chain in which each entry is 4 little-endian bytes at cluster × 4 in
        /// m_FATbuffer. The walk stops at a masked value of 0x0FFFFFF7 or more, or at an all-zero
        /// entry. Example: start 5 reads bytes 20–23; if they hold 9, cluster 9 is added and bytes
        /// 36–39 are read next. Returns false only when there is no partition data; with no FAT
        /// buffer the list holds just the start cluster and true is returned.
        /// </summary>
        bool readFATTable(UInt32 p_StartClusterNo, UInt64 p_size)
        {

            uint offset = 0;

            if (m_FATClusterList != null)
            {
                m_FATClusterList.Clear();
            }

            if (m_partData != null)
            {
                // A fresh list always begins with the start cluster, so Count is at least 1 when
                // this branch returns.
                m_FATClusterList = new ArrayList();
                m_FATClusterList.Add(p_StartClusterNo);
                if (m_partData.m_objFAT.m_FATbuffer == null) return true;
                while (true)
                {
                    offset = p_StartClusterNo * 4;
                    byte[] p_Cluster = new byte[4]; ;
                    p_Cluster[0] = m_partData.m_objFAT.m_FATbuffer[offset];
                    p_Cluster[1] = m_partData.m_objFAT.m_FATbuffer[offset + 01];
                    p_Cluster[2] = m_partData.m_objFAT.m_FATbuffer[offset + 02];
                    p_Cluster[3] = m_partData.m_objFAT.m_FATbuffer[offset + 03];
                    if ((BitConverter.ToUInt32(p_Cluster, 0) & 0x0FFFFFFF) >= 0x0FFFFFF7
                        || (p_Cluster[0] == 0 && p_Cluster[1] == 0 && p_Cluster[2] == 0 && p_Cluster[3] == 0))
                    {
                        break;
                    }
                    UInt32 clusterNumber = BitConverter.ToUInt32(p_Cluster, 0);
                    m_FATClusterList.Add(clusterNumber);
                    p_StartClusterNo = clusterNumber;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a FAT file into the temp folder by following m_FATClusterList. It returns false
        /// when the chain is empty, is a single cluster for a larger file, is too short for p_size,
        /// does not begin at p_StartClusterNo, or the FAT buffer is missing; previewFatFile then
        /// falls back to a contiguous read.
        /// </summary>
        unsafe bool previewUsingFATChain(string p_FileName, UInt32 p_StartClusterNo, UInt64 p_size)
        {

            // Preview output goes under the application's temp folder, with the file name appended
            // to this prefix.
            string tempPath = Application.StartupPath + "\\temp\\sys_hdd_rec\\tempery.prinovex.files.";
            byte[] bytesRead;

            IntPtr fileHandle;



            int bytesPerSector = System.BitConverter.ToInt16(m_partData.m_objFAT.m_fat_boot_sector.BytePerSector, 0);
            // Cluster size in bytes is bytes per sector times sectors per cluster, e.g. 512 × 8 =
            // 4096.
            uint bytespercluster = (uint)(bytesPerSector * Convert.ToInt32(m_partData.m_objFAT.m_fat_boot_sector.SectorPerCluster));


            if (m_FATClusterList.Count == 0)
            {
                return false;
            }
            if (m_FATClusterList.Count == 1)
            {
                if (p_size > bytespercluster)
                {
                    return false;
                }
            }

            // Rejects a chain that cannot hold p_size: two 4096-byte clusters cover at most 8192
            // bytes, so a 10000-byte file fails here. Casting to long keeps the product from
            // overflowing int.
            if ((ulong)(m_FATClusterList.Count * (long)bytespercluster) < p_size)
            {
                return false;
            }
            if ((uint)m_FATClusterList[0] != p_StartClusterNo)
            {
                return false;
            }

            if (m_partData.m_objFAT.m_FATbuffer == null)
            {
                return false;
            }

            fileHandle = CreateFile(tempPath + p_FileName,
                                        GENERIC_WRITE,
                                        SHARE_WRITE_MODE,
                                        System.IntPtr.Zero, CREATE_ALWAYS_MODE,
                                        NO_FLAGS,
                                        System.IntPtr.Zero);
            if (fileHandle.ToInt32() == -1)
            {
                return false;
            }
            // Recorded before writing so the preview handler opens this exact path.
            m_objMediater.tempfilename = tempPath + p_FileName;

            int loopcount = 0, WriteSize = 0;

            // temp counts bytes through the end of the current cluster; a cluster is written whole
            // while temp ≤ p_size, otherwise only the remainder is written. Example with 4096-byte
            // clusters and p_size 10000: clusters 1 and 2 are written whole (temp 4096, then
            // 8192), and cluster 3 gives 10000 − (12288 − 4096) = 1808 bytes, 10000 in total.
            ulong temp = bytespercluster;
            uint reservedSectors = m_partData.m_objFAT.m_fat_boot_sector.ReservedSectorCount;
            uint sectorPerFAT = m_partData.m_objFAT.m_fat_boot_sector.SectorPerFAT;
            uint fatCopies = m_partData.m_objFAT.m_fat_boot_sector.NumberOfFATS;

            for (; loopcount < m_FATClusterList.Count; loopcount++)
            {
                ulong startSectorAddress = 0;
                uint clusterNo = (uint)m_FATClusterList[loopcount];
                // FAT data-area address: partition offset + (reserved sectors + sectors per FAT ×
                // FAT copies + (cluster − 2) × sectors per cluster) × bytes per sector, since data
                // clusters are numbered from 2. Example: 32 reserved, 1000 per FAT, 2 FATs, 8 per
                // cluster, 512-byte sectors and cluster 5 give (32 + 2000 + 24) × 512 = 1052672
                // bytes past the partition start.
                startSectorAddress = Convert.ToUInt64(m_partData.m_PartitionInfo.partitionOffset) + (reservedSectors + (sectorPerFAT * fatCopies) + (clusterNo - 2) * Convert.ToUInt16(m_partData.m_objFAT.m_fat_boot_sector.SectorPerCluster)) * (ushort)(bytesPerSector);
                if (ReadFileData(out bytesRead, startSectorAddress, bytespercluster))
                {
                    fixed (byte* filebuffer = bytesRead)
                    {
                        if (temp <= p_size)
                        {
                            WriteFile(fileHandle, filebuffer, (int)bytespercluster, &WriteSize, 0);
                            temp += bytespercluster;
                        }
                        else
                        {
                            int bytesToCopy = (int)(p_size - (temp - bytespercluster));
                            WriteFile(fileHandle, filebuffer, bytesToCopy, &WriteSize, 0);
                        }
                    }

                }
                else
                {
                    // When ReadFileData returns false nothing is written for that cluster and temp
                    // is not advanced.
                    continue;
                }
            }

            CloseHandle(fileHandle);

           // Raised after the handle is closed so the viewer opens a complete file.
           if(preview!=null) preview();

            // Because the chain is cleared here, any later chain copy needs readFATTable to run
            // again first.
            m_FATClusterList.Clear();
            return true;

        }




        /// <summary>
        /// Opens m_driveName (not m_partName) on every call, seeks to the absolute byte offset with
        /// moveptr and reads p_readbytes into a new buffer, so callers must add the partition
        /// offset themselves. It returns false, after logging and an alert, when the drive cannot
        /// be opened; if an exception is thrown the buffer is set to null after logging.
        /// </summary>
        public unsafe bool ReadFileData(out byte[] p_buffer, ulong offset, uint p_readbytes)
        {


            try
            {

                p_buffer = new byte[(int)p_readbytes];

                IntPtr mdriveHandle = CreateFile(m_driveName, GENERIC_READ,
                                                SHARE_READ_MODE,
                                               System.IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS,
                                               System.IntPtr.Zero);


                if (mdriveHandle.ToInt32() == -1)
                {


                    string errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    m_objLogFile.Error(" RecoverFileManager -> previewFatFile()-> " + errorMessage);
                    Gadgets.Util.ShowAlert(DIALOGCAPTION, errorMessage + ".");

                    return false;
                }
                int dwBytesRead = 0;
                moveptr(mdriveHandle, offset);
                fixed (byte* tp_buffer = p_buffer)
                {
                    // The byte count actually read is not examined; a short read leaves the rest
                    // of the new buffer as zeros.
                    ReadFile(mdriveHandle, tp_buffer, (int)p_readbytes, &dwBytesRead, 0);
                }
                CloseHandle(mdriveHandle);

            }
            catch (Exception e)
            {

                m_objLogFile.Error("RecoverFileManager -> ReadFileData" + e.Message);

                p_buffer = null;

            }
            return true;
        }

        /// <summary>
        /// Previews a FAT file by trying the chain copy first, reusing an existing temp file of the
        /// same name next, and otherwise copying consecutive clusters from p_StartClusterNo. A zero
        /// size returns true after the chain is read but before anything is written or previewed.
        /// </summary>
        internal unsafe bool previewFatFile(string p_FileName, UInt32 p_StartClusterNo, UInt64 p_size)
        {

            IntPtr fileHandle;
            int dwBytesWrite = 0;
            UInt64 actualFileSize = 0;
            byte[] bytesRead = null;
            
           // The extension swap happens before the path is built, so the chain copy, the existence
           // check and the contiguous copy all use the .mht name.
           p_FileName= p_FileName.Replace(".EML", ".mht");
           p_FileName = p_FileName.Replace(".eml", ".mht");

            string tempPath = Application.StartupPath + "\\temp\\sys_hdd_rec\\tempery.prinovex.files.";


             // Set first so the preview handler and the reuse branch below see the right path.
             m_objMediater.tempfilename = tempPath + p_FileName;




            if (readFATTable(p_StartClusterNo, p_size) == false)
            {
                return false;
            }
            if (p_size == 0)
            {
                return  true;
            }

            if (previewUsingFATChain(p_FileName, p_StartClusterNo, p_size))
            {
                return true;
            }

            // Reached only when the chain copy refused; a file left by an earlier preview is shown
            // as it is instead of being rewritten.
            if (System.IO.File.Exists(tempPath + p_FileName))
            {
                if (preview != null)
                {
                    preview();
                }
                return true;
            }
            fileHandle = CreateFile(tempPath + p_FileName,
                                      GENERIC_WRITE,
                                      SHARE_WRITE_MODE,
                                      System.IntPtr.Zero, CREATE_ALWAYS_MODE,
                                      NO_FLAGS,
                                      System.IntPtr.Zero);

            



            if (fileHandle.ToInt32() == -1)
            {


                string errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                m_objLogFile.Error(" RecoverFileManager -> previewFatFile()-> " + errorMessage);
                Gadgets.Util.ShowAlert(DIALOGCAPTION, errorMessage + ".");
                return false;
            }

            ulong startSectorAddress = 0;

            uint reservedSectors = m_partData.m_objFAT.m_fat_boot_sector.ReservedSectorCount;
            uint sectorPerFAT = m_partData.m_objFAT.m_fat_boot_sector.SectorPerFAT;
            uint fatCopies = m_partData.m_objFAT.m_fat_boot_sector.NumberOfFATS;
            int bytesPerSector = System.BitConverter.ToInt16(m_partData.m_objFAT.m_fat_boot_sector.BytePerSector, 0);
            uint bytespercluster = (uint)(bytesPerSector * Convert.ToInt32(m_partData.m_objFAT.m_fat_boot_sector.SectorPerCluster));


            // actualFileSize counts bytes through the end of the cluster about to be read, the
            // same role temp has in the chain copy.
            actualFileSize = bytespercluster;
            startSectorAddress = Convert.ToUInt64(m_partData.m_PartitionInfo.partitionOffset) + (reservedSectors + (sectorPerFAT * fatCopies) + (p_StartClusterNo - 2) * Convert.ToUInt16(m_partData.m_objFAT.m_fat_boot_sector.SectorPerCluster)) * (ushort)(bytesPerSector);


            // This fallback reads clusters in a row from the start cluster without consulting the
            // FAT. Example with 4096-byte clusters and p_size 10000: the loop writes two whole
            // clusters and exits at 12288, then 10000 − 8192 = 1808 bytes of the third are
            // written. When p_size is a whole number of clusters, the final write is 0 bytes.
            while (actualFileSize <= p_size)
            {

                ReadFileData(out bytesRead, startSectorAddress, bytespercluster);
                fixed (byte* filebuffer = bytesRead)
                {
                    WriteFile(fileHandle, filebuffer, (int)bytespercluster, &dwBytesWrite, 0);

                }
                // Stepping by one cluster's bytes keeps the next read contiguous on disk.
                startSectorAddress += bytespercluster;
                actualFileSize += bytespercluster;
            }
            ReadFileData(out bytesRead, startSectorAddress, bytespercluster);
            fixed (byte* filebuffer = bytesRead)
            {
                int bytesToCopy = (int)(p_size - (actualFileSize - bytespercluster));
                WriteFile(fileHandle, filebuffer, bytesToCopy, &dwBytesWrite, 0);

            }


            CloseHandle(fileHandle);

          if(preview!=null)  preview();
            return true;
        }

        /// <summary>
        /// Handler for the static stopPrg event: stops the partition view's progress bar and does
        /// nothing when this manager was built for a search form.
        /// </summary>
        public void RecoverFileManager_stopPrg()
        {
            if (m_objMediater != null && m_objMediater.objcurrPData!=null)
            m_objMediater.objcurrPData.stopPgBar();
        }

        /// <summary>
        /// Save handler: steps the progress display for m_objMediater.filefldname, on the partition
        /// view if one is set and otherwise on the search form's partition data. Monitor locks are
        /// reentrant, so the call from readmft, which already holds this lock, does not block.
        /// </summary>
        public void saveFile()
        {
            try
            {
                lock (this)
                {
                    if ( m_objMediater!=null)
                    {
                        if (m_objMediater.objcurrPData != null)
                            m_objMediater.objcurrPData.StepUp(m_objMediater.filefldname);
                        else
                            m_objMediater.objSearch.m_objPartData.StepUp(m_objMediater.filefldname);
                    }
                }
            }
            catch(Exception ex)
            {
                m_objLogFile.Error(" RecoverFileManager -> saveFile() -> " + ex.Message);
            }
        }

        
        /// <summary>
        /// Preview handler: changes the stored temp path's email extension and passes it to
        /// whichever window owns this manager.
        /// </summary>
        public void previewFile()
        {
            m_objMediater.tempfilename = m_objMediater.tempfilename.Replace(".EML",".MHT");
            m_objMediater.tempfilename = m_objMediater.tempfilename.Replace(".eml", ".mht");
         
            if(m_objMediater.objcurrPData!=null)
                m_objMediater.objcurrPData.previewFile(m_objMediater.tempfilename);
            else
                m_objMediater.objSearch.previewFile(m_objMediater.tempfilename);

        }

        /// <summary>
        /// Copies a non-resident NTFS file from m_NTFSDataRuns into tempP + filename in chunks of
        /// 716800 bytes, writing dwLen bytes in total. It returns false when the output cannot be
        /// created even after the long-path retry, or when an exception is thrown.
        /// </summary>
        public unsafe bool ReadRaw(UInt64 n64LCN, UInt64 dwLen, byte cluster_size,
                               string drive_name, string tempP, string filename)
        {
            try
            {
                IntPtr fileHandle;
                int dwBytesWrite = 0;
                uint bytesToRead = 716800;

               

                // Collapses a "\.\" segment to a single backslash so the output is an ordinary
                // file path.
                tempP = tempP.Replace("\\.\\","\\");


                filename = replaceInvalidFileNameChars(filename);

                fileHandle = CreateFile(tempP + filename,GENERIC_WRITE,SHARE_WRITE_MODE,
                                        System.IntPtr.Zero, CREATE_ALWAYS_MODE,
                                        NO_FLAGS,
                                        System.IntPtr.Zero);

                char[] invalidFileChar = Path.GetInvalidFileNameChars();

                // Fallback when the output cannot be opened: a "\\?\" long path is rebuilt from
                // the backslash-split elements, keeping elements 3 and 4 as its root and cleaning
                // elements 5 through the second-to-last while skipping "." parts. In each element
                // invalid file-name characters become '_', as does every occurrence of the first
                // character at or above 128. Each directory level is created as the path grows.
                if (fileHandle.ToInt64() == -1)
                {
                    string[] fullPath = tempP.Split('\\');
                    string newPath = "\\\\?\\"+fullPath[3]+"\\"+fullPath[4]+"\\";
                    for (int i = 5; i < fullPath.Length - 1; i++)
                    {
                        if (!fullPath[i].Equals(".") )
                        {
                            string invalidChars = Regex.Escape(new string(invalidFileChar));
                            fullPath[i] = Regex.Replace(fullPath[i], "[" + invalidChars + "]", "_");
                          foreach (char ss in fullPath[i].ToCharArray())
                            {
                                if ((int)ss >= 128)
                                {
                                    fullPath[i] = fullPath[i].Replace(ss, '_');
                                    break;
                                }
                            }
                            newPath = newPath + (fullPath[i] + "\\");
                            CreateDirectory(newPath, System.IntPtr.Zero);
                        }
                    }

                    filename = replaceInvalidFileNameChars(filename);
                    fileHandle = CreateFile(newPath + filename, GENERIC_WRITE,SHARE_WRITE_MODE,
                                          System.IntPtr.Zero, CREATE_ALWAYS_MODE,
                                          NO_FLAGS,
                                          System.IntPtr.Zero);
                    tempP = newPath;
                }
                if (fileHandle.ToInt64() != -1)
                {
                    byte[] bytesRead = null;
                    UInt64 startSectorAddress = 0;
                    UInt64 previousRunsSize = 0;
                    UInt64 actualFileSize = 0;
                    DataRun objRun = null;

                    // A single run means the file is contiguous, so reading simply continues past
                    // the run start until dwLen is covered.
                    if (m_NTFSDataRuns.Count == 1)
                    {
                        objRun = (DataRun)m_NTFSDataRuns[0];
                        startSectorAddress = objRun.m_StartOffset;
                        bytesRead = null;
                        // The first chunk is read ahead and the loop writes the chunk in hand
                        // before reading the next one, so the last chunk read is the partial one
                        // written after the loop.
                        ReadFileData(out bytesRead, startSectorAddress, bytesToRead);
                        actualFileSize += bytesToRead;
                        startSectorAddress += bytesToRead;

                        while (actualFileSize <= dwLen)
                        {
                           
                            fixed (byte* filebuffer = bytesRead)
                            {
                                WriteFile(fileHandle, filebuffer, (int)bytesToRead, &dwBytesWrite, 0);
                            }
                            bytesRead = null;
                            ReadFileData(out bytesRead, startSectorAddress, bytesToRead);
                            actualFileSize += bytesToRead;
                            startSectorAddress += bytesToRead;
                            // Pending window messages are processed between chunks so the form
                            // stays responsive while a large file is copied on this thread.
                            Application.DoEvents();
                        }
                        // Example: with dwLen 1000000, chunk 1 is written whole, chunk 2 is read
                        // (actualFileSize 1433600), and 1000000 % 716800 = 283200 of its bytes are
                        // written. When dwLen is an exact multiple, the remainder is 0 and nothing
                        // more is written.
                        if (actualFileSize > dwLen)
                        {
                            fixed (byte* filebuffer = bytesRead)
                            {
                                int bytesToCopy = (int)(dwLen % bytesToRead);
                                WriteFile(fileHandle, filebuffer, bytesToCopy, &dwBytesWrite, 0);
                            }
                        }
                    }
                    else
                    {
                        // With several runs, every run but the last is copied by its own byte
                        // size, then the last run is cut so the total matches dwLen.
                        actualFileSize = 0;
                        previousRunsSize = 0;
                        for (int i = 0; i < m_NTFSDataRuns.Count - 1; i++)
                        {
                            actualFileSize = 0;
                            objRun = (DataRun)m_NTFSDataRuns[i];
                            startSectorAddress = objRun.m_StartOffset;
                            // After the loop, previousRunsSize is the total byte size of all runs
                            // before the last, which becomes the starting count for the last run.
                            previousRunsSize += objRun.m_SizeinBytes;

                            bytesRead = null;

                            ReadFileData(out bytesRead, startSectorAddress, bytesToRead);
                            actualFileSize += bytesToRead;
                            startSectorAddress += bytesToRead;
                            while (actualFileSize <= objRun.m_SizeinBytes)
                            {
                                fixed (byte* filebuffer = bytesRead)
                                {
                                    WriteFile(fileHandle, filebuffer, (int)bytesToRead, &dwBytesWrite, 0);
                                }
                                bytesRead = null;
                                ReadFileData(out bytesRead, startSectorAddress, bytesToRead);
                                actualFileSize += bytesToRead;
                                startSectorAddress += bytesToRead;
                                Application.DoEvents();
                            }
                            if (actualFileSize > objRun.m_SizeinBytes)
                            {
                                fixed (byte* filebuffer = bytesRead)
                                {
                                    // Same remainder rule for each run; a run whose size is a
                                    // multiple of the chunk leaves 0, and the write is skipped.
                                    int bytesToCopy = (int)(objRun.m_SizeinBytes % bytesToRead);
                                    if (bytesToCopy != 0)
                                    {
                                        WriteFile(fileHandle, filebuffer, bytesToCopy, &dwBytesWrite, 0);
                                    }
                                }
                            }
                        }
                        // Starting from the earlier runs' total makes dwLen bound the whole file.
                        // Example: with earlier runs totalling 8192 and dwLen 10000, the first
                        // read of the last run brings the count to 724992 > 10000, so the loop is
                        // skipped and 10000 − (724992 − 716800) = 1808 bytes are written.
                        actualFileSize = previousRunsSize;
                        objRun = (DataRun)m_NTFSDataRuns[m_NTFSDataRuns.Count - 1];
                        startSectorAddress = objRun.m_StartOffset;
                        bytesRead = null;

                        ReadFileData(out bytesRead, startSectorAddress, bytesToRead);
                        actualFileSize += bytesToRead;
                        startSectorAddress += bytesToRead;
                        while (actualFileSize <= dwLen)
                        {
                            fixed (byte* filebuffer = bytesRead)
                            {
                                WriteFile(fileHandle, filebuffer, (int)bytesToRead, &dwBytesWrite, 0);
                            }
                            bytesRead = null;
                            ReadFileData(out bytesRead, startSectorAddress, bytesToRead);
                            actualFileSize += bytesToRead;
                            startSectorAddress += bytesToRead;
                            Application.DoEvents();
                        }
                        if (actualFileSize > dwLen)
                        {
                            fixed (byte* filebuffer = bytesRead)
                            {
                                int bytesToCopy = (int)(dwLen - (actualFileSize - bytesToRead));
                                if (bytesToCopy != 0)
                                {
                                    WriteFile(fileHandle, filebuffer, bytesToCopy, &dwBytesWrite, 0);
                                }
                            }
                        }
                    }

                    Application.DoEvents();
                    CloseHandle(fileHandle);
                    return true;
                }
                Application.DoEvents();
                return false;

            }
            catch (Exception e)
            {
                m_objLogFile.Error(" RecoverFileManager -> ReadRaw() -> " + e.Message);
                return false;
            }

        }
         /// <summary>
         /// Reads the NTFS boot sector to set m_clustersize and m_BytesPerSector, then parses the
         /// record at fileindex with readmft while holding lock(this), passing extractFlag on
         /// through ReadByteData. It returns false only when the volume cannot be opened; errors
         /// after that are logged and true is still returned.
         /// </summary>
         public unsafe bool getEntry(bool extractFlag)
         {

			 try{
                 IntPtr mdriveHandle;
                 

                 // With WMI the partition device is opened and needs no seek; otherwise the whole
                 // drive is opened and the read below is moved to m_partoffset.
                 if (!m_useWMI)
                 {
                     mdriveHandle = CreateFile(m_driveName, GENERIC_READ, SHARE_READ_MODE,
                                       System.IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS,
                                       System.IntPtr.Zero);
                 }
                 else
                 {
                     mdriveHandle = CreateFile(m_partName, GENERIC_READ, SHARE_READ_MODE,
                                     System.IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS,
                                     System.IntPtr.Zero);
                 }

				if( mdriveHandle.ToInt32() == -1 )
				{
					string errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
					m_objLogFile.Error(" RecoverFileManager -> getEntry()-> " + errorMessage);
					Gadgets.Util.ShowAlert(DIALOGCAPTION, errorMessage + ".");
				
					return false;
				}
                
			
				unsafe
				{
					byte[] bootSector = new byte[512];
					int dwBytesRead;  
				
					fixed(byte *pread = bootSector)
					{
                        if (!m_useWMI)
                        {
                            moveptr(mdriveHandle, m_partoffset);
                        }
						
						BOOTSECTOR m_bootStruct = new BOOTSECTOR();
						ReadFile(mdriveHandle, pread, 512, &dwBytesRead, 0);
						IntPtr pAdd = new IntPtr(pread);
						Marshal.Copy(bootSector,0,pAdd,84);
						// The pinned 512-byte sector buffer is mapped onto BOOTSECTOR to reach the
						// cluster and sector sizes.
						m_bootStruct = (BOOTSECTOR)Marshal.PtrToStructure(pAdd, typeof(BOOTSECTOR));
						UInt64 MFT_offset = Convert.ToUInt64(m_bootStruct.lng_MFTOffset);
						{
							m_clustersize =  m_bootStruct.by_ClusterSize;						
						
							m_BytesPerSector =BitConverter.ToUInt16(m_bootStruct.wd_SectorSize,0);
							MFT_offset = MFT_offset * m_BytesPerSector * m_bootStruct.by_ClusterSize ;
                           ReadByteData readObj;


                           if (m_useWMI)
                           {
                                readObj = new ReadByteData(m_partName, fileindex, m_partData, extractFlag, t_Path, m_partoffset);
                           }
                           else
                           {
                               readObj = new ReadByteData(m_driveName, fileindex, m_partData, extractFlag, t_Path, m_partoffset);
                           }
							
							// The lock serialises readmft calls on this instance, which share
							// m_NTFSDataRuns and m_objMediater.
							lock(this)
							{	readmft(readObj);	}
                            CloseHandle(mdriveHandle);
						}
					}
				}
			} 
				catch(Exception e)
                {
                    m_objLogFile.Error(" RecoverFileManager -> getEntry()-> " + e.Message);
                }
			return true;
		}

        /// <summary>
        /// Copies p_length bytes from p_source starting at p_startIndex into p_destination, taking
        /// positions 510–511 from bytes 50–51 of the record. Those bytes hold the first
        /// update-sequence entry, the original sector tail that NTFS replaced with the sequence
        /// number. Ranges that end before 509, start at 0 or less, are empty or end past 1024
        /// return false, and the caller then copies from the raw record. Example: start 400 and
        /// length 200 copy 400–509, then 50–51, then 512–599, 200 bytes.
        /// </summary>
        private bool copyData(byte[] p_source, int p_startIndex, byte[] p_destination, int p_length)
        {
            int start = p_startIndex;
            int end = p_startIndex + p_length;
            if ((p_source == null || (p_startIndex + p_length) < 509 || p_startIndex <= 0 || p_length <= 0 || end > 1024))
            {
                return false;
            }
            int dest=0;
            while (start < end)
            {
                if (start == 510)
                {
                    p_destination[dest++] = p_source[50];
                    p_destination[dest++] = p_source[51];
                    start += 2;
                }
                else
                    p_destination[dest++] = p_source[start++];
            }
            return true;
        }

		/// <summary>
		/// Parses one 1024-byte MFT record: the file name attribute supplies the name, a resident
		/// data attribute is written straight from the record, and a non-resident one has its run
		/// list decoded into m_NTFSDataRuns and copied by ReadRaw. The output gets the name
		/// attribute's time stamps and is then previewed or, in extract mode, reported through
		/// save. m_clustersize and m_BytesPerSector must already be set from the boot sector.
		/// </summary>
		public unsafe void readmft(object objThreadParam)
		{


			string fname = null;
			UInt64 m_FileIndex=0;			
			 
			try
			{       
                // Runs left from the previous file are dropped before the cancel check, so ReadRaw
                // never sees a stale list.
                m_NTFSDataRuns.Clear();
                if (!chthreadflag)
				{
					
					ReadByteData objThdParam = (ReadByteData)objThreadParam;
					IntPtr hDrive = CreateFile(objThdParam.m_partName, GENERIC_READ, SHARE_READ_MODE,
						IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS,
						IntPtr.Zero);
					
					m_FileIndex = objThdParam.m_offset;
					
					fname ="";
                    string tempPath = Application.StartupPath + "\\temp\\sys_hdd_rec\\tempery.prinovex.files.";
                    // In extract mode the output folder comes from the ReadByteData parameters
                    // instead of the temp preview folder.
                    if (objThdParam.m_threadFlag)
                    {
                        tempPath = objThdParam.m_tempfilename;
                    }
					moveptr(hDrive,m_FileIndex);
					byte[] bytes = new byte[1024]; 
                    byte[] recordCopy = new byte[1024]; 
					int dwBytesRead;
					fixed(byte *pread = bytes)
					{
                        NTFS_MFT_FILE m_mftRecord = new NTFS_MFT_FILE();
                        ReadFile(hDrive, pread, 1024, &dwBytesRead, 0);
                        // bytes is reused as scratch because each attribute header is copied onto
                        // its start for PtrToStructure, so its first bytes stop matching the
                        // record; recordCopy keeps the raw record for the resident copy and the
                        // run-list decoding.
                        bytes.CopyTo(recordCopy,0);
						CloseHandle(hDrive);
						IntPtr pAdd = new IntPtr(pread);
						Marshal.Copy(bytes,0,pAdd,84);
						m_mftRecord = (NTFS_MFT_FILE)Marshal.PtrToStructure(pAdd, typeof(NTFS_MFT_FILE));
						ATTR_FILENAME   FileNameRes= new ATTR_FILENAME();
						UInt32 MoveBytes=0;
						int len=0;
						// The walk begins at the record header's first-attribute offset.
						MoveBytes = m_mftRecord.wAttribOffset;
						do
						{							
							NTFS_ATTRIBUTE m_mftAttribs = new NTFS_ATTRIBUTE();
							
							// Offsets above 950 end the walk, keeping the 64-byte header copy
							// below inside the 1024-byte buffer.
							if(MoveBytes>950)
								break;
							
							Marshal.Copy(bytes,Convert.ToInt16(MoveBytes),pAdd,64);
							m_mftAttribs = (NTFS_ATTRIBUTE)Marshal.PtrToStructure(pAdd, typeof(NTFS_ATTRIBUTE));
							// A zero attribute type ends the walk.
							if(m_mftAttribs.dwType == 0 || MoveBytes <= 0 )
								break;
							if(m_mftAttribs.dwType == (uint)NTFS_ATTRIBUTE_TYPE.AT_STANDARD_INFORMATION)
							{
								MoveBytes += 8;
							}
							else if( m_mftAttribs.dwType == (uint)NTFS_ATTRIBUTE_TYPE.AT_ATTRIBUTE_LIST)
							{
								MoveBytes += 8;
							}
							else if( m_mftAttribs.dwType == (uint)NTFS_ATTRIBUTE_TYPE.AT_FILENAME)
							{
								// MoveBytes first skips the 24-byte resident header to the
								// attribute content. Content byte 64 holds the name length in
								// characters and the UTF-16 name starts at byte 66, so 66 + 2 ×
								// length bytes are mapped onto ATTR_FILENAME. If the record holds
								// several name attributes, the last one read before the data
								// attribute names the file.
								MoveBytes += 24;
								FileNameRes = new  ATTR_FILENAME();
								byte ichr = bytes[MoveBytes+64];
								Marshal.Copy(bytes, Convert.ToInt16(MoveBytes), pAdd, 66+ichr*2);
								FileNameRes = (ATTR_FILENAME)Marshal.PtrToStructure(pAdd,typeof(ATTR_FILENAME));
								fname =  unicode2ascii(FileNameRes.wFilename,(FileNameRes.chFileNameLength*2));
								// The net change here is +8, like the other header-only types, so
								// the step at the loop end advances by exactly dwFullLength.
								MoveBytes -= 16;
							}
							else if( m_mftAttribs.dwType == (uint)NTFS_ATTRIBUTE_TYPE.AT_OBJECTID)
							{
								MoveBytes += 8;
							}
							else if( m_mftAttribs.dwType == (uint)NTFS_ATTRIBUTE_TYPE.AT_SECURITY_DESCRIPTOR)
							{
								MoveBytes += 8;
							}
							else if( m_mftAttribs.dwType == (uint)NTFS_ATTRIBUTE_TYPE.AT_VOLUME_NAME)
							{
								MoveBytes += 8;
							}
							else if( m_mftAttribs.dwType == (uint)NTFS_ATTRIBUTE_TYPE.AT_VOLUME_INFORMATION)
							{
								MoveBytes += 8;
							}
							else if( m_mftAttribs.dwType == (uint)NTFS_ATTRIBUTE_TYPE.AT_DATA)
							{

                                // The name is made valid for the file system, then
                                // checkFileNameExists picks an unused name so earlier recovered
                                // files are not overwritten.
                                char[] invalidFileChar = Path.GetInvalidFileNameChars();

                                foreach (char ch in invalidFileChar)
                                {
                                    fname = fname.Replace(ch, '_');
                                }


                                fname = checkFileNameExists(tempPath,fname);

                                // Non-resident flag 0 means the data lives inside the record
                                // itself.
                                if (m_mftAttribs.uchNonResFlag == 0)
								{
                                    try
                                    {
                                        // Resident content larger than this 1000-byte buffer is
                                        // cut at the buffer size.
                                        byte[] data = new byte[1000];
                                        if (data.Length != 0)
                                        {
                                            fixed (byte* np = data)
                                            {
                                                IntPtr fileAttr_reser_sh = new IntPtr(np);
                                                // Re-reads the data attribute header from the
                                                // scratch area for the resident length and content
                                                // offset, both relative to the attribute start at
                                                // MoveBytes.
                                                m_mftAttribs = (NTFS_ATTRIBUTE)Marshal.PtrToStructure(pAdd, typeof(NTFS_ATTRIBUTE));
                                                int residentCopyLength = Math.Min(Convert.ToInt32(m_mftAttribs.attr.resident.dwLength), data.Length);
                                                // Content that reaches byte 510 is copied from
                                                // recordCopy with the sector tail restored; content
                                                // that ends before it (copyData returns false) is
                                                // copied from bytes.
                                                if (copyData(recordCopy, Convert.ToInt16(MoveBytes) + m_mftAttribs.attr.resident.wAttrOffset, data, residentCopyLength) == false)
                                                {
                                                    Marshal.Copy(bytes, Convert.ToInt16(MoveBytes) + m_mftAttribs.attr.resident.wAttrOffset, fileAttr_reser_sh, residentCopyLength);
                                                }
                                                try
                                                {
                                                    if (tempPath.Contains("\\.\\"))
                                                    {
                                                        tempPath = tempPath.Replace("\\.\\", "\\");
                                                    }


                                                    fname = replaceInvalidFileNameChars(fname);

                                                    IntPtr FileResident = CreateFile(tempPath + fname, GENERIC_WRITE, SHARE_WRITE_MODE,
                                                                                                                System.IntPtr.Zero, CREATE_ALWAYS_MODE,
                                                                                                                NO_FLAGS,
                                                                                                                System.IntPtr.Zero);
                                                    // Same long-path fallback as in ReadRaw; tempPath
                                                    // then switches to the rebuilt path so the mediator
                                                    // is given the real location.
                                                    if (FileResident.ToInt64() == -1)
                                                    {

                                                        string[] fullPath = tempPath.Split('\\');
                                                        string newPath = "\\\\?\\" + fullPath[3] + "\\" + fullPath[4] + "\\";
                                                        char[] invalidFileChar1 = Path.GetInvalidFileNameChars();
                                                        for (int p = 5; p < fullPath.Length - 1; p++)
                                                        {
                                                            if (!fullPath[p].Equals("."))
                                                            {
                                                                string invalidChars = Regex.Escape(new string(invalidFileChar1));
                                                                fullPath[p] = Regex.Replace(fullPath[p], "[" + invalidChars + "]", "_");
                                                                foreach (char ss in fullPath[p].ToCharArray())
                                                                {
                                                                    if ((int)ss >= 128)
                                                                    {
                                                                        fullPath[p] = fullPath[p].Replace(ss, '_');
                                                                        break;
                                                                    }
                                                                }
                                                                newPath = newPath + (fullPath[p] + "\\");
                                                                CreateDirectory(newPath, System.IntPtr.Zero);
                                                            }
                                                        }


                                                        fname = replaceInvalidFileNameChars(fname);

                                                        FileResident = CreateFile(newPath + fname, GENERIC_WRITE, SHARE_WRITE_MODE,
                                                                                                                    System.IntPtr.Zero, CREATE_ALWAYS_MODE,
                                                                                                                    NO_FLAGS,
                                                                                                                    System.IntPtr.Zero);
                                                        tempPath = newPath;
                                                    }
                                                    // If the file still cannot be created, the attribute
                                                    // walk ends with no preview or save.
                                                    if (FileResident.ToInt64() == -1)
                                                        break;
                                                    int dwBytesWrite = 0;
                                                    WriteFile(FileResident, np, Math.Min(Convert.ToInt32(m_mftAttribs.attr.resident.dwLength), data.Length), &dwBytesWrite, 0);
                                                    // Creation, access and modification times are taken
                                                    // from the file name attribute.
                                                    SetFileTime(FileResident, ref FileNameRes.n64Create, ref FileNameRes.n64Access, ref FileNameRes.n64Modify);
                                                    CloseHandle(FileResident);
                                                }
                                                catch (Exception e)
                                                {
                                                    m_objLogFile.Error(" RecoverFileManager -> readMFT() -> setting attribute " + e.Message);
                                                    throw e;
                                                }
                                                // A new mediator is made for each recovered file;
                                                // setFileName ties the path to the partition view or
                                                // search form carried in ReadByteData.
                                                m_objMediater = new MediaterClass();
                                                if (objThdParam.m_objpartData != null)
                                                    m_objMediater.setFileName(tempPath + fname, objThdParam.m_objpartData);
                                                else
                                                    m_objMediater.setFileName(tempPath + fname, objThdParam.m_objSearch);

                                                // Preview mode shows the file at once. Extract mode
                                                // records the name and, when the mediator's
                                                // eventFlag is set, raises save, clears the flag and
                                                // ends the walk.
                                                if (!objThdParam.m_threadFlag)
                                                {
                                                    preview();
                                                }
                                                else
                                                {
                                                    m_objMediater.filefldname = fname;
                                                    
                                                    if (m_objMediater != null && m_objMediater.eventFlag)
                                                    {
                                                        save();
                                                        m_objMediater.eventFlag = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        try
                                        {
                                            Application.DoEvents();
                                        }
                                        catch (Exception e)
                                        {
                                            m_objLogFile.Error("Application.DoEvent() -> " + (e.Message));

                                        }

                                        // The name is rebuilt from the raw name attribute, so a
                                        // later data attribute in the same record starts from the
                                        // name without the "(n)" suffix.
                                        fname = unicode2ascii(FileNameRes.wFilename, (FileNameRes.chFileNameLength * 2));  
									}
									catch(Exception e)
									{
										m_objLogFile.Error("RecoverFileManager -> readmft -> resident : (" + m_FileIndex +")"+e.Message);
										throw e;
									}
								} 
                                else
                                {
                                    try
                                    {
                                        UInt64 runOffset = 0;
                                        UInt64 cLcn = 0;
                                        UInt64 count = 0;

                                        // The fixup is applied before decoding because a run list
                                        // can cross byte 510.
                                        recordCopy = RemoveSequenceNoFromBuffer(recordCopy);
                                        // MoveBytes still points at the attribute start here;
                                        // adding the run-list offset moves it to the first run
                                        // header.
                                        MoveBytes += m_mftAttribs.attr.non_resident.wDatarunOffset;

                                        
                                        while (true)
                                        {
                                            // Each run starts with a header byte: the low nibble
                                            // is the byte count of the cluster count, the high
                                            // nibble the byte count of the LCN offset, and 0 ends
                                            // the list. Example: 0x21 means a 1-byte length
                                            // followed by a 2-byte offset.
                                            byte ch = recordCopy[MoveBytes];
                                            MoveBytes++;
                                            if (!Convert.ToBoolean(ch))
                                                break;
                                            byte lengthSize = Convert.ToByte(ch & 15);
                                            byte offsetSize = Convert.ToByte((ch & 240) >> 4);
                                            // Fields wider than 8 bytes cannot fit the 64-bit
                                            // values, so decoding stops.
                                            if (lengthSize > sizeof(ulong) || offsetSize > sizeof(ulong))
                                                break;
                                            ulong n64dataRunLen = 0;

                                            IntPtr p = new IntPtr(&n64dataRunLen);
                                            // The little-endian length bytes land in the low bytes
                                            // of n64dataRunLen, which starts at 0.
                                            Marshal.Copy(recordCopy, Convert.ToInt16(MoveBytes), p, Convert.ToInt32(lengthSize));

                                            MoveBytes += lengthSize;

                                            runOffset = 0;

                                            p = new IntPtr(&runOffset);
                                            // Runs without an offset field are not added to the
                                            // list.
                                            if (offsetSize > 0)
                                            {
                                                Marshal.Copy(recordCopy, Convert.ToInt16(MoveBytes), p, Convert.ToInt32(offsetSize));
                                                byte[] offsetBytes = new byte[offsetSize];
                                                fixed (byte* con = offsetBytes)
                                                {
                                                    p = new IntPtr(con);
                                                    Marshal.Copy(recordCopy, Convert.ToInt16(MoveBytes), p, Convert.ToInt32(offsetSize));
                                                }
                                                MoveBytes += offsetSize;
                                                // The offset is signed and relative to the previous
                                                // run's LCN; a top byte above 0x7F marks it
                                                // negative, so its magnitude is subtracted from
                                                // cLcn.
                                                if (offsetBytes[offsetSize - 1] > 0x7f)
                                                {
                                                    runOffset = calNegDataRunOffset(offsetBytes, runOffset);
                                                    cLcn -= runOffset;
                                                }
                                                else
                                                    cLcn += runOffset;
                                                DataRun obj = new DataRun();
                                                // Example: with length 16, offset 256, 8 sectors per
                                                // cluster and 512-byte sectors, the run is 16 × 8 ×
                                                // 512 = 65536 bytes and starts 256 × 8 × 512 =
                                                // 1048576 bytes past the partition offset.
                                                obj.m_SizeinBytes = (uint)n64dataRunLen * m_clustersize * m_BytesPerSector;
                                                obj.m_StartOffset = (cLcn * m_BytesPerSector * m_clustersize) + objThdParam.m_partOffset;
                                                m_NTFSDataRuns.Add(obj);

                                            }
                                        }
                                        // When the real size exceeds the allocated size, ReadRaw
                                        // is given the stream-size field instead; a false return
                                        // from ReadRaw ends the walk.
                                        if (m_mftAttribs.attr.non_resident.n64RealSize > m_mftAttribs.attr.non_resident.n64AllocSize)
                                        {
                                            if (!ReadRaw(Convert.ToUInt64(count * 512 * m_clustersize) + objThdParam.m_partOffset, m_mftAttribs.attr.non_resident.n64StreamSize, m_clustersize, objThdParam.m_partName, tempPath, fname))
                                                break;
                                        }
                                        else
                                        {
                                            if (!ReadRaw(Convert.ToUInt64(count * 512 * m_clustersize) + objThdParam.m_partOffset, m_mftAttribs.attr.non_resident.n64RealSize, m_clustersize, objThdParam.m_partName, tempPath, fname))
                                                break;
                                        }
                                        //check file time stamps stratd
                                        m_objMediater = new MediaterClass();
                                        try
                                        {
                                            // The time stamps are applied by reopening the output
                                            // at tempPath + fname; if it does not open,
                                            // SetFileTime is skipped.
                                            tempPath = tempPath.Replace("\\.\\", "\\");

                                            IntPtr FileResident = CreateFile(tempPath + fname, GENERIC_WRITE, SHARE_WRITE_MODE,
                                                                                                        System.IntPtr.Zero, OPEN_EXISTING_MODE,
                                                                                                        NO_FLAGS,
                                                                                                        System.IntPtr.Zero);
                                            if (FileResident.ToInt32() != -1)
                                            {
                                                SetFileTime(FileResident, ref FileNameRes.n64Create, ref FileNameRes.n64Access, ref FileNameRes.n64Modify);
                                            }

                                            CloseHandle(FileResident);
                                        }
                                        catch (Exception e)
                                        {
                                            m_objLogFile.Error(" RecoverFileManager -> readMFT() -> setting attribute " + e.Message);
                                            
                                        }
                                        //check files time stamps end
                                        if (objThdParam.m_objpartData != null)
                                            m_objMediater.setFileName(tempPath + fname, objThdParam.m_objpartData);
                                        else
                                            m_objMediater.setFileName(tempPath + fname, objThdParam.m_objSearch);

                                        // Same preview-or-save choice as for resident data.
                                        if (!objThdParam.m_threadFlag)
                                        {
                                            preview();
                                        }
                                        else
                                        {
                                            m_objMediater.filefldname = fname;
                                            
                                            if (m_objMediater != null && m_objMediater.eventFlag)
                                            {
                                                save();
                                                m_objMediater.eventFlag = false;
                                                break;
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        m_objLogFile.Error(" RecoveryManager -> readMFT()->non resident : (" + m_FileIndex + ")" + e.Message);
                                        throw e;
                                    }
                                }
							}		
							try
							{
								Application.DoEvents();
							}
							catch(Exception e)
							{
								m_objLogFile.Error("Application.DoEvent() -> (" + m_FileIndex + ")" + e.Message);

							}
							// Steps to the next attribute: for standard information, attribute
							// list, file name, object id, security descriptor, volume name and
							// volume information, the +8 added earlier makes the net step exactly
							// dwFullLength.
							MoveBytes = MoveBytes + m_mftAttribs.dwFullLength - 8 ;
							// Types above 0x400 end the walk, and that includes the 0xFFFFFFFF
							// end-of-attributes marker.
							if(m_mftAttribs.dwType > 0x00000400)
								break;
							// At most ten attributes are examined, and the cancel flag ends the
							// walk early.
							len++;
						} while(len < 10 && chthreadflag==false);
						
					}
				}				
					
			}
			catch(Exception e)
			{

                m_objLogFile.Error(" RecoverFileManager -> ReadMFT() -> (" + m_FileIndex + ")" + e.Message);

                // A failed record still steps the partition view's progress, so the count keeps
                // advancing.
                if (m_objMediater != null&& m_objMediater.objcurrPData!=null)
                    {m_objMediater.objcurrPData.StepUp(m_objMediater.filefldname);}
            }
            
		}

        /// <summary>
        /// Finds an unused name in p_strFilePath by appending "(n)" to the part before the first
        /// dot and counting up until File.Exists returns false. Example: "a.b.txt" becomes
        /// "a(1).b.txt", then "a(2).b.txt", and "readme" becomes "readme(1)". Each try splits the
        /// original name again, so suffixes do not pile up.
        /// </summary>
        internal string checkFileNameExists(string p_strFilePath, string p_strFileName)
        {
            string actName=null;
            if (File.Exists(p_strFilePath+p_strFileName))
            {
                int i = 1;
                string[] nameSplit=null;
                do
                {
                    if (p_strFileName.Split('.').Length > 0)
                    {
                        nameSplit = p_strFileName.Split('.');
                        actName = "";
                        nameSplit[0] = nameSplit[0] + "(" + i++ + ")";
                        for (int j = 0; j < nameSplit.Length; j++)
                        {
                            if (j == nameSplit.Length - 1)
                            {
                                actName += nameSplit[j];
                            }
                            else
                            {
                                actName += nameSplit[j] + ".";
                            }
                        }
                    }
                    else
                    {
                        m_objLogFile.Error("RecverFileManager -> checkFileNameExists(): file name exists already.");
                        return p_strFileName;
                    }
                    
                } while (File.Exists(p_strFilePath+actName));
                return actName;
            }
            else
            {
                return p_strFileName;
            }
            
        }

        /// <summary>
        /// Applies the fixup in place, restoring bytes 510–511 at the end of the first 512-byte
        /// sector from bytes 50–51; the same array is both changed and returned.
        /// </summary>
        private byte[] RemoveSequenceNoFromBuffer(byte[] p_Buffer)
        {
            p_Buffer[510] = p_Buffer[50];
            p_Buffer[511] = p_Buffer[51];
            return p_Buffer;
        }

        /// <summary>
        /// Turns the raw offset of a negative run into its magnitude by two's-complement negation
        /// of the 64-bit value, then masking to the field's byte width. Example: a single byte 0xF0
        /// gives ~0xF0 + 1 = 0xFFFFFFFFFFFFFF10, and masking with 0xFF leaves 0x10, so cLcn drops
        /// by 16.
        /// </summary>
        private UInt64 calNegDataRunOffset(byte[] p_bOffset, UInt64 p_ulOffset)
        {
            byte[] bytearray = new byte[8];

            for (int i = 0; i < 8; i++)
            {
                bytearray[i] = 0;
            }
            p_ulOffset = ~p_ulOffset + 1;
            for (int i = 0; i < p_bOffset.Length; i++)
            {
                bytearray[i] = 0xff;
            }
            p_ulOffset &= BitConverter.ToUInt64(bytearray, 0);
            return p_ulOffset;
        }
 
         /// <summary>
         /// Replaces every character that Path.GetInvalidFileNameChars lists with '_'.
         /// </summary>
         private string replaceInvalidFileNameChars(string  p_file)
        {
            char[] invalidFileChar = Path.GetInvalidFileNameChars();
                                
            foreach(char ch in invalidFileChar)
            {
             if(p_file.Contains(ch+""))
             {
                 p_file = p_file.Replace(ch, '_');
             }
            }
            return p_file;
        }

         /// <summary>
         /// Hooks this instance to the static stopPrg event and starts a watcher thread, so a
         /// cancel stops this manager's progress bar.
         /// </summary>
         public void checkThdPool()
         {
             stopPrg += new FileFldFound(RecoverFileManager_stopPrg);
             Thread thrdDrives = new Thread(new ThreadStart(checkThreadPool));
             thrdDrives.Start();
         }

        /// <summary>
        /// Busy-waits until chthreadflag becomes true, then raises stopPrg and unhooks this
        /// instance. If anything throws, a fresh watcher thread is started in its place.
        /// </summary>
        public void checkThreadPool()
        {
            try
            {

            
            do
            {
            } while (!chthreadflag);
            stopPrg();
            stopPrg -= new FileFldFound(RecoverFileManager_stopPrg);
            chthreadflag = true;
            }
            catch (Exception e)
            {
                Thread thrdDrives = new Thread(new ThreadStart(checkThreadPool));
                thrdDrives.Start();
            }
        }

         /// <summary>
         /// Sets the shared cancel flag that the MFT attribute walk, the FAT save loops and the
         /// watcher threads check.
         /// </summary>
         public static void stopevent()
         {
             try
             {


                 chthreadflag = true;

             }
             catch (Exception e)
             {
                 m_objLogFile.Error(" RecoverFileManager -> stopEvent() -> " + e.Message);
             }
         }
         /// <summary>
         /// Same boot-sector read and readmft call as getEntry, but for a search form: extractFlag
         /// is false and the form goes into ReadByteData. If the volume cannot be opened, it logs
         /// and alerts, then returns.
         /// </summary>
         internal unsafe void getPreviewEntry(FrmSearch obj)
         {
             try
             {


                 IntPtr mdriveHandle;


                 if (!m_useWMI)
                 {
                     mdriveHandle = CreateFile(m_driveName, GENERIC_READ, SHARE_READ_MODE,
                                       System.IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS,
                                       System.IntPtr.Zero);
                 }
                 else
                 {
                     mdriveHandle = CreateFile(m_partName, GENERIC_READ, SHARE_READ_MODE,
                                     System.IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS,
                                     System.IntPtr.Zero);
                 }

                 if (mdriveHandle.ToInt32() == -1)
                 {
                     string errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                     m_objLogFile.Error(" RecoverFileManager -> getEntry()-> " + errorMessage);
                     Gadgets.Util.ShowAlert(DIALOGCAPTION, errorMessage + ".");
                 }
                 else
                 {
                     unsafe
                     {
                         byte[] bootSector = new byte[512];
                         int dwBytesRead;

                         fixed (byte* pread = bootSector)
                         {
                             if (!m_useWMI)
                             {
                                 moveptr(mdriveHandle, m_partoffset);
                             }

                             BOOTSECTOR m_bootStruct = new BOOTSECTOR();
                             ReadFile(mdriveHandle, pread, 512, &dwBytesRead, 0);
                             IntPtr pAdd = new IntPtr(pread);
                             Marshal.Copy(bootSector, 0, pAdd, 84);
                             m_bootStruct = (BOOTSECTOR)Marshal.PtrToStructure(pAdd, typeof(BOOTSECTOR));
                             UInt64 MFT_offset = Convert.ToUInt64(m_bootStruct.lng_MFTOffset);
                             
                                 m_clustersize = m_bootStruct.by_ClusterSize;
                                 m_BytesPerSector = BitConverter.ToUInt16(m_bootStruct.wd_SectorSize, 0);
                                 MFT_offset = MFT_offset * m_BytesPerSector * m_bootStruct.by_ClusterSize;

                                 ReadByteData readObj;


                                 if (m_useWMI)
                                 {
                                     readObj = new ReadByteData(m_partName, fileindex, obj, false, t_Path, m_partoffset);
                                 }
                                 else
                                 {
                                     readObj = new ReadByteData(m_driveName, fileindex, obj, false, t_Path, m_partoffset);
                                 }

                                 lock (this)
                                 { readmft(readObj); }
                                 CloseHandle(mdriveHandle);

                             
                         }
                     }
                 }
             }
             catch (Exception e)
             {
                 m_objLogFile.Error(" RecoverFileManager -> getEntry()-> " + e.Message);
             }

         }
    

        /// <summary>
        /// Points the mediator at the search form so extracted files report to it, then returns
        /// whatever getEntry(true) returns.
        /// </summary>
        internal bool getSearchEntry(FrmSearch frmSearch)
         {
             this.m_objMediater.objSearch = frmSearch;
             if (!getEntry(true))
             {
                 return false;
             }
             return true;
         }

        /// <summary>
        /// Save counterpart of previewUsingFATChain. It writes straight to p_FileName, checks the
        /// cancel flag between clusters, and on the first unreadable cluster closes the file and
        /// returns false instead of skipping it. A cancelled copy still returns true but raises no
        /// save.
        /// </summary>
        private unsafe bool saveUsingFATChain(string p_FileName, UInt32 p_StartClusterNo, UInt64 p_size)
        {
            IntPtr fileHandle;



            int bytesPerSector = System.BitConverter.ToInt16(m_partData.m_objFAT.m_fat_boot_sector.BytePerSector, 0);
          uint  bytespercluster = (uint)(bytesPerSector * Convert.ToInt32(m_partData.m_objFAT.m_fat_boot_sector.SectorPerCluster));


            if (m_FATClusterList.Count == 0)
            {
                return false;
            }
            if (m_FATClusterList.Count == 1)
            {
                if (p_size > bytespercluster)
                {
                    return false;
                }
            }

            if ((ulong)(m_FATClusterList.Count * (long)bytespercluster) < p_size)
            {
                return false;
            }
            if ((uint)m_FATClusterList[0] != p_StartClusterNo)
            {
                return false;
            }

            if (m_partData.m_objFAT.m_FATbuffer == null)
            {
                return false;
            }

            fileHandle = CreateFile(p_FileName,
                                        GENERIC_WRITE,
                                        SHARE_WRITE_MODE,
                                        System.IntPtr.Zero, CREATE_ALWAYS_MODE,
                                        NO_FLAGS,
                                        System.IntPtr.Zero);

            if (fileHandle.ToInt32() == -1)
            {
                return false;
            }
            m_objMediater.tempfilename = p_FileName;
            Application.DoEvents();


            byte[] clusterData;
            int loopcount = 0, WriteSize = 0;

            ulong temp = bytespercluster;

            UInt32 clusterNo;
            uint reservedSectors = m_partData.m_objFAT.m_fat_boot_sector.ReservedSectorCount;
            uint sectorPerFAT = m_partData.m_objFAT.m_fat_boot_sector.SectorPerFAT;
            uint fatCopies = m_partData.m_objFAT.m_fat_boot_sector.NumberOfFATS;

            // The cancel flag is checked before each cluster, so a cancel leaves a partly written
            // file.
            while (loopcount < m_FATClusterList.Count && !chthreadflag)
            {
                ulong startSectorAddress = 0;
                clusterNo = (uint)m_FATClusterList[loopcount];
                startSectorAddress = Convert.ToUInt64(m_partData.m_PartitionInfo.partitionOffset) + (reservedSectors + (sectorPerFAT * fatCopies) + (clusterNo - 2) * Convert.ToUInt16(m_partData.m_objFAT.m_fat_boot_sector.SectorPerCluster)) * (ushort)bytesPerSector;
                if (ReadFileData(out clusterData, startSectorAddress, bytespercluster))
                {
                    fixed (byte* filebuffer = clusterData)
                    {
                        if (temp <= p_size)
                        {
                            WriteFile(fileHandle, filebuffer, (int)bytespercluster, &WriteSize, 0);
                            temp += bytespercluster;


                        }
                        else
                        {
                            int bytesToCopy = (int)(p_size - (temp - bytespercluster));
                            WriteFile(fileHandle, filebuffer, bytesToCopy, &WriteSize, 0);

                        }
                    }
                }
                else
                {
                    CloseHandle(fileHandle);
                    return false;
                }
                loopcount++;
                try
                {
                    Application.DoEvents();
                }
                catch (Exception e)
                {

                }

            }

            if (save != null && !chthreadflag)
                save();

            CloseHandle(fileHandle);

            m_FATClusterList.Clear();
            return true;
        }

        /// <summary>
        /// Saves a FAT file to p_FileName; a zero size or start cluster 0 returns true with nothing
        /// written. Otherwise the chain copy is tried, and if it refuses, consecutive clusters are
        /// copied from the start cluster with the same size arithmetic as previewFatFile plus
        /// cancel checks. A failed read closes the file and returns false.
        /// </summary>
        internal unsafe bool getFatEntry(string p_FileName,UInt32 p_StartClusterNo, UInt64 p_size)
        {
            IntPtr fileHandle;
            int dwBytesWrite = 0;
            UInt64 actualFileSize = 0;
            byte[] bytesRead = null;
            // Set before any early return so the mediator holds the destination path.
            m_objMediater.tempfilename= p_FileName;

            if (p_size == 0 || p_StartClusterNo == 0)
            {
                return true;
            }

            if (readFATTable(p_StartClusterNo, p_size) == false)
            {
                return false;
            }

            if (saveUsingFATChain(p_FileName, p_StartClusterNo, p_size))
            {
                return true;
            }

            

            fileHandle = CreateFile(p_FileName,
                                      GENERIC_WRITE,
                                      SHARE_WRITE_MODE,
                                      System.IntPtr.Zero, CREATE_ALWAYS_MODE,
                                      NO_FLAGS,
                                      System.IntPtr.Zero);


            if (fileHandle.ToInt32() == -1)
            {


                string errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                m_objLogFile.Error(" RecoverFileManager -> previewFatFile()-> " + errorMessage);
                Gadgets.Util.ShowAlert(DIALOGCAPTION, errorMessage + ".");
                return false;
            }

            ulong startSectorAddress = 0;

            uint reservedSectors = m_partData.m_objFAT.m_fat_boot_sector.ReservedSectorCount;
            uint sectorPerFAT = m_partData.m_objFAT.m_fat_boot_sector.SectorPerFAT;
            uint fatCopies = m_partData.m_objFAT.m_fat_boot_sector.NumberOfFATS;

            int bytesPerSector = System.BitConverter.ToInt16(m_partData.m_objFAT.m_fat_boot_sector.BytePerSector, 0);
            startSectorAddress = Convert.ToUInt64(m_partData.m_PartitionInfo.partitionOffset) + (reservedSectors + (sectorPerFAT * fatCopies) + (p_StartClusterNo - 2) * Convert.ToUInt16(m_partData.m_objFAT.m_fat_boot_sector.SectorPerCluster)) * (ushort)(bytesPerSector);
            
            uint bytespercluster = (uint)(bytesPerSector * Convert.ToInt32(m_partData.m_objFAT.m_fat_boot_sector.SectorPerCluster));
            actualFileSize = bytespercluster;

            while (actualFileSize <= p_size && !chthreadflag)
            {

                if (!ReadFileData(out bytesRead, startSectorAddress, bytespercluster))
                {
                    CloseHandle(fileHandle);
                    return false;
                }
                fixed (byte* filebuffer = bytesRead)
                {
                    WriteFile(fileHandle, filebuffer, (int)bytespercluster, &dwBytesWrite, 0);

                }
                startSectorAddress += bytespercluster;
                actualFileSize += bytespercluster;
                try
                {
                    Application.DoEvents();
                }
                catch (Exception e)
                {

                }
            }

            // After a cancel, the final partial cluster is skipped and save is not raised.
            if (!chthreadflag)
            {
                if (!ReadFileData(out bytesRead, startSectorAddress, bytespercluster))
                {
                    CloseHandle(fileHandle);
                    return false;
                }
                fixed (byte* filebuffer = bytesRead)
                {
                    int bytesToCopy = (int)(p_size - (actualFileSize - bytespercluster));
                    WriteFile(fileHandle, filebuffer, bytesToCopy, &dwBytesWrite, 0);

                }
            }
            CloseHandle(fileHandle);


            if (save != null && !chthreadflag)
                save();
            return true;
        }

        /// <summary>
        /// Sets creation time from p_cdate and both access and modification time from p_mdate. The
        /// arguments must be DateTime values, otherwise the cast throws and is logged. ToFileTime
        /// converts the local time to a UTC file time.
        /// </summary>
        internal void setFileTime(string p_file,object p_cdate, object p_mdate)
        {
            try
            {
                // OPEN_EXISTING opens the file without truncating it, so only its time stamps
                // change.
                IntPtr FileResident = CreateFile(p_file, GENERIC_WRITE, SHARE_WRITE_MODE,
                                                                                System.IntPtr.Zero, OPEN_EXISTING_MODE,
                                                                                NO_FLAGS,
                                                                                System.IntPtr.Zero);
                DateTime t_cdate = (DateTime)p_cdate;
                DateTime t_mdate = (DateTime)p_mdate;

                long cTime = t_cdate.ToFileTime() ;
                long mTime = t_mdate.ToFileTime(); 
                SetFileTime(FileResident, ref cTime, ref mTime, ref mTime);

                CloseHandle(FileResident);

            }
            catch (Exception e)
            {
                m_objLogFile.Error(" RecoverFileManager -> readMFT() -> setting attribute " + e.Message);

            }
        }

    }
}
