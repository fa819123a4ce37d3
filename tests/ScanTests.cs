/*
 * Checks what a scan finds on FAT32 disks made by mkfs.fat and mtools: the partition list,
 * folders, long names, deleted entries, an 11110-folder tree and old folders after a reformat.
 * Also covers the log written when a partition has no boot sector. Fat32Disk makes the common
 * volume and adds it unbuilt, so a test can add partitions or edit the image before Build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PrinoVex.Recovery.NTFSPartition;
using PrinoVex.Recovery.NTFSPartition.Core;
using Xunit;
using Message = PrinoVex.Recovery.NTFSPartition.Message;

namespace Recovery.Tests
{
    public class ScanTests
    {
        //A FAT32 volume with a folder, a long name, a file over several clusters and a deleted file
        private static Disk Fat32Disk()
        {
            // The partition is added but not built, so a caller can change the disk first.
            Disk disk = new Disk();
            disk.Write("hello.txt", System.Text.Encoding.ASCII.GetBytes("hello world\n"));
            disk.Write("multi.bin", Disk.Bytes(5000, 1));
            disk.Write("A long file name.txt", Disk.Bytes(1500, 2));
            disk.Write("gone.txt", Disk.Bytes(700, 3));
            disk.Fat32("fat.img", "TESTVOL", "mmd ::/DOCS", "mcopy hello.txt ::/", "mcopy multi.bin ::/DOCS/",
                "mcopy \"A long file name.txt\" ::/DOCS/", "mcopy gone.txt ::/DOCS/", "mdel ::/DOCS/gone.txt");
            return disk.Add(0x0C, "fat.img");
        }

        [Fact]
        public void ListsTheFat32AndNtfsPartitionsOfADisk()
        {
            Disk disk = Fat32Disk();
            // The NTFS image goes second, at 1 MB + 40 MB.
            disk.Add(0x07, disk.Ntfs("ntfs.img")).Build();
            FrmMain main = Ui.Start();
            Assert.Equal(new[] { "FAT32", "NTFS" }, main.m_partitions.Select(p => p.Type));
            Assert.Equal(new[] { "1048576", (1048576L + (40L << 20)).ToString() }, main.m_partitions.Select(p => p.partitionOffset));
            Assert.Equal((40L << 20).ToString(), main.m_partitions[0].partitionSizeinBytes);
            Assert.Equal("NTFS", main.m_partitionList.Items[1].SubItems[3].Text);
            string fatFree = Regex.Match(Disk.Run("minfo", "-i fat.img", disk.Folder), @"free clusters=(\d+)").Groups[1].Value;
            // One sector per cluster, so free bytes are free clusters × 512, shown in GB with two
            // decimals.
            Assert.Equal((ulong.Parse(fatFree) * 512 / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB", main.m_partitions[0].FreeSize);
            string ntfsFree = Regex.Match(Disk.Run("ntfsinfo", "-m ntfs.img", disk.Folder), @"Free Clusters: (\d+)").Groups[1].Value;
            // Free bytes of NTFS are free clusters × 4096, the cluster size Ntfs sets.
            Assert.Equal(ulong.Parse(ntfsFree) * 4096, new NTFSFileManager(null, null).FreeBytes(@"\\.\PhysicalDrive0", main.m_partitions[1].partitionOffset));
            main.Close();
        }

        [Fact]
        public void ScanWithoutDeletedListsFoldersAndHidesTheDeletedFile()
        {
            Fat32Disk().Build();
            FrmMain main = Ui.Start();
            PartitionData data = Ui.Scan(main, 0, Message.WITHOUTDEL);
            Assert.Equal(new[] { "HELLO.TXT" }, Ui.Browse(data, "TESTVOL(C:)"));
            // The long name is listed with its spaces removed.
            Assert.Equal(new[] { "MULTI.BIN", "Alongfilename.txt" }, Ui.Browse(data, "DOCS"));
            main.Close();
        }

        [Fact]
        public void ScanWithDeletedShowsTheDeletedFile()
        {
            Disk disk = Fat32Disk();
            // SUB is made and then deleted inside OLD, leaving a deleted entry _UB.
            disk.Mtools("fat.img", "mmd ::/OLD ::/OLD/SUB", "mdeltree ::/OLD/SUB");
            disk.Build();
            FrmMain main = Ui.Start();
            PartitionData data = Ui.Scan(main, 0, Message.WITHDEL);
            Assert.Equal(new[] { "MULTI.BIN", "Alongfilename.txt", "_ONE.TXT" }, Ui.Browse(data, "DOCS"));
            Assert.True((bool)data.m_dtFiles.Select("[File Name] = '_ONE.TXT'")[0]["Deleted"]);
            Assert.Equal(2, Ui.Node(data.m_treeView.Nodes, "OLD").ImageIndex);
            Assert.Equal(7, Ui.Node(data.m_treeView.Nodes, "_UB").ImageIndex);
            main.Close();
        }

        //Ten folders in the root, ten in each of those, and so on four levels down: 11110 folders
        [Fact]
        public void ScansOfAVolumeWithElevenThousandFoldersEnd()
        {
            Disk disk = new Disk();
            List<string> level = new List<string> { "::" }, folders = new List<string>();
            for (int depth = 0; depth < 4; depth++)
            {
                // Each pass replaces every folder of the level with its ten children D1 to D10,
                // giving 10 + 100 + 1000 + 10000 = 11110 folders.
                level = level.SelectMany(parent => Enumerable.Range(1, 10).Select(i => parent + "/D" + i)).ToList();
                folders.AddRange(level);
            }
            // One mmd call makes them all, each parent listed before its children.
            disk.Add(0x0C, disk.Fat32("fat.img", "MANY", "mmd " + string.Join(" ", folders))).Build();
            FrmMain main = Ui.Start();
            foreach (string mode in new[] { Message.WITHOUTDEL, Message.FORMAT })
            {
                PartitionData data = Ui.Scan(main, 0, mode);
                // All 11110 folders plus two more nodes, in both modes.
                Assert.Equal(2 + 11110, data.m_treeView.GetNodeCount(true));
                // Closing the tab lets the next mode scan from the start.
                main.m_tabStrip.RemoveTab(main.m_tabStrip.SelectedItem);
            }
            main.Close();
        }

        [Fact]
        public void FormatScanFindsTheOldFoldersOfAVolumeMadeAgain()
        {
            Disk disk = Fat32Disk();
            disk.Mtools("fat.img", "mmd ::/OLD", "mcopy multi.bin ::/OLD/");
            // Without -C, mkfs.fat formats the existing image again; old directory data stays in
            // the data area.
            Disk.Run("mkfs.fat", "-F 32 -s 1 fat.img", disk.Folder);
            disk.Build();
            FrmMain main = Ui.Start();
            PartitionData data = Ui.Scan(main, 0, Message.FORMAT);
            TreeNode machine = data.m_treeView.Nodes[0];
            var orphans = machine.Nodes.Cast<TreeNode>().Where(n => n.Text.StartsWith("orphan")).Select(n => Ui.Browse(data, n.Text)).ToList();
            // One orphan holds the old DOCS files and another holds only OLD's MULTI.BIN.
            Assert.Contains(orphans, files => files.Contains("MULTI.BIN") && files.Contains("Alongfilename.txt"));
            Assert.Contains(orphans, files => files.SequenceEqual(new[] { "MULTI.BIN" }));
            main.Close();
        }

        [Fact]
        public void AnErrorGoesToTheLogFile()
        {
            Disk disk = new Disk();
            // A 1 MB image of zeros, typed as FAT32, has no boot sector to read.
            disk.Add(0x0C, disk.Write("blank.img", new byte[1 << 20])).Build();
            FrmMain main = Ui.Start();
            main.m_partitionList.Items[0].Selected = true;
            main.RecoverPartition();
            // FileShare.ReadWrite allows reading the log while the program still has it open for
            // writing.
            using (StreamReader log = new StreamReader(new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recovery.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.EndsWith("ERROR FATFileManager -> ReadBootSector() -> Boot sector not found", log.ReadToEnd().TrimEnd());
            }
            main.Close();
        }

        [Fact]
        public void ScanOfAnUnlabeledVolumeListsTheFileBeforeTheFolders()
        {
            Disk disk = new Disk();
            disk.Write("first.txt", Disk.Bytes(100, 4));
            disk.Fat32("fat.img", null, "mcopy first.txt ::/", "mmd ::/LATER", "mcopy first.txt ::/LATER/");
            // 0x0B is the other MBR type for FAT32.
            disk.Add(0x0B, "fat.img").Build();
            FrmMain main = Ui.Start();
            PartitionData data = Ui.Scan(main, 0, Message.WITHOUTDEL);
            // With no label, the root folder is found through the first tree node's text.
            Assert.Equal(new[] { "FIRST.TXT" }, Ui.Browse(data, data.m_treeView.Nodes[0].Text));
            Assert.Equal(new[] { "FIRST.TXT" }, Ui.Browse(data, "LATER"));
            main.Close();
        }
    }
}
