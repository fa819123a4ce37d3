/*
 * Test helpers that build a whole disk from real FAT32 and NTFS partitions, then drive the
 * program's forms to scan, browse, preview and recover from it. A test makes a Disk and writes
 * source files into its folder. It turns them into partition images with Fat32 or Ntfs, may edit
 * them with Mtools or Patch, queues each image with Add and calls Build last. Ui then starts
 * FrmMain, selects and scans a partition, and pumps the message loop until the form reaches the
 * awaited state. Disks share the temp directory and a process environment variable, so tests are
 * not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PrinoVex.Recovery.NTFSPartition;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Recovery.Tests
{
    /// <summary>
    /// Builds disk images with an MBR for the kernel32 stand-in, from partitions made by dosfstools,
    /// mtools and ntfs-3g.
    /// </summary>
    public class Disk
    {
        /// <summary>
        /// Each Disk gets its own folder; the "N" format gives a GUID without dashes, and the
        /// prefix matches the pattern the constructor deletes.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "recovery-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Size handed to mkfs.fat in kilobytes: 40960 KB is 40 MB, the first partition size
        /// ScanTests expects.
        /// </summary>
        public int FatSizeKb = 40960;
        /// <summary>
        /// Sector size handed to mkntfs; a test sets it before calling Ntfs, as the 1024-byte NTFS
        /// test does.
        /// </summary>
        public int NtfsSectorSize = 512;
        /// <summary>
        /// Type byte and image name per partition, kept in the order Build places them.
        /// </summary>
        private readonly List<KeyValuePair<byte, string>> m_parts = new List<KeyValuePair<byte, string>>();

        /// <summary>
        /// Removes every earlier recovery-tests-* folder, those of other Disk instances included,
        /// so only the newest Disk's files remain; this works because tests do not run in parallel.
        /// </summary>
        public Disk()
        {
            foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "recovery-tests-*"))
            {
                Directory.Delete(old, true);
            }
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Runs a tool in p_folder and returns its standard output followed by its standard error;
        /// a nonzero exit fails the test with the command line and that text. LANG fixes the locale
        /// the tool runs in.
        /// </summary>
        public static string Run(string p_program, string p_arguments, string p_folder)
        {
            ProcessStartInfo start = new ProcessStartInfo(p_program, p_arguments);
            start.WorkingDirectory = p_folder;
            start.UseShellExecute = false;
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, p_program + " " + p_arguments + ": " + output);
            return output;
        }

        /// <summary>
        /// Returns the bare name rather than the full path, because Ntfs, Add and the tools all
        /// resolve names inside Folder.
        /// </summary>
        public string Write(string p_name, byte[] p_content)
        {
            File.WriteAllBytes(Path.Combine(Folder, p_name), p_content);
            return p_name;
        }

        /// <summary>
        /// Random with a fixed seed, so the same length and seed give the same bytes on every call
        /// and a test can compare recovered files with these.
        /// </summary>
        public static byte[] Bytes(int p_length, int p_seed)
        {
            byte[] content = new byte[p_length];
            new Random(p_seed).NextBytes(content);
            return content;
        }

        //A FAT32 partition of 512-byte clusters; each command is an mtools command run on it
        public string Fat32(string p_image, string p_label, params string[] p_mtools)
        {
            // -C creates the image file, -F 32 forces FAT32 and -s 1 gives one 512-byte sector per
            // cluster; -n is added only for a non-null label, and the size in KB comes last, e.g.
            // "-C -F 32 -s 1 -n FILES fat.img 40960".
            Run("mkfs.fat", "-C -F 32 -s 1 " + (p_label == null ? "" : "-n " + p_label + " ") + p_image + " " + FatSizeKb, Folder);
            Mtools(p_image, p_mtools);
            return p_image;
        }

        /// <summary>
        /// Each command is split at its first space into the program and its arguments, and "-i
        /// image" goes in front of the arguments: "mdel ::/hole.bin" runs mdel with "-i fat.img
        /// ::/hole.bin". Every command therefore needs a space.
        /// </summary>
        public void Mtools(string p_image, params string[] p_mtools)
        {
            foreach (string command in p_mtools)
            {
                int space = command.IndexOf(' ');
                Run(command.Substring(0, space), "-i " + p_image + " " + command.Substring(space + 1), Folder);
            }
        }

        //An NTFS partition of 4 KB clusters holding the given files in its root
        public string Ntfs(string p_image, params string[] p_files)
        {
            // mkntfs formats an existing file, so the image is first sized to 48 MB (48L << 20 =
            // 50331648 bytes).
            using (FileStream image = File.Create(Path.Combine(Folder, p_image)))
            {
                image.SetLength(48L << 20);
            }
            // -F lets mkntfs work on a plain file and -Q skips zeroing; -c 4096 gives 4 KB
            // clusters, and -p 2048 with -H 255 -S 63 fix the start sector and geometry recorded
            // in the boot sector.
            Run("mkntfs", "-q -F -Q -s " + NtfsSectorSize + " -c 4096 -p 2048 -H 255 -S 63 " + p_image, Folder);
            foreach (string file in p_files)
            {
                // Each host file is copied under the same name into the volume root, in the order
                // given.
                Run("ntfscp", "-q " + p_image + " " + file + " " + file, Folder);
            }
            return p_image;
        }

        /// <summary>
        /// OpenWrite keeps the existing bytes, so only the p_bytes at p_offset change.
        /// </summary>
        public void Patch(string p_image, long p_offset, params byte[] p_bytes)
        {
            using (FileStream image = File.OpenWrite(Path.Combine(Folder, p_image)))
            {
                image.Position = p_offset;
                image.Write(p_bytes, 0, p_bytes.Length);
            }
        }

        /// <summary>
        /// Returns this so the call can chain into Build. The MBR table has four 16-byte entries,
        /// so at most four partitions can be added.
        /// </summary>
        public Disk Add(byte p_type, string p_image)
        {
            m_parts.Add(new KeyValuePair<byte, string>(p_type, p_image));
            return this;
        }

        //Writes PhysicalDrive0 (an MBR, then each partition at a 1 MB boundary) and points the stand-in at it
        public Disk Build()
        {
            // 0x55 0xAA at bytes 510 and 511 is the MBR boot signature.
            byte[] mbr = new byte[512];
            mbr[510] = 0x55;
            mbr[511] = 0xAA;
            using (FileStream disk = File.Create(Path.Combine(Folder, "PhysicalDrive0")))
            {
                // The first partition starts at sector 2048, i.e. 1 MB.
                long lba = 2048;
                for (int i = 0; i < m_parts.Count; i++)
                {
                    byte[] part = File.ReadAllBytes(Path.Combine(Folder, m_parts[i].Value));
                    // Whole sectors only; a trailing partial sector is written but not counted in
                    // the entry.
                    long sectors = part.Length / 512;
                    // The entry for partition i starts at 446 + 16 * i, with the type at +4, the
                    // first LBA at +8 and the sector count at +12; BitConverter gives the
                    // little-endian order only on a little-endian machine.
                    mbr[446 + i * 16 + 4] = m_parts[i].Key;
                    BitConverter.GetBytes((uint)lba).CopyTo(mbr, 446 + i * 16 + 8);
                    BitConverter.GetBytes((uint)sectors).CopyTo(mbr, 446 + i * 16 + 12);
                    disk.Position = lba * 512;
                    disk.Write(part, 0, part.Length);
                    // Rounds each partition's space up to a multiple of 2048 sectors: the 40 MB
                    // FAT image has 81920 sectors, so the next partition starts at 2048 + 81920 =
                    // 83968, byte 1048576 + 40 MB. A count of 81921 would reserve 83968 sectors.
                    lba += (sectors + 2047) / 2048 * 2048;
                }
                // Extends the file to the last rounded boundary, so the space after the last
                // partition reads as zeros.
                disk.SetLength(lba * 512);
                // The MBR is written last, once the loop has filled in its table.
                disk.Position = 0;
                disk.Write(mbr, 0, 512);
            }
            // The variable names the folder that holds PhysicalDrive0.
            Environment.SetEnvironmentVariable("KERNEL32_DEVICE_DIR", Folder);
            return this;
        }
    }

    /// <summary>
    /// Drives the program's windows: pumps their messages and answers their message boxes.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Loops on the calling thread, processing pending window messages between checks so work
        /// that runs through the message loop can go on. Fails with "timed out" once p_seconds pass
        /// before p_done returns true.
        /// </summary>
        public static void PumpUntil(Func<bool> p_done, int p_seconds = 60)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!p_done())
            {
                Application.DoEvents();
                Thread.Sleep(1);
                Assert.True(watch.Elapsed.TotalSeconds < p_seconds, "timed out");
            }
        }

        //Runs p_action answering every message box it shows; returns their texts
        public static List<string> Answering(DialogResult p_answer, Action p_action)
        {
            // A WinForms timer ticks on the UI thread whenever messages are pumped, which a modal
            // message box does. Every 50 ms it records the text of each visible MessageBoxForm by
            // reading its private msgbox_text field, then closes it by setting DialogResult.
            List<string> texts = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                // Copied with ToList because closing a form changes OpenForms while it is being
                // read.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.GetType().Name == "MessageBoxForm" && form.Visible)
                    {
                        texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.DialogResult = p_answer;
                    }
                }
            };
            timer.Start();
            try
            {
                p_action();
            }
            finally
            {
                // Stopped in finally even when the action throws, so later dialogs are not
                // answered by a stale timer.
                timer.Stop();
                timer.Dispose();
            }
            return texts;
        }

        //Recovers the rows into the folder and waits for the recovery to end
        public static void Recover(PartitionData p_data, List<DataRow> p_rows, string p_folder, FrmSearch p_search = null)
        {
            // The status label is looked up after recoverRows starts, as the only label whose text
            // begins with "Recover", and the wait ends once it begins with "Recovery over".
            p_data.recoverRows(p_rows, p_folder, p_search);
            Label status = Controls<Label>(p_data).Single(l => l.Text.StartsWith("Recover"));
            PumpUntil(() => status.Text.StartsWith("Recovery over"));
            System.Threading.Thread.Sleep(100);
        }

        //The lines the last preview window shows
        public static string PreviewText()
        {
            // Takes the newest FrmPreview, requires it to hold exactly one ListBox, and joins that
            // list's items with "\n".
            return string.Join("\n", Controls<ListBox>(Application.OpenForms.OfType<FrmPreview>().Last()).Single().Items.Cast<string>());
        }

        public static FrmMain Start()
        {
            // Empties the temp/sys_hdd_rec folder under the startup path, where previews are
            // written, and the SaveFiles folder beside the FrmMain assembly, so files from earlier
            // tests can't satisfy the assertions.
            foreach (string folder in new[] { Path.Combine(Application.StartupPath, "temp/sys_hdd_rec"), Path.Combine(Path.GetDirectoryName(typeof(FrmMain).Assembly.Location), "SaveFiles") })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                Directory.CreateDirectory(folder);
            }
            FrmMain main = new FrmMain();
            main.Show();
            // Lets the new form handle its pending messages before a test reads its controls.
            Application.DoEvents();
            return main;
        }

        //Chooses the partition, the mode and Recover, and waits for the scan to end
        public static PartitionData Scan(FrmMain p_main, int p_partition, string p_mode)
        {
            p_main.m_partitionList.Items[p_partition].Selected = true;
            SetMode(p_main, p_mode);
            PartitionData data = p_main.RecoverPartition();
            // The wait needs a non-null pgCtrl as well as Scanning false. A scan loaded from a
            // save leaves pgCtrl null, so SavedScanTests calls RecoverPartition itself instead of
            // this method.
            PumpUntil(() => data.pgCtrl != null && !data.Scanning);
            return data;
        }

        public static void SetMode(FrmMain p_main, string p_mode)
        {
            foreach (RadioButton mode in Controls<RadioButton>(p_main))
            {
                // Checks only the radio buttons whose Tag equals the mode string and unchecks all
                // the others on the form, including those without a string Tag.
                mode.Checked = mode.Tag as string == p_mode;
            }
        }

        /// <summary>
        /// Depth-first and lazy: each child is yielded before its own descendants, in Controls
        /// order.
        /// </summary>
        public static IEnumerable<T> Controls<T>(Control p_parent) where T : Control
        {
            foreach (Control child in p_parent.Controls)
            {
                if (child is T)
                {
                    yield return (T)child;
                }
                foreach (T inner in Controls<T>(child))
                {
                    yield return inner;
                }
            }
        }

        /// <summary>
        /// Depth-first search by exact text, testing a node before its subtree; returns the first
        /// match, or null when none matches.
        /// </summary>
        public static TreeNode Node(TreeNodeCollection p_nodes, string p_text)
        {
            foreach (TreeNode node in p_nodes)
            {
                TreeNode found = node.Text == p_text ? node : Node(node.Nodes, p_text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        //Selects the folder and returns the names listed in its page
        public static List<string> Browse(PartitionData p_data, string p_folder)
        {
            TreeNode node = Node(p_data.m_treeView.Nodes, p_folder);
            Assert.NotNull(node);
            // Clearing the selection first makes the next assignment a real change even when that
            // folder is already selected, so the file list is filled again.
            p_data.m_treeView.SelectedNode = null;
            p_data.m_treeView.SelectedNode = node;
            // Returns the File Name of every grid row, in grid order.
            return p_data.m_filelistGrid.DataGrid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["File Name"].Value.ToString()).ToList();
        }
    }
}
