using System;
using System.Drawing;
using System.Drawing.Imaging;
using ImageProcessing;

/// <summary>
/// Cuts the biggest bright blob (grey range 200–255) out of INPUT and saves it as PNG to OUTPUT.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        Bitmap image = new Bitmap(args[0]);
        Bitmap original = new Bitmap(image);
        Processing processing = new Processing(image);
        Blob biggest = processing.GetBiggestBlob(processing.GetBlobs(200, 255));
        if (biggest == null)
        {
            processing.FinishProcessing();
            Console.WriteLine("No blob in the grey range 200-255; nothing saved.");
            return;
        }
        processing.KeepBlob(biggest);
        processing.FillKeepedBlob(biggest);
        processing.CopyWhereWhite(original);
        processing.FinishProcessing();
        image.Save(args[1], ImageFormat.Png);
        Console.WriteLine("Biggest blob: " + biggest.Bounds + ", " + biggest.Count + " points");
    }
}
