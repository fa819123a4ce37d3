/*
 * These UI tests drive the main recovery window: a helper builds a disk image, selects the first
 * partition and starts a scan, and the tests then check stopping, tab closing and rescanning.
 * Ui.Answering answers each dialog with the given result and returns the texts shown. Each test
 * opens its own window and closes it at the end.
 */
using System.Linq;
using System.Windows.Forms;
using FarsiLibrary.Win;
using PrinoVex.Recovery.NTFSPartition;
using Xunit;
using Message = PrinoVex.Recovery.NTFSPartition.Message;

namespace Recovery.Tests
{
    public class TabTests
    {
        //A FORMAT scan of a large volume, caught while it runs
        private static PartitionData StartLongScan(FrmMain p_main)
        {
            Disk disk = new Disk();
            // The large FAT size keeps the scan running long enough for the tests to act while
            // Scanning is still true.
            disk.FatSizeKb = 196608;
            disk.Add(0x0C, disk.Fat32("fat.img", "BIG")).Build();
            p_main.m_partitionList.Items[0].Selected = true;
            Ui.SetMode(p_main, Message.FORMAT);
            PartitionData data = p_main.RecoverPartition();
            // Messages are pumped until the scan reports it is running, so every caller receives a
            // tab that is mid-scan.
            Ui.PumpUntil(() => data.Scanning);
            return data;
        }

        [Fact]
        public void StopFromTheProgressWindowEndsTheScan()
        {
            FrmMain main = Ui.Start();
            PartitionData data = StartLongScan(main);
            Button stop = Ui.Controls<Button>(data.pgCtrl).Single(b => b.Text == "Stop");
            Assert.Equal(new[] { "Are you sure you want to stop the Recovery Process?" }, Ui.Answering(DialogResult.Yes, stop.PerformClick));
            Assert.False(data.Scanning);
            Assert.True(data.Enabled);
            // The node count taken right after stopping must stay the same after half a second of
            // pumped messages, showing no more folders arrive.
            int folders = data.m_treeView.GetNodeCount(true);
            System.Threading.Thread.Sleep(500);
            Application.DoEvents();
            Assert.Equal(folders, data.m_treeView.GetNodeCount(true));
            main.Close();
        }

        [Fact]
        public void ClosingAScanningTabAsksToStopAndNoKeepsIt()
        {
            FrmMain main = Ui.Start();
            PartitionData data = StartLongScan(main);
            FATabStripItem tab = main.m_tabStrip.SelectedItem;
            // Answering No to the single prompt leaves the tab in place and the scan running.
            Assert.Single(Ui.Answering(DialogResult.No, () => main.m_tabStrip.RemoveTab(tab)));
            Assert.Contains(tab, main.m_tabStrip.TabPages.Cast<TabPage>());
            Assert.True(data.Scanning);
            Assert.Single(Ui.Answering(DialogResult.Yes, () => main.m_tabStrip.RemoveTab(tab)));
            Assert.Empty(main.m_tabStrip.TabPages);
            main.Close();
        }

        [Fact]
        public void ChoosingAPartitionThatHasATabShowsTheError()
        {
            Disk disk = new Disk();
            disk.Add(0x0C, disk.Fat32("fat.img", "ONE")).Build();
            FrmMain main = Ui.Start();
            Ui.Scan(main, 0, Message.WITHOUTDEL);
            PartitionData again = null;
            // The first partition already has a tab from Ui.Scan, so a second recovery only shows
            // this error and returns null.
            Assert.Equal(new[] { Constant.PARTITION_NONSELECT_ERROR }, Ui.Answering(DialogResult.OK, () => again = main.RecoverPartition()));
            Assert.Null(again);
            Assert.Single(main.m_tabStrip.TabPages);
            main.Close();
        }
    }
}
