using System.Drawing;

namespace TalvoZo.Properties
{
    /// <summary>
    /// The flow pictures shown in PN_FLOW. The pictures themselves are not part of the source, so
    /// each one is a blank placeholder image.
    /// </summary>
    internal static class Resources
    {
        internal static readonly Bitmap mfg2 = Blank();
        internal static readonly Bitmap nst_tx_ex = Blank();
        internal static readonly Bitmap nst_rx_ex = Blank();

        private static Bitmap Blank()
        {
            Bitmap bmp = new Bitmap(1, 1);
            bmp.SetPixel(0, 0, Color.White);
            return bmp;
        }
    }
}
