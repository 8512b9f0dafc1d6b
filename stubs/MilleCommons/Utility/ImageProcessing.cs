// Stand-in for the maker's MilleCommons image helpers.
using System.Drawing;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static class ImageProcessing
    {
        /// <summary>A new image holding the given part of the image, at the image's resolution.</summary>
        public static Image cropImage(Image image, Rectangle area)
        {
            var crop = new Bitmap(area.Width, area.Height);
            crop.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (Graphics g = Graphics.FromImage(crop))
                g.DrawImage(image, new Rectangle(0, 0, area.Width, area.Height), area, GraphicsUnit.Pixel);
            return crop;
        }
    }
}
