/*
 * Converts a System.Drawing image to a WPF BitmapImage by encoding it as PNG into memory and
 * decoding it back.
 */
using System.Windows.Media.Imaging;

namespace Zalvetor.Exodus.Utilities.ExtensionMethods
{ 
    public static class ImageExtensions
    {
        /// <summary>
        /// Convert System.Drawing.Image to System.Windows.Media.Imaging.BitmapImage
        /// </summary>
        /// <param name="image">can be null</param>
        /// <returns></returns>
        public static BitmapImage ConvertToBitmapImage(this System.Drawing.Image image)
        {
            if (image == null)
            {
                return null;
            }
            var result = new BitmapImage();
            using (var stream = new System.IO.MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                // Rewind, so the decoder starts reading at the first PNG byte.
                stream.Seek(0, System.IO.SeekOrigin.Begin);

                result.BeginInit();
                result.StreamSource = stream;
                // OnLoad makes EndInit read all pixels now, so the stream can be disposed when the
                // using block ends.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.EndInit();
            }
            return result;
        }
    }
}
