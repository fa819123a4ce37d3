/*
 * Names nine placement spots, a three-by-three grid whose centre cell is AbsoluteMiddle.
 */
using System.Windows.Forms;

namespace PrinoVex.UIFramework
{
    public enum ImagePosition
    {
        TopLeft,
        TopCenter,
        TopRight,
        CenterLeft,
        CenterRight,
        AbsoluteMiddle,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
