/*
 * Shows message boxes: an information box with OK, or, when a Choice is passed, a Yes/No question
 * box whose answer callers compare with DialogResult.Yes.
 */
using System.Windows.Forms;

namespace PrinoVex.Gadgets
{
    public enum Choice
    {
        YESNO
    }

    /// <summary>
    /// Message boxes with the program's caption.
    /// </summary>
    public class Util
    {
        public static DialogResult ShowAlert(string p_caption, string p_text)
        {
            // MessageBox.Show takes the text first, so the arguments are swapped into its order.
            return MessageBox.Show(p_text, p_caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static DialogResult ShowAlert(string p_caption, string p_text, Choice p_choice)
        {
            return MessageBox.Show(p_text, p_caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }
}
