/*
 * Scans a FAT32 disk holding a text file, a 300000-byte file, a file split around another file and
 * a deleted file. The tests then check preview, recovery, Stop and search against the source
 * bytes. ScanFat32 builds and scans the disk and keeps FrmMain in main so each test can close it.
 * Rows selects files by name in the root listing and returns them as DataRows for previewRow and
 * recoverRows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PrinoVex.Recovery.NTFSPartition;
using Xunit;
using Message = PrinoVex.Recovery.NTFSPartition.Message;

namespace Recovery.Tests
{
    public class RecoveryTests
    {
        private readonly Disk m_disk = new Disk();
        /// <summary>
        /// Set by ScanFat32; each test closes it at its end.
        /// </summary>
        private FrmMain main;

        //A FAT32 volume with a text file, a file over many clusters, a fragmented one and a deleted one
        private PartitionData ScanFat32(string p_mode, bool p_cutBigChain = false)
        {
            m_disk.Write("notes.txt", System.Text.Encoding.ASCII.GetBytes("Some notes to preview.\n"));
            m_disk.Write("big.bin", Disk.Bytes(300000, 5));
            m_disk.Write("hole.bin", Disk.Bytes(2000, 6));
            m_disk.Write("after.bin", Disk.Bytes(2000, 7));
            m_disk.Write("frag.bin", Disk.Bytes(6000, 8));
            m_disk.Write("gone.bin", Disk.Bytes(3000, 9));
            // hole.bin takes the first clusters and after.bin those right after; deleting hole.bin
            // frees the space before after.bin.
            m_disk.Fat32("fat.img", "FILES", "mcopy hole.bin after.bin ::/", "mdel ::/hole.bin");
            // The next free cluster goes back to the start, so frag.bin fills the hole and goes on after after.bin
            m_disk.Patch("fat.img", 512 + 492, 2, 0, 0, 0);
            // gone.bin is deleted after being written, so WITHDEL scans list it as _ONE.BIN, with
            // its first letter lost.
            m_disk.Mtools("fat.img", "mcopy frag.bin notes.txt big.bin gone.bin ::/", "mdel ::/gone.bin");
            if (p_cutBigChain)
            {
                // BIG.BIN's cluster chain ends at its second cluster, in both FATs
                uint first = uint.Parse(Regex.Match(Disk.Run("mshowfat", "-i fat.img ::/BIG.BIN", m_disk.Folder), @"<(\d+)").Groups[1].Value);
                byte[] boot = File.ReadAllBytes(Path.Combine(m_disk.Folder, "fat.img")).Take(512).ToArray();
                // Offset 14 of the boot sector holds the reserved sector count, so the first FAT
                // starts that many 512-byte sectors into the image.
                long fat = BitConverter.ToUInt16(boot, 14) * 512L;
                // FAT32 entries are 4 bytes; 0x0FFFFFFF in the entry for cluster first + 1 ends
                // the chain there.
                m_disk.Patch("fat.img", fat + (first + 1) * 4, 0xFF, 0xFF, 0xFF, 0x0F);
                // Offset 36 holds the sectors per FAT, so the second FAT starts that far after the
                // first.
                m_disk.Patch("fat.img", fat + BitConverter.ToUInt32(boot, 36) * 512L + (first + 1) * 4, 0xFF, 0xFF, 0xFF, 0x0F);
            }
            m_disk.Add(0x0C, "fat.img").Build();
            main = Ui.Start();
            return Ui.Scan(main, 0, p_mode);
        }

        private static List<DataRow> Rows(PartitionData p_data, params string[] p_names)
        {
            Ui.Browse(p_data, "FILES(C:)");
            DataGridView grid = p_data.m_filelistGrid.DataGrid;
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Selects the named rows and deselects the rest; the returned order comes from
                // SelectedRows, not from p_names.
                row.Selected = p_names.Contains(row.Cells["File Name"].Value.ToString());
            }
            return PartitionData.SelectedRows(grid);
        }

        [Fact]
        public void PreviewWritesTheFileUnderTempAndShowsIt()
        {
            PartitionData data = ScanFat32(Message.WITHOUTDEL, true);
            Rows(data, "NOTES.TXT");
            // Uses the same Preview menu item a user would click.
            data.RecoverContextStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Preview").PerformClick();
            string written = Path.Combine(Application.StartupPath, "temp/sys_hdd_rec/tempery.prinovex.files.NOTES.TXT");
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_disk.Folder, "notes.txt")), File.ReadAllBytes(written));
            Assert.Equal("Some notes to preview.\n", Ui.PreviewText());
            // A chain shorter than the file: the clusters are read one after the other instead
            Rows(data, "BIG.BIN");
            data.RecoverContextStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Preview").PerformClick();
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_disk.Folder, "big.bin")), File.ReadAllBytes(written.Replace("NOTES.TXT", "BIG.BIN")));
            main.Close();
        }

        [Fact]
        public void RecoversChainedFragmentedAndDeletedFilesWithTheirDates()
        {
            PartitionData data = ScanFat32(Message.WITHDEL);
            // WITHDEL mode is needed for the deleted _ONE.BIN to appear.
            List<DataRow> rows = Rows(data, "BIG.BIN", "FRAG.BIN", "_ONE.BIN");
            string folder = Path.Combine(m_disk.Folder, "out");
            Directory.CreateDirectory(folder);
            Ui.Recover(data, rows, folder);
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_disk.Folder, "big.bin")), File.ReadAllBytes(Path.Combine(folder, "BIG.BIN")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_disk.Folder, "frag.bin")), File.ReadAllBytes(Path.Combine(folder, "FRAG.BIN")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_disk.Folder, "gone.bin")), File.ReadAllBytes(Path.Combine(folder, "_ONE.BIN")));
            Assert.Equal((DateTime)rows[0]["Modification Date"], File.GetLastWriteTime(Path.Combine(folder, "BIG.BIN")));
            // All three files must count as recovered.
            Assert.Contains("Recovery over: 3 file(s)", Ui.Controls<Label>(data).Select(l => l.Text).First(t => t.StartsWith("Recover")));
            main.Close();
        }

        [Fact]
        public void StopEndsARecoveryAndTheNextRunsAgain()
        {
            PartitionData data = ScanFat32(Message.WITHOUTDEL);
            List<DataRow> rows = Rows(data, "BIG.BIN", "NOTES.TXT");
            string folder = Path.Combine(m_disk.Folder, "out");
            Directory.CreateDirectory(folder);
            Button stop = Ui.Controls<Button>(data).Single(b => b.Text == "Stop");
            // The status label is the only label beside the Stop button.
            Label status = stop.Parent.Controls.OfType<Label>().Single();
            EventHandler press = null;
            // Removes itself when the status first begins with "Recovered 1", after the first
            // file, then clicks Stop right away inside that text change.
            press = delegate { if (status.Text.StartsWith("Recovered 1")) { status.TextChanged -= press; stop.PerformClick(); } };
            status.TextChanged += press;
            // NOTES.TXT comes first, so Stop lands before BIG.BIN is written.
            Assert.Equal("NOTES.TXT", rows[0]["File Name"]);
            Ui.Recover(data, rows, folder);
            Assert.False(File.Exists(Path.Combine(folder, "BIG.BIN")));
            // With the handler gone, a second run over the same rows writes BIG.BIN in full.
            Ui.Recover(data, rows, folder);
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_disk.Folder, "big.bin")), File.ReadAllBytes(Path.Combine(folder, "BIG.BIN")));
            // Stop pressed while the second file is written: that file is not counted as recovered
            press = delegate { if (status.Text.StartsWith("Recovered 1")) { status.TextChanged -= press; stop.BeginInvoke((MethodInvoker)stop.PerformClick); } };
            // BeginInvoke queues the click, so it runs only when the message loop next gets
            // control.
            status.TextChanged += press;
            Ui.Recover(data, rows, folder);
            Assert.Equal("Recovery over: 1 file(s) recovered.", status.Text);
            main.Close();
        }

        [Fact]
        public void SearchFindsFilesByPartOfTheNameAndRecoversThem()
        {
            PartitionData data = ScanFat32(Message.WITHOUTDEL);
            FrmSearch search = new FrmSearch(data);
            search.Show();
            // A search with an empty name shows exactly one message box and binds no results.
            Assert.Single(Ui.Answering(DialogResult.OK, search.Search));
            Assert.Null(search.m_results.DataSource);
            // Matches any part of the name: "ag.b" finds only FRAG.BIN.
            search.m_fileName.Text = "ag.b";
            search.Search();
            Assert.Equal(new[] { "FRAG.BIN" }, search.m_results.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["File Name"].Value));
            search.m_results.Rows[0].Selected = true;
            data.previewRow(PartitionData.SelectedRows(search.m_results), search);
            Assert.Contains("FRAG.BIN", Application.OpenForms.OfType<FrmPreview>().Last().Text);
            string folder = Path.Combine(m_disk.Folder, "out");
            Directory.CreateDirectory(folder);
            Ui.Recover(data, PartitionData.SelectedRows(search.m_results), folder, search);
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_disk.Folder, "frag.bin")), File.ReadAllBytes(Path.Combine(folder, "FRAG.BIN")));
            main.Close();
        }
    }
}
