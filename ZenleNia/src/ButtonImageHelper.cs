/*
 * Adds a large-icon push button to a Revit ribbon panel and turns a GDI bitmap into a WPF image
 * for it. CreatePushButton binds the button to a command class in the running assembly, then uses
 * ToBitmapImage to make the icon.
 */
using Autodesk.Revit.UI;
using System.Windows.Forms;
using Media = System.Windows.Media;
using System.Windows.Interop;

namespace ZenleNia
{
    static class ButtonImageHelper
    {
        public static void CreatePushButton(Autodesk.Revit.UI.RibbonPanel rbpanel, string name,
            string className, System.Drawing.Bitmap bitmap, int width, int height, string tooltip)
        {
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            PushButtonData pbd = new PushButtonData(name, name, path, className);

            // The result is cast with as, so if the added item is not a PushButton, pb is null and
            // the image and tooltip are left unset.
            PushButton pb = rbpanel.AddItem(pbd) as PushButton;
            if (pb != null)
            {
                pb.LargeImage = ToBitmapImage(bitmap, width, height);
                pb.ToolTip = tooltip;
            }
        }

        public static System.Windows.Media.Imaging.BitmapImage ToBitmapImage(System.Drawing.Bitmap source, int width, int height)
        {
            
            using (var memory = new System.IO.MemoryStream())
            {
                source.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                // Save leaves the stream position at the end, so it must be rewound or decoding
                // would find no data.
                memory.Position = 0;

                var bitmapimage = new Media.Imaging.BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.DecodePixelWidth = width;
                bitmapimage.DecodePixelHeight = height;
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream right away, so the image stays usable
                // after the using block disposes the stream.
                bitmapimage.CacheOption = Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }
    }
}
