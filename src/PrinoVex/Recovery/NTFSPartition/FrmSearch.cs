/*
 * Finds one partition's files by a name fragment and lets the user preview or recover them. Search
 * escapes the typed text into a LIKE filter and binds the table returned by
 * PartitionData.filterFiles to the grid. Preview and Recover pass the grid's selected rows back to
 * the same PartitionData together with this form. For rows whose TypeofPartition is true, that
 * form routes them through the search variants of the preview and recovery calls.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PrinoVex.Gadgets;

namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// Finds a partition's files by name; the results can be previewed and recovered.
    /// </summary>
    public class FrmSearch : Form
    {
        /// <summary>
        /// Every query and every preview or recovery from this window goes through this partition.
        /// </summary>
        public PartitionData m_objPartData;
        public TextBox m_fileName = new TextBox();
        public DataGridView m_results = new DataGridView();

        public FrmSearch(PartitionData p_objPartData)
        {
            m_objPartData = p_objPartData;
            Text = "Search " + p_objPartData.m_PartitionInfo.Name + ": - " + Message.CAPTION;
            ClientSize = new Size(700, 420);
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 36;
            Label label = new Label();
            label.Text = "File name:";
            label.SetBounds(8, 10, 70, 20);
            m_fileName.SetBounds(80, 7, 300, 22);
            Button search = new Button();
            search.Text = "Search";
            search.SetBounds(390, 6, 75, 24);
            search.Click += delegate { Search(); };
            Button preview = new Button();
            preview.Text = "Preview";
            preview.SetBounds(480, 6, 75, 24);
            preview.Click += delegate { m_objPartData.previewRow(PartitionData.SelectedRows(m_results), this); };
            Button recover = new Button();
            recover.Text = "Recover";
            recover.SetBounds(565, 6, 75, 24);
            recover.Click += delegate { m_objPartData.chooseFolderAndRecover(PartitionData.SelectedRows(m_results), this); };
            top.Controls.AddRange(new Control[] { label, m_fileName, search, preview, recover });
            AcceptButton = search;
            m_results.Dock = DockStyle.Fill;
            m_results.ReadOnly = true;
            m_results.AllowUserToAddRows = false;
            m_results.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Controls.Add(m_results);
            Controls.Add(top);
        }

        //Lists the files whose name holds the text typed
        public void Search()
        {
            if (m_fileName.Text.Trim().Length == 0)
            {
                Util.ShowAlert(Message.CAPTION, "Please enter a file name to search for.");
                return;
            }
            StringBuilder name = new StringBuilder();
            foreach (char c in m_fileName.Text.Trim())
            {
                // Quotes are doubled so the text cannot end the string literal, and *, %, [ and ]
                // are put in brackets so they match themselves; for example 50%[a]'s becomes
                // 50[%][[]a[]]''s.
                name.Append(c == '\'' ? "''" : "*%[]".IndexOf(c) >= 0 ? "[" + c + "]" : c.ToString());
            }
            // The % on both sides makes this a contains match, so typing rep finds both report.doc
            // and prep.txt.
            m_results.DataSource = m_objPartData.filterFiles("[File Name] LIKE '%" + name + "%'");
        }

        /// <summary>
        /// Opens the preview through the partition, so the window is owned by the partition's form.
        /// </summary>
        public void previewFile(string p_path)
        {
            m_objPartData.previewFile(p_path);
        }
    }
}
