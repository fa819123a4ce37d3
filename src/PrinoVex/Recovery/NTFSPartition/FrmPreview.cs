using System;
using System.Drawing;
using System.IO;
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
                TextBox text = new TextBox();
                text.Multiline = true;
                text.ReadOnly = true;
                text.ScrollBars = ScrollBars.Both;
                text.Font = new Font(FontFamily.GenericMonospace, 9);
                text.Text = System.Text.Encoding.UTF8.GetString(content).Replace("\0", " ");
                text.Dock = DockStyle.Fill;
                Controls.Add(text);
            }
        }
    }
}
