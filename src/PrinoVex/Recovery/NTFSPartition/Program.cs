/*
 * Makes the temp\sys_hdd_rec and SaveFiles folders beside the executable, which CreateDirectory
 * leaves alone when they exist, then runs FrmMain.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Recovery.Tests")]

namespace PrinoVex.Recovery.NTFSPartition
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs such as FolderBrowserDialog.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string folder = Path.GetDirectoryName(Application.ExecutablePath);
            Directory.CreateDirectory(Path.Combine(folder, Path.Combine("temp", "sys_hdd_rec")));
            Directory.CreateDirectory(Path.Combine(folder, "SaveFiles"));
            Application.EnableVisualStyles();
            Application.Run(new FrmMain());
        }
    }
}
