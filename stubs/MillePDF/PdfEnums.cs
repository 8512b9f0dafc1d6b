// Stand-in for the maker's MillePDF library: paper, orientation and image formats of its PDF engines.
namespace MillePDF
{
    /// <summary>Image format of a rendered PDF page.</summary>
    public enum PdfRenderImageFormat
    {
        Bmp,
        Png
    }

    /// <summary>Paper a PDF is printed on.</summary>
    public enum PaperSize
    {
        A4,
        A5
    }

    /// <summary>Orientation a PDF is printed in.</summary>
    public enum PageOrientation
    {
        Portrait,
        Landscape
    }
}
