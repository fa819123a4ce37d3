/*
 * Holds one partition's scan results together with the controls that show, preview and recover
 * them. The constructor builds the file table and the layout. ScanPartition or LoadScan then fills
 * m_dtFiles and the tree, picking the NTFS or the FAT manager by the partition type. Picking a
 * tree node filters the table by folder into a new paged grid. Background work reports back
 * through StartPgBar, updateTreeView, enabledlg, StepUp and stopPgBar, which all run their work on
 * the window's thread via onWindowThread. Preview and recovery pick their calls by each row's
 * TypeofPartition, with an optional FrmSearch as the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PrinoVex.Gadgets;
using PrinoVex.Recovery.NTFSPartition.Core;

namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// One partition's tab: its folder tree, the paged list of a folder's files, preview and recovery.
    /// </summary>
    public class PartitionData : UserControl
    {
        public FATFileManager m_objFAT;
        public NTFSFileManager m_objNTFS;
        public DriveInformation m_PartitionInfo;
        public DataTable m_dtFiles;
        public TreeView m_treeView = new TreeView();
        public Panel ListPanel = new Panel();
        public PagingControl m_filelistGrid;
        public ContextMenuStrip RecoverContextStrip = new ContextMenuStrip();
        public Progress pgCtrl;
        public bool readasFormatted;
        public string SizeofPartition;
        public string partoffset;
        /// <summary>
        /// Set once; WITHOUTDEL hides deleted rows in filterFiles and passes false as
        /// ScanPartition's sixth argument, and FORMAT sets readasFormatted.
        /// </summary>
        private readonly string m_mode;
        private readonly Panel m_recoverPanel = new Panel();
        private readonly Label m_recoverLabel = new Label();
        private readonly Button m_stopRecover = new Button();
        /// <summary>
        /// Files recovered in the current run; recoverRows resets it and StepUp raises it on the
        /// window thread.
        /// </summary>
        private int m_recovered;

        public PartitionData(DriveInformation p_partition, string p_mode)
        {
            m_PartitionInfo = p_partition;
            m_mode = p_mode;
            readasFormatted = p_mode == Message.FORMAT;
            partoffset = p_partition.partitionOffset;
            SizeofPartition = p_partition.partitionSizeinBytes;
            m_dtFiles = new DataTable(p_partition.Name);
            m_dtFiles.Columns.Add("Image", typeof(Icon));
            m_dtFiles.Columns.Add("File Name", typeof(string));
            m_dtFiles.Columns.Add("File Size", typeof(UInt64));
            m_dtFiles.Columns.Add("File Type", typeof(string));
            m_dtFiles.Columns.Add("Creation Date", typeof(DateTime));
            // Holds the sequence of the folder a row belongs to, compared with NodeData.Tag when a
            // tree node is picked.
            m_dtFiles.Columns.Add("FileSeq", typeof(string));
            m_dtFiles.Columns.Add("Modification Date", typeof(DateTime));
            m_dtFiles.Columns.Add("FileIndex", typeof(UInt64));
            m_dtFiles.Columns.Add("FullPath", typeof(string));
            m_dtFiles.Columns.Add("Deleted", typeof(bool));
            m_dtFiles.Columns.Add("PartitionOffset", typeof(string));
            m_dtFiles.Columns.Add("PartitionName", typeof(string));
            // True sends a row through getEntry, getPreviewEntry or getSearchEntry and makes
            // recoverManager use the row's own PartitionOffset; false sends it through
            // previewFatFile or getFatEntry.
            m_dtFiles.Columns.Add("TypeofPartition", typeof(bool));

            m_treeView.Dock = DockStyle.Left;
            m_treeView.Width = 260;
            m_treeView.HideSelection = false;
            m_treeView.AfterSelect += delegate(object sender, TreeViewEventArgs e) { showFiles(e.Node); };
            ListPanel.Dock = DockStyle.Fill;
            RecoverContextStrip.Items.Add("Preview", null, delegate { previewRow(SelectedRows(m_filelistGrid.DataGrid), null); });
            RecoverContextStrip.Items.Add("Recover", null, delegate { chooseFolderAndRecover(SelectedRows(m_filelistGrid.DataGrid), null); });
            m_recoverPanel.Dock = DockStyle.Bottom;
            m_recoverPanel.Height = 32;
            m_recoverPanel.Visible = false;
            m_recoverLabel.SetBounds(6, 8, 500, 20);
            m_stopRecover.Text = "Stop";
            m_stopRecover.SetBounds(510, 4, 75, 24);
            m_stopRecover.Click += delegate { RecoverFileManager.stopevent(); };
            m_recoverPanel.Controls.AddRange(new Control[] { m_recoverLabel, m_stopRecover });
            // Docking lays out the last-added control first: the bottom panel takes the full
            // width, the tree and the splitter take the left of what remains, and ListPanel, added
            // first, fills the rest.
            Controls.Add(ListPanel);
            Controls.Add(new Splitter { Dock = DockStyle.Left });
            Controls.Add(m_treeView);
            Controls.Add(m_recoverPanel);
            // An empty copy of the schema gives the grid its columns, and it makes m_filelistGrid
            // exist before ScanPartition reads its DataGrid.
            showTable(m_dtFiles.Clone());
        }

        public string DriveName
        {
            // This names the whole physical disk rather than the volume: the scan reaches the
            // partition through partoffset, while LoadScan opens the volume path by name.
            get { return @"\\.\PhysicalDrive" + m_PartitionInfo.DiskNumber; }
        }

        //Starts the scan of the partition on its own thread
        public bool ScanPartition()
        {
            // Any type but NTFS goes to FATFileManager.
            if (m_PartitionInfo.Type == "NTFS")
            {
                m_objNTFS = new NTFSFileManager(m_dtFiles, this);
                return m_objNTFS.ScanPartition(m_PartitionInfo.Name, DriveName, partoffset, m_treeView, m_filelistGrid.DataGrid, m_mode != Message.WITHOUTDEL, m_PartitionInfo.partitionSizeinBytes);
            }
            m_objFAT = new FATFileManager(m_dtFiles, this);
            return m_objFAT.ScanPartition(m_PartitionInfo.Name, DriveName, partoffset, m_treeView, m_filelistGrid.DataGrid, m_mode != Message.WITHOUTDEL, m_PartitionInfo.partitionSizeinBytes);
        }

        //Loads a saved scan instead of scanning; a FAT32 one reads its boot sector and FAT again for recovery
        internal void LoadScan(SerializeData p_saved)
        {
            p_saved.DeserializeTreeView(m_treeView, p_saved.fileName);
            m_dtFiles = p_saved.DeserializeDataTable(@"\\.\" + m_PartitionInfo.Name, p_saved.fileName, this);
            if (m_PartitionInfo.Type != "NTFS")
            {
                m_objFAT = new FATFileManager(m_dtFiles, this);
                m_objFAT.ReadBootSectorAndFAT(DriveName, partoffset);
            }
        }

        public bool Scanning
        {
            // Progress hides itself in closefrm instead of closing, so this turns false once
            // closefrm runs.
            get { return pgCtrl != null && pgCtrl.Visible; }
        }

        //The scan thread calls these; each does its work on the window's thread
        private void onWindowThread(MethodInvoker p_work, bool p_wait = true)
        {
            // Work is skipped once the control is going away, since calling Invoke on a disposed
            // control throws.
            if (IsDisposed || Disposing)
            {
                return;
            }
            // The window can still close between the check and the call, so only failures that
            // find it disposed are swallowed.
            try
            {
                if (InvokeRequired && p_wait)
                {
                    // Invoke blocks the calling thread until the work is done, while BeginInvoke
                    // queues it and returns at once.
                    Invoke(p_work);
                }
                else if (InvokeRequired)
                {
                    BeginInvoke(p_work);
                }
                else
                {
                    p_work();
                }
            }
            catch (Exception) when (IsDisposed || Disposing)
            {
            }
        }

        public void StartPgBar(int p_count)
        {
            onWindowThread(delegate
            {
                pgCtrl = new Progress(this);
                // StopScan uses objFAT when it is set and the NTFS manager otherwise.
                pgCtrl.objFAT = m_objFAT;
                // The tab stays disabled during the scan until Progress.closefrm calls enabledlg.
                Enabled = false;
                pgCtrl.Show(FindForm());
            });
        }

        public void updateTreeView(TreeNode p_parent, TreeNode p_node)
        {
            onWindowThread(delegate
            {
                p_parent.Nodes.Add(p_node);
                // Only folders under a root node are expanded, so the first level shows while
                // deeper levels stay folded.
                if (p_parent.Parent == null)
                {
                    p_parent.Expand();
                }
            });
        }

        public void enabledlg()
        {
            onWindowThread(delegate { Enabled = true; });
        }

        //Lists the files of a folder, without the deleted ones when they are not wanted
        internal DataTable filterFiles(string p_filter)
        {
            DataView view = new DataView(m_dtFiles);
            view.RowFilter = p_filter + (m_mode == Message.WITHOUTDEL ? " AND Deleted = false" : "");
            // ToTable copies the matching rows into a new table, so the list does not follow later
            // changes to m_dtFiles; in WITHOUTDEL mode, FileSeq = '5' becomes FileSeq = '5' AND
            // Deleted = false.
            return view.ToTable();
        }

        private void showFiles(TreeNode p_node)
        {
            NodeData tag = p_node.Tag as NodeData;
            // Nodes without a NodeData tag leave the current list in place, and quotes in the tag
            // are doubled to keep the literal intact.
            if (tag != null)
            {
                showTable(filterFiles("FileSeq = '" + tag.Tag.Replace("'", "''") + "'"));
            }
        }

        private void showTable(DataTable p_table)
        {
            // A fresh pager of 100 rows a page replaces the old one each time, so the context menu
            // has to be attached again.
            m_filelistGrid = new PagingControl(p_table, 100);
            m_filelistGrid.Dock = DockStyle.Fill;
            m_filelistGrid.DataGrid.ContextMenuStrip = RecoverContextStrip;
            ListPanel.Controls.Clear();
            ListPanel.Controls.Add(m_filelistGrid);
        }

        internal static List<DataRow> SelectedRows(DataGridView p_grid)
        {
            List<DataRow> rows = new List<DataRow>();
            foreach (DataGridViewRow row in p_grid.SelectedRows)
            {
                // Inserting at the front reverses the order in which SelectedRows yields the rows.
                rows.Insert(0, ((DataRowView)row.DataBoundItem).Row);
            }
            return rows;
        }

        private RecoverFileManager recoverManager(DataRow p_row, FrmSearch p_search)
        {
            string offset = (bool)p_row["TypeofPartition"] ? p_row["PartitionOffset"].ToString() : partoffset;
            return new RecoverFileManager(m_PartitionInfo.Name, DriveName, Convert.ToUInt64(p_row["FileIndex"]), false, p_search == null ? (object)this : p_search, offset, !(bool)p_row["TypeofPartition"]);
        }

        //Writes the first selected file under temp\sys_hdd_rec and shows it
        internal void previewRow(List<DataRow> p_rows, FrmSearch p_search)
        {
            if (p_rows.Count == 0)
            {
                return;
            }
            DataRow row = p_rows[0];
            // recoverRows stops on this flag; clearing it keeps an earlier stop from carrying
            // over.
            RecoverFileManager.chthreadflag = false;
            RecoverFileManager manager = recoverManager(row, p_search);
            if (!(bool)row["TypeofPartition"])
            {
                manager.previewFatFile(row["File Name"].ToString(), Convert.ToUInt32(row["PartitionOffset"]), Convert.ToUInt64(row["File Size"]));
            }
            else if (p_search == null)
            {
                manager.getEntry(false);
            }
            else
            {
                manager.getPreviewEntry(p_search);
            }
        }

        internal void chooseFolderAndRecover(List<DataRow> p_rows, FrmSearch p_search)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // With no rows selected, the folder dialog is not shown at all.
                if (p_rows.Count > 0 && dialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    recoverRows(p_rows, dialog.SelectedPath, p_search);
                }
            }
        }

        //Recovers the files into the folder, with their dates, until all are done or Stop is pressed
        internal void recoverRows(List<DataRow> p_rows, string p_folder, FrmSearch p_search)
        {
            // p_rows must hold at least one row, because p_rows[0] builds the manager for
            // checkThdPool; chooseFolderAndRecover ensures this.
            m_recovered = 0;
            m_recoverLabel.Text = "Recovering...";
            m_stopRecover.Enabled = true;
            m_recoverPanel.Visible = true;
            RecoverFileManager.chthreadflag = false;
            recoverManager(p_rows[0], null).checkThdPool();
            foreach (DataRow row in p_rows)
            {
                // The flag is checked between rows, so a stop lets the current file finish and
                // skips the rest.
                if (RecoverFileManager.chthreadflag)
                {
                    break;
                }
                RecoverFileManager manager = recoverManager(row, p_search);
                if (!(bool)row["TypeofPartition"])
                {
                    string file = Path.Combine(p_folder, row["File Name"].ToString());
                    manager.getFatEntry(file, Convert.ToUInt32(row["PartitionOffset"]), Convert.ToUInt64(row["File Size"]));
                    // Dates are set only when the file was actually written.
                    if (File.Exists(file))
                    {
                        manager.setFileTime(file, row["Creation Date"], row["Modification Date"]);
                    }
                }
                else
                {
                    manager.t_Path = p_folder + "\\";
                    if (p_search == null)
                    {
                        manager.getEntry(true);
                    }
                    else
                    {
                        manager.getSearchEntry(p_search);
                    }
                }
            }
            RecoverFileManager.stopevent();
        }

        //One file recovered
        public void StepUp(string p_name)
        {
            onWindowThread(delegate
            {
                // Counting here keeps every change to m_recovered on the window thread.
                m_recovered++;
                showRecovered(p_name);
            });
        }

        //The recovery is over; the watcher thread does not wait, so it ends before the next recovery starts
        public void stopPgBar()
        {
            onWindowThread(delegate
            {
                // Only a recovery shows the panel, so without one this does nothing; disabling
                // Stop switches showRecovered to its final text.
                if (m_recoverPanel.Visible)
                {
                    m_stopRecover.Enabled = false;
                    showRecovered(null);
                }
            }, false);
        }

        private void showRecovered(string p_name)
        {
            // With 3 files done and the last one a.jpg, this reads Recovered 3 file(s): a.jpg
            // while Stop is enabled, and Recovery over: 3 file(s) recovered. afterwards.
            m_recoverLabel.Text = m_stopRecover.Enabled
                ? "Recovered " + m_recovered + " file(s)" + (String.IsNullOrEmpty(p_name) ? "" : ": " + p_name)
                : "Recovery over: " + m_recovered + " file(s) recovered.";
        }

        public void previewFile(string p_path)
        {
            // Each preview opens its own modeless window owned by the tab's form.
            new FrmPreview(p_path).Show(FindForm());
        }
    }
}
