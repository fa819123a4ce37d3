/*
 * Lists each disk's FAT32 and NTFS partitions from its MBR, then opens a chosen partition in its
 * own tab holding a PartitionData that either loads a saved scan or starts a new one. The checked
 * radio button sets the mode handed to each new tab. Each tab's first control is its
 * PartitionData, which CurrentPartition, RecoverPartition and TabStripItemClosing cast to. Closing
 * a tab that is still scanning goes through the progress control's StopScan first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FarsiLibrary.Win;
using PrinoVex.Gadgets;
using PrinoVex.Recovery.NTFSPartition.Core;

namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// The main window: the FAT32 and NTFS partitions of every disk, the scan modes, and a tab per scanned partition.
    /// </summary>
    public class FrmMain : Form
    {
        public ListView m_partitionList = new ListView();
        public FATabStrip m_tabStrip = new FATabStrip();
        /// <summary>
        /// Kept in the same order as the list's rows, so a selected row index indexes it.
        /// </summary>
        public List<DriveInformation> m_partitions = new List<DriveInformation>();
        private readonly RadioButton m_withoutDel = new RadioButton();
        private readonly RadioButton m_withDel = new RadioButton();
        private readonly RadioButton m_format = new RadioButton();

        public FrmMain()
        {
            Text = Message.TITLE;
            ClientSize = new Size(900, 640);
            m_partitionList.View = View.Details;
            m_partitionList.FullRowSelect = true;
            m_partitionList.MultiSelect = false;
            m_partitionList.HideSelection = false;
            m_partitionList.Dock = DockStyle.Top;
            m_partitionList.Height = 150;
            foreach (string column in new string[] { "Model", "Disk", "Name", "Type", "Size", "Free" })
            {
                m_partitionList.Columns.Add(column, 120);
            }
            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Top;
            actions.Height = 36;
            m_withoutDel.Text = "Existing files";
            m_withDel.Text = "With deleted files";
            m_format.Text = "Formatted partition";
            m_withoutDel.Checked = true;
            // The tags carry the mode strings that Mode returns.
            m_withoutDel.Tag = Message.WITHOUTDEL;
            m_withDel.Tag = Message.WITHDEL;
            m_format.Tag = Message.FORMAT;
            m_withoutDel.AutoSize = m_withDel.AutoSize = m_format.AutoSize = true;
            actions.Controls.AddRange(new Control[] { m_withoutDel, m_withDel, m_format });
            AddButton(actions, "Recover", delegate { RecoverPartition(); });
            AddButton(actions, "Search", delegate { if (CurrentPartition != null) new FrmSearch(CurrentPartition).Show(this); });
            AddButton(actions, "Save scan", delegate { SaveScan(); });
            // Going through RemoveTab lets TabStripItemClosing refuse while a scan runs.
            AddButton(actions, "Close", delegate { if (m_tabStrip.SelectedItem != null) m_tabStrip.RemoveTab(m_tabStrip.SelectedItem); });
            m_tabStrip.Dock = DockStyle.Fill;
            m_tabStrip.TabStripItemClosing += TabStripItemClosing;
            Controls.Add(m_tabStrip);
            Controls.Add(actions);
            Controls.Add(m_partitionList);
            // Every disk and its free space are read before the window shows.
            ListPartitions();
        }

        private static void AddButton(Control p_parent, string p_text, EventHandler p_click)
        {
            Button button = new Button();
            button.Text = p_text;
            button.Click += p_click;
            p_parent.Controls.Add(button);
        }

        public string Mode
        {
            // Formatted outranks with-deleted, which outranks existing files.
            get { return (string)(m_format.Checked ? m_format.Tag : m_withDel.Checked ? m_withDel.Tag : m_withoutDel.Tag); }
        }

        public PartitionData CurrentPartition
        {
            // Controls[0] is the PartitionData passed to the FATabStripItem constructor.
            get { return m_tabStrip.SelectedItem == null ? null : (PartitionData)m_tabStrip.SelectedItem.Controls[0]; }
        }

        private static string Gigabytes(UInt64 p_bytes)
        {
            // 536870912000 bytes / 1073741824 gives "500.00 GB".
            return (p_bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }

        //The free space: the free cluster count of the FAT32 FSInfo sector, or the NTFS cluster bitmap
        private static string FreeSpace(DriveInformation p_partition)
        {
            UInt64 offset = Convert.ToUInt64(p_partition.partitionOffset);
            // The partition offset is taken from the start of the physical drive.
            string drive = @"\\.\PhysicalDrive" + p_partition.DiskNumber;
            try
            {
                UInt64 free;
                if (p_partition.Type == "NTFS")
                {
                    // No table or partition data is passed, since FreeBytes reads only the boot
                    // sector, the MFT and the bitmap.
                    free = new NTFSFileManager(null, null).FreeBytes(drive, p_partition.partitionOffset);
                }
                else
                {
                    byte[] boot = DllImportClass.ReadBytes(drive, offset, 512);
                    // Byte 11 holds bytes per sector.
                    UInt64 bytesPerSector = BitConverter.ToUInt16(boot, 11);
                    // The word at 48 is the FSInfo sector number; its free cluster count sits at
                    // byte 488, and byte 13 holds sectors per cluster. 100000 clusters × 512 × 8
                    // gives 409600000 bytes.
                    free = BitConverter.ToUInt32(DllImportClass.ReadBytes(drive, offset + BitConverter.ToUInt16(boot, 48) * bytesPerSector, 512), 488) * bytesPerSector * boot[13];
                }
                return Gigabytes(free);
            }
            catch (Exception)
            {
                // Any read or parse failure leaves the Free column blank instead of halting the
                // listing.
                return "";
            }
        }

        //Reads sector 0 of each disk and lists its FAT32 and NTFS partitions
        public void ListPartitions()
        {
            // Disks are tried from 0 until one cannot be opened.
            for (int disk = 0; ; disk++)
            {
                byte[] sector = DllImportClass.ReadBytes(@"\\.\PhysicalDrive" + disk, 0, 512);
                if (sector == null)
                {
                    break;
                }
                // Sector 0 without the 0x55 0xAA boot signature holds no partition table.
                if (sector[510] != 0x55 || sector[511] != 0xAA)
                {
                    continue;
                }
                // The four 16-byte primary entries start at byte 446; only these are read.
                for (int entry = 446; entry < 510; entry += 16)
                {
                    byte type = sector[entry + 4];
                    // Only type 0x07 is listed, as NTFS, and 0x0B or 0x0C, as FAT32.
                    if (type != 0x07 && type != 0x0B && type != 0x0C)
                    {
                        continue;
                    }
                    DriveInformation partition = new DriveInformation();
                    partition.Model = "PhysicalDrive" + disk;
                    partition.DiskNumber = disk.ToString();
                    // Letters go by the order found, from C on, not by the letters Windows gives.
                    partition.Name = ((char)('C' + m_partitions.Count)).ToString();
                    partition.Type = type == 0x07 ? "NTFS" : "FAT32";
                    // Start sector at +8 and sector count at +12, times 512: a start of 2048 gives
                    // 1048576 bytes.
                    partition.partitionOffset = ((UInt64)BitConverter.ToUInt32(sector, entry + 8) * 512).ToString();
                    partition.partitionSizeinBytes = ((UInt64)BitConverter.ToUInt32(sector, entry + 12) * 512).ToString();
                    partition.TotalSize = Gigabytes(Convert.ToUInt64(partition.partitionSizeinBytes));
                    partition.FreeSize = FreeSpace(partition);
                    m_partitions.Add(partition);
                    m_partitionList.Items.Add(new ListViewItem(new string[] { partition.Model, partition.DiskNumber, partition.Name, partition.Type, partition.TotalSize, partition.FreeSize }));
                }
            }
        }

        //Opens the selected partition in a tab and scans it
        public PartitionData RecoverPartition()
        {
            if (m_partitionList.SelectedIndices.Count == 0)
            {
                Util.ShowAlert(Message.CAPTION, "Please select a partition.");
                return null;
            }
            DriveInformation partition = m_partitions[m_partitionList.SelectedIndices[0]];
            // A partition already open in a tab is refused, matched by the same DriveInformation
            // object.
            foreach (FATabStripItem item in m_tabStrip.TabPages)
            {
                if (((PartitionData)item.Controls[0]).m_PartitionInfo == partition)
                {
                    Util.ShowAlert(Message.CAPTION, Constant.PARTITION_NONSELECT_ERROR);
                    return null;
                }
            }
            PartitionData data = new PartitionData(partition, Mode);
            m_tabStrip.AddTab(new FATabStripItem(partition.Name + ": " + partition.Type, data));
            // Saved scans are keyed by \\.\ plus the partition's letter.
            SerializeData saved = new SerializeData(@"\\.\" + partition.Name);
            // The question is asked only when a saved scan exists.
            if (saved.CheckScannedFiles() && Util.ShowAlert(Message.CAPTION, "This partition was scanned and saved before. Load the saved scan?", Choice.YESNO) == DialogResult.Yes)
            {
                data.LoadScan(saved);
            }
            else
            {
                data.ScanPartition();
            }
            return data;
        }

        //Saves the current tab's folders and files under SaveFiles
        public void SaveScan()
        {
            PartitionData data = CurrentPartition;
            if (data != null)
            {
                SerializeData saved = new SerializeData(@"\\.\" + data.m_PartitionInfo.Name);
                // Nodes[0] is the top node, which holds the whole tree.
                saved.SerializeTreeView(data.m_treeView.Nodes[0]);
                saved.SerializeDataTable(data.m_dtFiles);
                Util.ShowAlert(Message.CAPTION, "The scan of " + data.m_PartitionInfo.Name + ": is saved.");
            }
        }

        //A tab that is scanning closes only when the scan is stopped
        private void TabStripItemClosing(TabStripItemClosingEventArgs e)
        {
            PartitionData data = (PartitionData)e.Item.Controls[0];
            // StopScan is asked only while a scan runs; if it returns false the tab stays open.
            if (data.Scanning && !data.pgCtrl.StopScan())
            {
                e.Cancel = true;
            }
        }
    }
}
