/*
 * Shows a scan's progress and lets the user stop it. Scanners report through TotalRead, which adds
 * to a byte total shown as a percentage of SizeofPartition, and through updatePgBar, which counts
 * files and folders. closefrm hides the window and re-enables the tab. Stop and the close box both
 * go to StopScan, which asks the FAT or the NTFS manager to stop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrinoVex.Recovery.NTFSPartition.Core;

namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// The progress window of a scan: share of the partition read, folders and files found, and Stop.
    /// </summary>
    public class Progress : Form
    {
        /// <summary>
        /// These signatures match TotalRead(FATFileManager) and updatePgBar, so those methods can
        /// be wrapped for Invoke.
        /// </summary>
        public delegate void TotalBytesReadFAT(FATFileManager p_objFAT);
        public delegate void UpdatePgBar(bool p_fileorfld, string p_name);

        public FATFileManager objFAT;
        private readonly PartitionData m_objPartData;
        private readonly ProgressBar m_bar = new ProgressBar();
        private readonly Label m_count = new Label();
        private readonly Label m_name = new Label();
        private UInt64 m_bytesRead;
        private int m_folders;
        private int m_files;

        public Progress(PartitionData p_objPartData)
        {
            m_objPartData = p_objPartData;
            Text = Message.CAPTION;
            ClientSize = new Size(420, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            m_bar.SetBounds(12, 12, 396, 22);
            m_count.SetBounds(12, 42, 396, 20);
            m_name.SetBounds(12, 64, 396, 20);
            Button stop = new Button();
            stop.Text = "Stop";
            stop.SetBounds(333, 94, 75, 26);
            stop.Click += delegate { StopScan(); };
            Controls.AddRange(new Control[] { m_bar, m_count, m_name, stop });
        }

        //Adds what the scanner read last to the share of the partition read
        public void TotalRead(FATFileManager p_objFAT)
        {
            addRead(p_objFAT.m_TotalBytesRead);
        }

        public void TotalRead(NTFSFileManager p_objNTFS)
        {
            addRead(p_objNTFS.m_TotalBytesRead);
        }

        private void addRead(UInt64 p_bytes)
        {
            m_bytesRead += p_bytes;
            // Max keeps a size of 0 from dividing by zero; for a 1000-byte partition, reads of 250
            // and 250 show 25 and then 50, and the bar never passes 100.
            UInt64 size = Math.Max(1UL, Convert.ToUInt64(m_objPartData.SizeofPartition));
            m_bar.Value = (int)Math.Min(100UL, m_bytesRead * 100 / size);
        }

        public void updatePgBar(bool p_fileorfld, string p_name)
        {
            // True counts a file, false a folder.
            if (p_fileorfld)
            {
                m_files++;
            }
            else
            {
                m_folders++;
            }
            m_count.Text = "Folders: " + m_folders + "    Files: " + m_files;
            m_name.Text = p_name;
        }

        public void closefrm(PartitionData p_objPartData)
        {
            if (InvokeRequired)
            {
                // Invoke runs this on the window's thread and waits for it.
                Invoke(new Action<PartitionData>(closefrm), p_objPartData);
                return;
            }
            // Hidden, not disposed: the scan thread may still report to it before it sees the stop.
            Hide();
            p_objPartData.enabledlg();
        }

        //Asks, and stops the scan on Yes
        internal bool StopScan()
        {
            return objFAT != null ? objFAT.Stop(true) : m_objPartData.m_objNTFS.Stop(true);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // The close box is turned into a stop request; closing for any other reason, such
                // as the owner closing, goes ahead.
                e.Cancel = true;
                StopScan();
            }
            base.OnFormClosing(e);
        }
    }
}
