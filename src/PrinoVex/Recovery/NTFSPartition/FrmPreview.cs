using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// Shows a previewed file: an image as a picture, any other file as text.
    /// </summary>
    public class FrmPreview : Form
    {
        public FrmPreview(string p_path)
        {
            Text = Path.GetFileName(p_path).Replace("tempery.prinovex.files.", "") + " - " + Message.CAPTION;
            ClientSize = new Size(640, 480);
            byte[] content = File.Exists(p_path) ? File.ReadAllBytes(p_path) : new byte[0];
            try
            {
                PictureBox picture = new PictureBox();
                picture.Image = Image.FromStream(new MemoryStream(content));
                picture.SizeMode = PictureBoxSizeMode.Zoom;
                picture.Dock = DockStyle.Fill;
                Controls.Add(picture);
            }
            catch (ArgumentException)
            {
                // Shown a line an item, lines broken at 120, and what is no printable text as dots: a text box lays out long text very slowly
                ListBox text = new ListBox();
                text.Font = new Font(FontFamily.GenericMonospace, 9);
                text.HorizontalScrollbar = true;
                string shown = Regex.Replace(System.Text.Encoding.UTF8.GetString(content), "[^\t\r\n\x20-\x7E\u00A0-\u024F]", ".");
                text.Items.AddRange(Regex.Replace(shown, "[^\r\n]{120}", "$0\n").Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None));
                text.Dock = DockStyle.Fill;
                Controls.Add(text);
            }
        }
    }
}
