/*
 * Converts a System.Drawing.Image to an OLE IPictureDisp by reaching AxHost's protected static
 * converter.
 */
using stdole;
using System.Windows.Forms;

namespace VelvaTo.XD.Utilities
{
  internal class ImageConverter : AxHost
  {
    /// <summary>
    /// The private constructor means the class is never instantiated; it subclasses AxHost only to
    /// reach the protected static method.
    /// </summary>
    private ImageConverter() : base(string.Empty)
    { }

    public static IPictureDisp GetIPictureDispFromImage(System.Drawing.Image image)
    {
      return (IPictureDisp)GetIPictureDispFromPicture(image);
    }
  }
}
