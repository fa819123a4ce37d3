/*
 * Scans a disk whose only partition is an NTFS volume made by mkntfs and ntfscp, with one small
 * file, one 40 KB file and one file marked deleted in its MFT record. Each test builds that disk
 * through ScanNtfs, then checks that the listing and the Deleted flag are right. It also checks
 * that preview, recovery and search give back the exact bytes of the source files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PrinoVex.Recovery.NTFSPartition;
using Xunit;
using Message = PrinoVex.Recovery.NTFSPartition.Message;

namespace Recovery.Tests
{
    public class NtfsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own Disk and folder.
        /// </summary>
        private readonly Disk m_disk = new Disk();

        //An NTFS volume with a small (resident) file, one of 40 KB (non-resident) in two runs and a deleted one
        private PartitionData ScanNtfs(string p_mode, out FrmMain p_main)
        {
            m_disk.Write("small.txt", Encoding.ASCII.GetBytes("A small NTFS file.\n"));
            m_disk.Write("big.bin", Disk.Bytes(8000, 10));
            m_disk.Write("gone.txt", Disk.Bytes(8000, 11));
            m_disk.Ntfs("ntfs.img", "big.bin", "gone.txt", "small.txt");
            // big.bin grows past gone.txt's clusters
            m_disk.Write("big.bin", Disk.Bytes(40000, 10));
            // Copying to an existing name replaces big.bin's content inside the image.
            Disk.Run("ntfscp", "-q ntfs.img big.bin big.bin", m_disk.Folder);
            byte[] image = File.ReadAllBytes(Path.Combine(m_disk.Folder, "ntfs.img"));
            // Steps through the image 1024 bytes at a time, looking for an MFT record (FILE
            // signature) whose UTF-16 text contains gone.txt; the loop ends only when the record
            // is found.
            for (int at = 0; ; at += 1024)
            {
                if (Encoding.ASCII.GetString(image, at, 4) == "FILE" && Encoding.Unicode.GetString(image, at, 1024).Contains("gone.txt"))
                {
                    // Zeroes the two-byte flags field at offset 22 of that record, clearing its
                    // in-use bit. The file's data stays where it was, but the file now counts as
                    // deleted.
                    m_disk.Patch("ntfs.img", at + 22, 0, 0);
                    break;
                }
            }
            // 0x07 is the MBR type for NTFS.
            m_disk.Add(0x07, "ntfs.img").Build();
            p_main = Ui.Start();
            return Ui.Scan(p_main, 0, p_mode);
        }

        private byte[] Original(string p_name)
        {
            return File.ReadAllBytes(Path.Combine(m_disk.Folder, p_name));
        }

        [Fact]
        public void ScanListsTheRootFilesAndKeepsTheDeletedOneForWithDeleted()
        {
            FrmMain main;
            PartitionData data = ScanNtfs(Message.WITHOUTDEL, out main);
            Assert.Equal(new[] { "big.bin", "small.txt" }, Ui.Browse(data, "NTFS(C:)").OrderBy(n => n));
            DataRow gone = data.m_dtFiles.Select("[File Name] = 'gone.txt'").Single();
            Assert.True((bool)gone["Deleted"]);
            Assert.True((bool)gone["TypeofPartition"]);
            // File Size is a ulong in the table and must be the grown size, 40000.
            Assert.Equal(40000UL, data.m_dtFiles.Select("[File Name] = 'big.bin'").Single()["File Size"]);
            main.Close();
        }

        [Fact]
        public void PreviewAndRecoverResidentAndNonResidentFiles()
        {
            FrmMain main;
            // Same volume as in the other tests, but formatted with 1024-byte sectors.
            m_disk.NtfsSectorSize = 1024;
            PartitionData data = ScanNtfs(Message.WITHDEL, out main);
            Ui.Browse(data, "NTFS(C:)");
            List<DataRow> rows = data.m_dtFiles.Select("[File Name] IN ('small.txt', 'big.bin', 'gone.txt')").ToList();
            data.previewRow(rows.Where(r => (string)r["File Name"] == "small.txt").ToList(), null);
            Assert.Equal("A small NTFS file.\n", Ui.PreviewText());
            string folder = Path.Combine(m_disk.Folder, "out");
            Directory.CreateDirectory(folder);
            Ui.Recover(data, rows, folder);
            Assert.Equal(Original("small.txt"), File.ReadAllBytes(Path.Combine(folder, "small.txt")));
            Assert.Equal(Original("big.bin"), File.ReadAllBytes(Path.Combine(folder, "big.bin")));
            Assert.Equal(Original("gone.txt"), File.ReadAllBytes(Path.Combine(folder, "gone.txt")));
            DateTime modified = (DateTime)rows.Single(r => (string)r["File Name"] == "big.bin")["Modification Date"];
            // The recovered copy must carry the modification date shown in the table.
            Assert.Equal(modified, File.GetLastWriteTime(Path.Combine(folder, "big.bin")));
            main.Close();
        }

        [Fact]
        public void SearchPreviewsAndRecoversNtfsFiles()
        {
            FrmMain main;
            PartitionData data = ScanNtfs(Message.WITHOUTDEL, out main);
            FrmSearch search = new FrmSearch(data);
            search.Show();
            search.m_fileName.Text = "big";
            search.Search();
            search.m_results.Rows[0].Selected = true;
            List<DataRow> rows = PartitionData.SelectedRows(search.m_results);
            data.previewRow(rows, search);
            // Preview writes the file under the temp folder with the prefix
            // "tempery.prinovex.files." before its name.
            Assert.Equal(Original("big.bin"), File.ReadAllBytes(Path.Combine(Application.StartupPath, "temp/sys_hdd_rec/tempery.prinovex.files.big.bin")));
            Assert.Contains("big.bin", Application.OpenForms.OfType<FrmPreview>().Last().Text);
            string folder = Path.Combine(m_disk.Folder, "out");
            Directory.CreateDirectory(folder);
            Ui.Recover(data, rows, folder, search);
            Assert.Equal(Original("big.bin"), File.ReadAllBytes(Path.Combine(folder, "big.bin")));
            main.Close();
        }
    }
}
