/*
 * Saves a finished FAT32 scan, closes its tab and opens the scan again from the save, answering
 * Yes when asked. The reloaded scan must browse a folder with a non-ASCII name and recover that
 * folder's file byte for byte.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrinoVex.Recovery.NTFSPartition;
using Xunit;
using Message = PrinoVex.Recovery.NTFSPartition.Message;

namespace Recovery.Tests
{
    public class SavedScanTests
    {
        [Fact]
        public void ASavedScanIsReloadedAndRecoveredFrom()
        {
            Disk disk = new Disk();
            disk.Write("multi.bin", Disk.Bytes(5000, 11));
            disk.Add(0x0C, disk.Fat32("fat.img", "SAVED", "mmd ::/Café", "mcopy multi.bin ::/Café/")).Build();
            FrmMain main = Ui.Start();
            Ui.Scan(main, 0, Message.WITHOUTDEL);
            Assert.Single(Ui.Answering(DialogResult.OK, main.SaveScan));
            main.m_tabStrip.RemoveTab(main.m_tabStrip.SelectedItem);
            PartitionData data = null;
            Assert.Single(Ui.Answering(DialogResult.Yes, () => data = main.RecoverPartition()));
            // A scan loaded from a save has no progress control.
            Assert.Null(data.pgCtrl);
            Assert.Equal(new[] { "MULTI.BIN" }, Ui.Browse(data, "Café"));
            string folder = Path.Combine(disk.Folder, "out");
            Directory.CreateDirectory(folder);
            data.recoverRows(data.m_dtFiles.Select("[File Name] = 'MULTI.BIN'").ToList(), folder, null);
            Assert.Equal(File.ReadAllBytes(Path.Combine(disk.Folder, "multi.bin")), File.ReadAllBytes(Path.Combine(folder, "MULTI.BIN")));
            main.Close();
        }
    }
}
