/*
 * Applies per-pixel filters, 3x3 convolutions, region labelling and image comparison to 24-bit RGB
 * bitmaps, working through raw pointers into locked pixel memory. A Processing instance locks its
 * target bitmap in the constructor and keeps pointers to the first and last byte along with the
 * per-row padding. Every filter writes through those pointers until FinishProcessing releases the
 * lock. Overloads that take a second bitmap lock it only for the call, read from it in step with
 * the target, and unlock it before a normal return. GetBlobs paints white regions in distinct
 * colours, and KeepBlob, FillKeepedBlob and CopyWhereWhite then isolate one region, fill its holes
 * and restore its colours; lookup tables built once in the static constructor serve all instances.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageProcessing
{
    /// <summary>
    /// Holds the lock on the target bitmap for the whole life of the instance, so FinishProcessing
    /// must be called once all filters have run to release the lock the constructor took.
    /// </summary>
    public unsafe class Processing
    {
        /// <summary>
        /// Holds nine kernel weights laid out as a 3x3 grid, plus a divisor and an additive offset,
        /// all used by MatrixConvulsion. With the defaults (centre 1, others 0, Factor 1, Offset
        /// 0), every channel keeps its value.
        /// </summary>
        public class ConvultionMatrix
        {
            /// <summary>
            /// The nine weights, in the same row-major order that SetAll(float[]) reads and GetAll
            /// returns.
            /// </summary>
            public float TopLeft = 0;
            public float TopMid = 0;
            public float TopRight = 0;
            public float MidLeft = 0;
            public float Pixel = 1;
            public float MidRight = 0;
            public float BottomLeft = 0;
            public float BottomMid = 0;
            public float BottomRight = 0;
            /// <summary>
            /// Backing field for Factor. The setter keeps it nonzero because MatrixConvulsion
            /// divides each weighted sum by it.
            /// </summary>
            private float factor = 1;
            /// <summary>
            /// Added after the division by Factor and before clamping to 0..255. For example,
            /// Offset 128 lifts a flat-area response of 0 from MatrixEdge to mid grey.
            /// </summary>
            public float Offset;
            /// <summary>
            /// Sets all nine weights to one value. For example, SetAll(1) with Factor 9 makes each
            /// output the mean of its 3x3 neighbourhood.
            /// </summary>
            public void SetAll(float nVal)
            {
                TopLeft = TopMid = TopRight = MidLeft = Pixel = MidRight = BottomLeft = BottomMid = BottomRight = nVal;
            }
            /// <summary>
            /// Assigning 0 stores 1 instead, so the division in MatrixConvulsion never divides by
            /// zero. Any other value, including a negative one, is kept as given.
            /// </summary>
            public float Factor
            {
                get { return factor; }
                set { factor = value; if (factor == 0) factor = 1; }
            }
            /// <summary>
            /// Reads indexes 0 to 8 in row-major order: the top row left to right, then the middle
            /// row, then the bottom row. The array needs at least nine elements or indexing throws,
            /// and any elements past index 8 are ignored.
            /// </summary>
            public void SetAll(float[] v)
            {
                TopLeft = v[0];
                TopMid = v[1];
                TopRight = v[2];
                MidLeft = v[3];
                Pixel = v[4];
                MidRight = v[5];
                BottomLeft = v[6];
                BottomMid = v[7];
                BottomRight = v[8];
            }
            /// <summary>
            /// Returns a new array in the same order SetAll(float[]) reads, so SetAll(GetAll())
            /// reproduces the weights. Factor and Offset are not included.
            /// </summary>
            public float[] GetAll()
            {
                float[] arr = new float[9];
                arr[0] = TopLeft;
                arr[1]=  TopMid;
                arr[2]= TopRight;
                arr[3] = MidLeft;
                arr[4]= Pixel;
                arr[5]= MidRight;
                arr[6]= BottomLeft;
                arr[7]= BottomMid;
                arr[8]= BottomRight;
                return arr;
            }

        }

        /// <summary>
        /// Shared preset kernels created in the static constructor. Their fields are public and
        /// mutable, so changing a weight on one preset affects every later caller that uses it.
        /// </summary>
        public static readonly ConvultionMatrix MatrixSharpen = null;
        public static readonly ConvultionMatrix MatrixEdge = null;
        public static readonly ConvultionMatrix MatrixGauss = null;
        /// <summary>
        /// Lock taken on processedBitmap by the constructor and released by FinishProcessing. Its
        /// Scan0 and Stride drive the pointer arithmetic in every filter.
        /// </summary>
        private BitmapData bitmapData;
        private Bitmap processedBitmap;
        /// <summary>
        /// Maps a channel sum R+G+B (0..765) to its integer average. The 768 entries cover the
        /// largest possible sum.
        /// </summary>
        private static byte[] vectorMakeGray = new byte[256 * 3];
        /// <summary>
        /// Holds the floor square root of every squared RGB distance. Its 256*256*3 entries exceed
        /// the largest possible value, 3*255*255 = 195075, so any difference between two pixels
        /// indexes inside it. For example, differences (3, 4, 0) give 25, which maps to 5.
        /// </summary>
        private static int[] vectorSqrt = new int[256 * 256 * 3];
        /// <summary>
        /// For each contrast level 0..160, a curve mapping each channel value 0..255 to its new
        /// value.
        /// </summary>
        private static byte[,] vectorContrast = new byte[161, 256];
        /// <summary>
        /// For each brightness level 0..510, the channel value shifted by level minus 255 and
        /// clamped, so level 255 leaves values unchanged.
        /// </summary>
        private static byte[,] vectorLight = new byte[511, 256];
        /// <summary>
        /// First byte of the locked target's pixel data.
        /// </summary>
        private byte* start;
        /// <summary>
        /// Last byte of the locked buffer. The row loops stop once a pixel pointer reaches it.
        /// </summary>
        private byte* end;
        /// <summary>
        /// Bytes of padding after each row's 3*Width pixel bytes, which bring a row's length to a
        /// multiple of four in the 24-bit layout.
        /// </summary>
        private int emptySpace;
        /// <summary>
        /// Builds the preset kernels and all lookup tables once, before any instance is created or
        /// any static member is used.
        /// </summary>
        static Processing()
        {
            MatrixSharpen = new ConvultionMatrix();
            MatrixSharpen.SetAll(new float[] { 0, -1, 0, -1, 5, -1, 0, -1, 0 });
            MatrixEdge = new ConvultionMatrix();
            MatrixEdge.SetAll(new float[] { -1, -1, -1, -1, 8, -1, -1, -1, -1 });
            MatrixGauss = new ConvultionMatrix();
            MatrixGauss.SetAll(new float[] { 1, 2, 1, 2, 4, 2, 1, 2, 1 });
            // The Gauss weights sum to 16, so dividing by 16 keeps flat areas at their level: nine
            // pixels of 100 give 1600 / 16 = 100.
            MatrixGauss.Factor = 16;
            // Entry i is i / 3 with integer division. For example, 180 gives 60 and 181 also gives
            // 60.
            for (int i = 0; i < vectorMakeGray.Length; i++)
                vectorMakeGray[i] = (byte)(i / 3);
            // The (int) cast truncates, so each entry is the floor of the root. For example, 8
            // gives 2.
            for (int i = 0; i < vectorSqrt.Length; i++)
                vectorSqrt[i] = (int)Math.Sqrt(i);
            for (int i = 0; i < vectorContrast.GetLength(0); i++)
            {
                // d runs from 0.8 at level 0, through 0 at level 80, to -0.8 at level 160. a =
                // tan(d) sets the curve's slope around 128 to 1/a.
                float d = -(i - 80) / 100.0f;
                for (int j = 0; j < vectorContrast.GetLength(1); j++)
                {
                    float a = (float)Math.Tan(d);
                    // Values strictly inside 128 ± 128a are stretched away from 128 by 1/a, values
                    // at or above the upper bound become 255, and the rest become 0. At level 40,
                    // a ≈ 0.4228, the bounds are 182 and 73, and 150 maps to 22 / 0.4228 + 128 ≈
                    // 180. At level 80, a is 0, the inner range is empty, and values split into 0
                    // below 128 and 255 from 128 up. Above 80, the cut-off drops below 128, and at
                    // 160 every value gives 255.
                    if (j < (int)(128 + 128 * a) && j > (int)(128 - 128 * a))
                        vectorContrast[i, j] = (byte)((j - 128) / a + 128);
                    else if (j >= (int)(128 + 128 * a))
                        vectorContrast[i, j] = 255;
                    else
                        vectorContrast[i, j] = 0;
                }
            }
            for (int x = 0; x < vectorLight.GetLength(0); x++)
            {
                // Row x shifts values by x - 255. For example, x = 300 adds 45, so 230 becomes 275
                // and clamps to 255, while x = 0 subtracts 255 and turns every value into 0.
                int iL = x - 255;
                for (int y = 0; y < vectorLight.GetLength(1); y++)
                {
                    int val = iL + y;
                    if (val > 255)
                        vectorLight[x, y] = 255;
                    else if (val < 0)
                        vectorLight[x, y] = 0;
                    else
                        vectorLight[x, y] = (byte)val;
                }
            }
        }
        /// <summary>
        /// Locks processedB for reading and writing, then derives the row padding and the end
        /// pointer from its width and height.
        /// </summary>
        public Processing(Bitmap processedB)
        {
            // Requesting Format24bppRgb fixes the layout that every traversal here assumes: three
            // bytes per pixel, with rows padded to four bytes.
            bitmapData = LockBitsRGB(processedB);
            start = (byte*)(void*)bitmapData.Scan0;
            processedBitmap = processedB;
            // For a width of 5, the padding is 4 - 15 % 4 = 1 byte. For a width of 4, the formula
            // gives 4, which the next check turns into 0.
            emptySpace = 4 - (3 * processedB.Width) % 4;
            if (emptySpace == 4)
            {
                emptySpace = 0;
            }
            // The buffer holds Height rows of 3*Width + emptySpace bytes, and subtracting one
            // points at the final byte. With width 5 and height 2, that is start + 2*16 - 1 =
            // start + 31.
            end = start + bitmapData.Height * (bitmapData.Width * 3 + emptySpace) - 1;

        }
        /// <summary>
        /// Writes the pixels back and releases the constructor's lock. The start and end pointers
        /// are no longer valid afterwards, so no filter may be called after this.
        /// </summary>
        public void FinishProcessing()
        {
            processedBitmap.UnlockBits(bitmapData);
        }
        /// <summary>
        /// Locks the whole of img for reading and writing, in the format every traversal relies on.
        /// Each caller must pass the result to UnlockBits on the same bitmap.
        /// </summary>
        private BitmapData LockBitsRGB(Bitmap img)
        {
          return img.LockBits(new Rectangle(Point.Empty, img.Size), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        }

        /// <summary>
        /// Returns the address of the pixel at (line, column) in a buffer laid out like the target,
        /// using the target's width and padding. The 3*column offset assumes three bytes per pixel,
        /// as the Pixel pointer steps elsewhere in this class also do.
        /// </summary>
        private Pixel* GetPixel(byte* start, int line, int column)
        {
            return (Pixel*)(start + (3 * processedBitmap.Width + emptySpace) * line + 3 * column);
        }

        /// <summary>
        /// Same addressing for a buffer of a different width and padding, such as the template in
        /// FindExactSubImage.
        /// </summary>
        private Pixel* GetPixel(byte* start, int line, int column, int newWidth, int emptySpace)
        {
            return (Pixel*)(start + (3 * newWidth + emptySpace) * line + 3 * column);
        }

        /// <summary>
        /// Writes the complement of selected source bytes into the target. The target's Red takes
        /// the inverted byte at offset blue within the original pixel, Green the one at offset
        /// green, and Blue the one at offset red, so the three arguments pick and permute channels.
        /// original must be the target's size, because both pointers advance by the target's width
        /// and padding.
        /// </summary>
        public void Negative(Bitmap original, int red, int green, int blue)
        {
            // Any offset outside 0..2 returns before original is locked, leaving both bitmaps
            // untouched.
            if (red < 0 || red > 2 ||
                green < 0 || green > 2 ||
                blue < 0 || blue > 2)
            {
                return;
            }
            BitmapData bitmapOriginalData = LockBitsRGB(original);
            // Two pointers walk the target and original in step, one pixel at a time.
            Pixel* pixel = (Pixel*)start; Pixel* pixelOriginal = (Pixel*)(void*)bitmapOriginalData.Scan0;
            while (pixel < end)
            {
                // Advancing a Pixel pointer by Width lands just past the row's last pixel, where
                // the padding begins.
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    // The ~ operator on a byte yields an int with the high bits set, and the cast
                    // keeps only the low eight bits, so 40 becomes 215.
                    pixel->Red = (byte)(~*(((byte*)pixelOriginal) + blue));
                    pixel->Green = (byte)(~*(((byte*)pixelOriginal) + green));
                    pixel->Blue = (byte)(~*(((byte*)pixelOriginal) + red));
                    ++pixel; ++pixelOriginal;
                }
                // Skips the row padding, counted in bytes, so the next pass starts at the first
                // pixel of the following row. Most row loops in this class end with this same
                // step.
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                pixelOriginal = (Pixel*)(((byte*)pixelOriginal) + emptySpace);
            }
            original.UnlockBits(bitmapOriginalData);
        }
        /// <summary>
        /// Inverts every channel in place as 255 minus the value, so running it twice restores the
        /// image.
        /// </summary>
        public void Negative()
        {
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    pixel->Red = (byte)~pixel->Red;
                    pixel->Green = (byte)~pixel->Green;
                    pixel->Blue = (byte)~pixel->Blue;
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }
        /// <summary>
        /// Replaces each pixel with the integer mean of its three channels, looked up in
        /// vectorMakeGray. For example, (30, 60, 90) becomes (60, 60, 60).
        /// </summary>
        public void MakeGray()
        {
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    // The right-hand lookup is evaluated before any of the chained assignments
                    // store a value, so all three channels receive the same mean.
                    pixel->Blue = pixel->Green = pixel->Red = vectorMakeGray[pixel->Red + pixel->Green + pixel->Blue];
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }

        /// <summary>
        /// Keeps Red and sets Green and Blue both to their truncated mean. For example, (200, 10,
        /// 31) becomes (200, 20, 20).
        /// </summary>
        public void MakeGrayKeepRed()
        {
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    int value = (pixel->Green + pixel->Blue) / 2;
                    pixel->Green = pixel->Blue = (byte)value;
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }

        }
        /// <summary>
        /// Same as MakeGrayKeepRed, but keeps Green and averages Red and Blue.
        /// </summary>
        public void MakeGrayKeepGreen()
        {
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    int value = (pixel->Red + pixel->Blue) / 2;
                    pixel->Red = pixel->Blue = (byte)value;
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }
        /// <summary>
        /// Same again, but keeps Blue and averages Red and Green.
        /// </summary>
        public void MakeGrayKeepBlue()
        {
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    int value = (pixel->Red + pixel->Green) / 2;
                    pixel->Red = pixel->Green = (byte)value;
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }
        /// <summary>
        /// Blackens every pixel whose colour distance to both its right neighbour and the pixel
        /// below it is under value. Pixels on an edge in either direction keep their colour. Both
        /// neighbours come later in scan order, so they are still unmodified when compared. The
        /// last column and the last row are never changed.
        /// </summary>
        public void EdgeDetection(int value)
        {
            Pixel* pixel = (Pixel*)start;
            // Starts one full row (the stride) ahead of pixel and stays that far ahead, since both
            // pointers advance by the same amounts.
            Pixel* pixelBelow = (Pixel*)(start + 3 * processedBitmap.Width + emptySpace);
            while (pixelBelow < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width - 1;
                while (pixel < nextLine)
                {
                    int red = pixel[1].Red - pixel->Red;
                    int green = pixel[1].Green - pixel->Green;
                    int blue = pixel[1].Blue - pixel->Blue;
                    // For example, neighbours differing by (30, 40, 0) give 2500 and a distance of
                    // 50.
                    int distance = vectorSqrt[red * red + green * green + blue * blue];

                    red = pixelBelow->Red - pixel->Red;
                    green = pixelBelow->Green - pixel->Green;
                    blue = pixelBelow->Blue - pixel->Blue;
                    int distance2 = vectorSqrt[red * red + green * green + blue * blue];


                    // With value 20, distances 50 and 5 keep the pixel, because one of them is not
                    // below 20. Value 0 never blackens anything, since no distance is negative.
                    if (distance2 < value && distance < value)
                    {
                        pixel->Blue = pixel->Green = pixel->Red = 0;
                    }
                    ++pixel;
                    ++pixelBelow;
                }
                // The extra 3 bytes step over the row's unprocessed last pixel as well as the
                // padding.
                pixel = (Pixel*)(((byte*)pixel) + emptySpace + 3);
                pixelBelow = (Pixel*)(((byte*)pixelBelow) + emptySpace + 3);
            }
        }

        /// <summary>
        /// Builds a black-and-white mask in the target from original: white where the original
        /// pixel lies within maxAllowedDistance of color, black elsewhere. For example, with color
        /// (255, 0, 0), the pixel (250, 10, 0) has distance floor(sqrt(125)) = 11, so any limit of
        /// 11 or more marks it white. original must be the target's size.
        /// </summary>
        public void ColorDetection(Bitmap original, int maxAllowedDistance, Color color)
        {
            BitmapData bitmapOriginalData = LockBitsRGB(original);
            Pixel* pixel = (Pixel*)start;
            Pixel* pixelOriginal = (Pixel*)(void*)bitmapOriginalData.Scan0;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    int red = pixelOriginal->Red - color.R;
                    int green = pixelOriginal->Green - color.G;
                    int blue = pixelOriginal->Blue - color.B;
                    int distance = vectorSqrt[red * red + green * green + blue * blue];
                    if (distance > maxAllowedDistance)
                    {
                        pixel->Blue = pixel->Green = pixel->Red = 0;
                    }
                    else
                        pixel->Blue = pixel->Green = pixel->Red = 255;
                    ++pixel; ++pixelOriginal;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                pixelOriginal = (Pixel*)(((byte*)pixelOriginal) + emptySpace);
            }
            original.UnlockBits(bitmapOriginalData);
        }

        /// <summary>
        /// In-place variant: pixels farther than maxAllowedDistance from color turn black, while
        /// near pixels keep their own colour instead of turning white.
        /// </summary>
        public void ColorDetection(int maxAllowedDistance, Color color)
        {
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    int red = pixel->Red - color.R;
                    int green = pixel->Green - color.G;
                    int blue = pixel->Blue - color.B;
                    int distance = vectorSqrt[red * red + green * green + blue * blue];
                    if (distance > maxAllowedDistance)
                    {
                        pixel->Blue = pixel->Green = pixel->Red = 0;
                    }
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }

        }
        /// <summary>
        /// Maps each channel of original through the curve at level contrast and writes it into the
        /// target. Levels outside 0..160 return before original is locked.
        /// </summary>
        public void Contrast(Bitmap original, int contrast)
        {
            if (contrast < 0 || contrast >= vectorContrast.GetLength(0))
                return;
            BitmapData bitmapOriginalData = LockBitsRGB(original);
            Pixel* pixel = (Pixel*)start;
            Pixel* pixelOriginal = (Pixel*)(void*)bitmapOriginalData.Scan0;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    pixel->Red = vectorContrast[contrast, pixelOriginal->Red];
                    pixel->Green = vectorContrast[contrast, pixelOriginal->Green];
                    pixel->Blue = vectorContrast[contrast, pixelOriginal->Blue];
                    ++pixel; ++pixelOriginal;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                pixelOriginal = (Pixel*)(((byte*)pixelOriginal) + emptySpace);
            }
            original.UnlockBits(bitmapOriginalData);
        }
        /// <summary>
        /// In-place variant that applies the same curve to the target's own channels.
        /// </summary>
        public void Contrast(int contrast)
        {
            if (contrast < 0 || contrast >= vectorContrast.GetLength(0))
                return;
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    pixel->Red = vectorContrast[contrast, pixel->Red];
                    pixel->Green = vectorContrast[contrast, pixel->Green];
                    pixel->Blue = vectorContrast[contrast, pixel->Blue];
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }
        /// <summary>
        /// Shifts each channel of original by light - 255, with clamping, and writes it into the
        /// target. Light 255 copies, 300 brightens by 45 and 200 darkens by 55. Levels outside
        /// 0..510 return before original is locked.
        /// </summary>
        public void Light(Bitmap original, int light)
        {
            if (light < 0 || light >= vectorLight.GetLength(0))
                return;
            BitmapData bitmapOriginalData = LockBitsRGB(original);
            Pixel* pixel = (Pixel*)start;
            Pixel* pixelOriginal = (Pixel*)(void*)bitmapOriginalData.Scan0;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    pixel->Red = vectorLight[light, pixelOriginal->Red];
                    pixel->Green = vectorLight[light, pixelOriginal->Green];
                    pixel->Blue = vectorLight[light, pixelOriginal->Blue];
                    ++pixel; ++pixelOriginal;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                pixelOriginal = (Pixel*)(((byte*)pixelOriginal) + emptySpace);
            }
            original.UnlockBits(bitmapOriginalData);
        }
        /// <summary>
        /// In-place variant of the brightness shift.
        /// </summary>
        public void Light(int light)
        {
            if (light < 0 || light >= vectorLight.GetLength(0))
                return;

            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    pixel->Red = vectorLight[light, pixel->Red];
                    pixel->Green = vectorLight[light, pixel->Green];
                    pixel->Blue = vectorLight[light, pixel->Blue];
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }
        /// <summary>
        /// Adds alpha percent of color to each channel of original, clamps to 0..255, and writes
        /// the result into the target. For alpha 50 and color (200, 100, 0), the additions are 100,
        /// 50 and 0, so a red channel of 180 becomes 255. A negative alpha subtracts instead.
        /// </summary>
        public void Blending(Bitmap original, float alpha, Color color)
        {
            BitmapData bitmapOriginalData = LockBitsRGB(original);
            Pixel* pixel = (Pixel*)start;
            Pixel* pixelOriginal = (Pixel*)(void*)bitmapOriginalData.Scan0;

            // Table built on each call: row x holds channel value x after the addition, with
            // columns 0, 1 and 2 for red, green and blue, so the pixel loop needs only lookups.
            byte[,] vect = new byte[256, 3];
            float[] valuesLiniar = { color.R, color.G, color.B };
            for (int i = 0; i < valuesLiniar.Length; i++)
                valuesLiniar[i] *= alpha / 100;
            for (int x = 0; x < vect.GetLength(0); x++)
                for (int y = 0; y < vect.GetLength(1); y++)
                {
                    // The byte cast truncates the float sum, so 100 + 37.5 stores 137.
                    float val = valuesLiniar[y] + x;
                    if (val > 255)
                        vect[x, y] = 255;
                    else if (val < 0)
                        vect[x, y] = 0;
                    else
                        vect[x, y] = (byte)val;
                }

            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    pixel->Red = vect[pixelOriginal->Red, 0];
                    pixel->Green = vect[pixelOriginal->Green, 1];
                    pixel->Blue = vect[pixelOriginal->Blue, 2];
                    ++pixel; ++pixelOriginal;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                pixelOriginal = (Pixel*)(((byte*)pixelOriginal) + emptySpace);
            }
            original.UnlockBits(bitmapOriginalData);
        }

        /// <summary>
        /// In-place variant that builds the same table and applies it to the target's own channels.
        /// </summary>
        public void Blending(float alpha, Color color)
        {
            Pixel* pixel = (Pixel*)start;
            byte[,] vect = new byte[256, 3];
            float[] valuesLiniar = { color.R, color.G, color.B };
            for (int i = 0; i < valuesLiniar.Length; i++)
                valuesLiniar[i] *= alpha / 100;

            for (int x = 0; x < vect.GetLength(0); x++)
                for (int y = 0; y < vect.GetLength(1); y++)
                {
                    float val = valuesLiniar[y] + x;
                    if (val > 255)
                        vect[x, y] = 255;
                    else if (val < 0)
                        vect[x, y] = 0;
                    else
                        vect[x, y] = (byte)val;
                }

            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    pixel->Red = vect[pixel->Red, 0];
                    pixel->Green = vect[pixel->Green, 1];
                    pixel->Blue = vect[pixel->Blue, 2];
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }

        /// <summary>
        /// Convolves original with the 3x3 kernel and writes the result into the target. For every
        /// pixel off the outer one-pixel ring, each channel becomes the weighted sum of that
        /// channel over its 3x3 neighbourhood, divided by Factor, plus Offset, clamped to 0..255.
        /// The target's border ring keeps its old values. Reading from original and writing into
        /// the target keeps already computed results out of later sums.
        /// </summary>
        public void MatrixConvulsion(Bitmap original, ConvultionMatrix convultionMatrix)
        {
            ConvultionMatrix m = convultionMatrix;
            BitmapData bmData = original.LockBits(new Rectangle(0, 0, original.Width, original.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            // Both pointers advance by the target's stride, so original must have the target's
            // width and at least its height.
            int stride = bitmapData.Stride;

            unsafe
            {
                byte* p = (byte*)(void*)bitmapData.Scan0;
                byte* pSrc = (byte*)(void*)bmData.Scan0;

                // The inner loop moves both pointers by (Width - 2) * 3 bytes, and adding nOffset
                // brings them to the start of the next row. With width 5 and stride 16, the loop
                // moves 9 bytes and nOffset is 7.
                int nOffset = stride - (processedBitmap.Width - 2) * 3;
                int nWidth = processedBitmap.Width - 2;
                int nHeight = processedBitmap.Height - 2;
                int stride2 = stride * 2;
                float nPixel;

                // x counts window rows and y counts window columns, and pSrc always points at the
                // current window's top-left byte.
                for (int x = 0; x < nHeight; ++x)
                {
                    for (int y = 0; y < nWidth; ++y)
                    {
                        // Byte offsets 2, 5 and 8 address the same channel of the three pixels in
                        // a window row, and adding stride and stride2 reaches the middle and
                        // bottom rows. The two sums below use offsets 1, 4, 7 and 0, 3, 6 for the
                        // other channels.
                        nPixel = ((pSrc[2] * m.TopLeft) + (pSrc[5] * m.TopMid) + (pSrc[8] * m.TopRight) +
                                   (pSrc[2 + stride] * m.MidLeft) + (pSrc[5 + stride] * m.Pixel) + (pSrc[8 + stride] * m.MidRight) +
                                   (pSrc[2 + stride2] * m.BottomLeft) + (pSrc[5 + stride2] * m.BottomMid) + (pSrc[8 + stride2] * m.BottomRight)) / m.Factor + m.Offset;

                        // A flat area of 100 gives 5*100 - 4*100 = 100 under MatrixSharpen and 0
                        // under MatrixEdge. Under MatrixEdge, a pixel of 100 surrounded by 90
                        // gives 800 - 720 = 80.
                        if (nPixel < 0) nPixel = 0;
                        if (nPixel > 255) nPixel = 255;

                        // p + stride + 3 is the window's centre pixel, so each result lands one
                        // row down and one column right of the window's top-left corner.
                        p[5 + stride] = (byte)nPixel;

                        nPixel = ((pSrc[1] * m.TopLeft) + (pSrc[4] * m.TopMid) + (pSrc[7] * m.TopRight) +
                                       (pSrc[1 + stride] * m.MidLeft) + (pSrc[4 + stride] * m.Pixel) + (pSrc[7 + stride] * m.MidRight) +
                                       (pSrc[1 + stride2] * m.BottomLeft) + (pSrc[4 + stride2] * m.BottomMid) + (pSrc[7 + stride2] * m.BottomRight)) / m.Factor + m.Offset;

                        if (nPixel < 0) nPixel = 0;
                        if (nPixel > 255) nPixel = 255;

                        p[4 + stride] = (byte)nPixel;

                        nPixel = ((pSrc[0] * m.TopLeft) + (pSrc[3] * m.TopMid) + (pSrc[6] * m.TopRight) +
                                       (pSrc[0 + stride] * m.MidLeft) + (pSrc[3 + stride] * m.Pixel) + (pSrc[6 + stride] * m.MidRight) +
                                       (pSrc[0 + stride2] * m.BottomLeft) + (pSrc[3 + stride2] * m.BottomMid) + (pSrc[6 + stride2] * m.BottomRight)) / m.Factor + m.Offset;

                        if (nPixel < 0) nPixel = 0;
                        if (nPixel > 255) nPixel = 255;

                        p[3 + stride] = (byte)nPixel;
                        p += 3;
                        pSrc += 3;

                    }
                    p += nOffset;
                    pSrc += nOffset;

                }
            }

            original.UnlockBits(bmData);
        }


        /// <summary>
        /// Scales every channel of original by ratio and writes it into the target. Ratios above 1
        /// use the clamped loop: at 1.5, 100 becomes 150 and 200 becomes 255. For a non-negative
        /// ratio up to 1 the product cannot exceed 255, so the second loop casts without a check,
        /// and at 0.5, 201 becomes 100.
        /// </summary>
        public void Midtone(Bitmap original, float ratio)
        {
            BitmapData bitmapOriginalData = LockBitsRGB(original);
            Pixel* pixel = (Pixel*)start;
            Pixel* pixelOriginal = (Pixel*)(void*)bitmapOriginalData.Scan0;
            if (ratio > 1)
                while (pixel < end)
                {
                    Pixel* nextLine = pixel + processedBitmap.Width;
                    while (pixel < nextLine)
                    {
                        // When ratio is above 1, a product past 255 sets the channel to 255.
                        pixel->Red = ratio * pixelOriginal->Red > 255 ? (byte)255 : (byte)(ratio * pixelOriginal->Red);
                        pixel->Green = ratio * pixelOriginal->Green > 255 ? (byte)255 : (byte)(ratio * pixelOriginal->Green);
                        pixel->Blue = ratio * pixelOriginal->Blue > 255 ? (byte)255 : (byte)(ratio * pixelOriginal->Blue);
                        ++pixel; ++pixelOriginal;
                    }
                    pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                    pixelOriginal = (Pixel*)(((byte*)pixelOriginal) + emptySpace);
                }
            else
                while (pixel < end)
                {
                    Pixel* nextLine = pixel + processedBitmap.Width;
                    while (pixel < nextLine)
                    {
                        pixel->Red = (byte)(ratio * pixelOriginal->Red);
                        pixel->Green = (byte)(ratio * pixelOriginal->Green);
                        pixel->Blue = (byte)(ratio * pixelOriginal->Blue);
                        ++pixel; ++pixelOriginal;
                    }
                    pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                    pixelOriginal = (Pixel*)(((byte*)pixelOriginal) + emptySpace);
                }
            original.UnlockBits(bitmapOriginalData);
        }

        /// <summary>
        /// In-place variant. It checks for overflow on every channel, whatever the ratio.
        /// </summary>
        public void Midtone(float ratio)
        {
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    // In-place version. As above, a product past 255 sets the channel to 255.
                    if (ratio * pixel->Red > 255)
                        pixel->Red = 255;
                    else
                        pixel->Red = (byte)(ratio * pixel->Red);
                    if (ratio * pixel->Green > 255)
                        pixel->Green = 255;
                    else
                        pixel->Green = (byte)(ratio * pixel->Green);
                    if (ratio * pixel->Blue > 255)
                        pixel->Blue = 255;
                    else
                        pixel->Blue = (byte)(ratio * pixel->Blue);
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }

        /// <summary>
        /// Keeps only each pixel's strongest channel and zeroes the other two. Ties follow the
        /// comparison order: when Red equals Green and both exceed Blue, Green is kept; when all
        /// three are equal, Blue is kept, so (100, 100, 100) becomes (0, 0, 100).
        /// </summary>
        public void MyFilter()
        {
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    if (pixel->Red > pixel->Green)
                        if (pixel->Red > pixel->Blue)
                            pixel->Green = pixel->Blue = 0;
                        else
                            pixel->Red = pixel->Green = 0;
                    else if (pixel->Green > pixel->Blue)
                        pixel->Red = pixel->Blue = 0;
                    else
                        pixel->Red = pixel->Green = 0;
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }

        /// <summary>
        /// Marks pixels white when they lie near the grey segment from (r1, r1, r1) to (r2, r2,
        /// r2), and black otherwise. A pixel passes when the sum of its distances to the two greys
        /// is less than the distance between them plus a slack of 10, which defines an ellipsoid
        /// around the segment. r1 and r2 in 0..255 keep every index inside vectorSqrt.
        /// </summary>
        public void KeepGrayRange(int r1, int r2)
        {
            // distanceMax - distance0 approximates the distance between the two greys: for r1 = 50
            // and r2 = 200 it is 346 - 86 = 260, so the limit is 270. When r1 exceeds r2, this
            // difference is negative and every pixel turns black.
            int distance0 = vectorSqrt[r1 * r1 + r1 * r1 + r1 * r1];
            int distanceMax = vectorSqrt[r2 * r2 + r2 * r2 + r2 * r2];

            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    int redDif = pixel->Red - (r1);
                    int greenDif = pixel->Green - (r1);
                    int blueDif = pixel->Blue - (r1);

                    int distance1 = vectorSqrt[redDif * redDif + greenDif * greenDif + blueDif * blueDif];

                    int redDifM = pixel->Red - (r2);
                    int greenDifM = pixel->Green - (r2);
                    int blueDifM = pixel->Blue - (r2);
                    int distance1M = vectorSqrt[redDifM * redDifM + greenDifM * greenDifM + blueDifM * blueDifM];

                    // For r1 = 50 and r2 = 200, grey (100, 100, 100) has distances 86 and 173,
                    // summing to 259 < 270, so it turns white. (100, 100, 0) has 86 and 244,
                    // summing to 330, so it turns black.
                    if (!(distance1 + distance1M < distanceMax - distance0 + 10))
                        pixel->Blue = pixel->Green = pixel->Red = 0;
                    else
                        pixel->Blue = pixel->Green = pixel->Red = 255;
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }
        /// <summary>
        /// Blends each pixel of original with the mean of its up, down, left and right neighbours,
        /// weighting the pixel 1 to the mean's 3, and writes the result into the target. A pixel of
        /// 100 with four neighbours of 200 gives (100 + 200 * 3) / 4 = 175. original must be the
        /// target's size, since both are addressed with the target's width and padding.
        /// </summary>
        public void BogSoftBlurr(Bitmap original)
        {
            BitmapData bmData = original.LockBits(new Rectangle(0, 0, original.Width, original.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            unsafe
            {
                byte* p = (byte*)(void*)bitmapData.Scan0;
                byte* pSrc = (byte*)(void*)bmData.Scan0;
                int nWidth = processedBitmap.Width;
                int nHeight = processedBitmap.Height;

                for (int line = 0; line < nHeight; ++line)
                {
                    for (int column = 0; column < nWidth; ++column)
                    {
                        float nRedValue = 0;
                        float nGreenValue = 0;
                        float nBlueValue = 0;
                        int weight = 0;

                        Pixel* pixel;
                        // A neighbour is added only when it lies inside the image, and weight
                        // counts how many were added, so a corner pixel averages two neighbours
                        // and an edge pixel three.
                        if (line > 0)
                        {
                            pixel = GetPixel(pSrc, line - 1, column);
                            nRedValue += pixel->Red;
                            nGreenValue += pixel->Green;
                            nBlueValue += pixel->Blue;
                            weight++;
                        }
                        if (line < nHeight - 1)
                        {
                            pixel = GetPixel(pSrc, line + 1, column);
                            nRedValue += pixel->Red;
                            nGreenValue += pixel->Green;
                            nBlueValue += pixel->Blue;
                            weight++;
                        }
                        if (column > 0)
                        {
                            pixel = GetPixel(pSrc, line, column - 1);
                            nRedValue += pixel->Red;
                            nGreenValue += pixel->Green;
                            nBlueValue += pixel->Blue;
                            weight++;
                        }
                        if (column < nWidth - 1)
                        {
                            pixel = GetPixel(pSrc, line, column + 1);
                            nRedValue += pixel->Red;
                            nGreenValue += pixel->Green;
                            nBlueValue += pixel->Blue;
                            weight++;
                        }

                        Pixel* pixelOriginal = GetPixel(pSrc, line, column);
                        // nRedValue / weight * 3 evaluates left to right as (sum / weight) * 3.
                        nRedValue = (pixelOriginal->Red + nRedValue / weight * 3) / 4;
                        nGreenValue = (pixelOriginal->Green + nGreenValue / weight * 3) / 4;
                        nBlueValue = (pixelOriginal->Blue + nBlueValue / weight * 3) / 4;
                        nRedValue = nRedValue > 255 ? 255 : nRedValue;
                        nGreenValue = nGreenValue > 255 ? 255 : nGreenValue;
                        nBlueValue = nBlueValue > 255 ? 255 : nBlueValue;
                        pixel = GetPixel(p, line, column);
                        pixel->Red = (byte)(nRedValue);
                        pixel->Green = (byte)(nGreenValue);
                        pixel->Blue = (byte)(nBlueValue);
                    }
                }
            }
            original.UnlockBits(bmData);
        }

        /// <summary>
        /// Labels the white regions for the grey range r1..r2. KeepGrayRange turns the target black
        /// and white, the outer ring is blackened, and each remaining white pixel met in scan order
        /// seeds a flood fill that paints its 8-connected region in a new colour. Returns one Blob
        /// per region, carrying its paint colour, in the order each region's first pixel was met,
        /// scanning rows top to bottom. The target is left showing the coloured regions on black.
        /// </summary>
        public List<Blob> GetBlobs(int r1, int r2)
        {
            KeepGrayRange(r1, r2);
            // Blackening the first and last rows and columns means the fill never queues a border
            // pixel, so it never looks at neighbours outside the buffer.
            for (int column = 0; column < processedBitmap.Width; ++column)
            {
                Pixel* pixel = GetPixel(start, 0, column);
                pixel->Blue = pixel->Green = pixel->Red = 0;
                pixel = GetPixel(start, processedBitmap.Height - 1, column);
                pixel->Blue = pixel->Green = pixel->Red = 0;
            }

            for (int line = 0; line < processedBitmap.Height; ++line)
            {
                Pixel* pixel = GetPixel(start, line, 0);
                pixel->Blue = pixel->Green = pixel->Red = 0;
                pixel = GetPixel(start, line, processedBitmap.Width - 1);
                pixel->Blue = pixel->Green = pixel->Red = 0;
            }

            List<Blob> rez = new List<Blob>();
            // The colour search starts at KnownColor.Blue, and index is passed by reference so
            // each region gets the colour after the previous one.
            int index = (int)KnownColor.Blue;
            //extra pixels used to avoid out of bounds
            for (int line = 1; line < processedBitmap.Height - 1; line++)
                for (int column = 1; column < processedBitmap.Width - 1; column++)
                {
                    Pixel* pixel = GetPixel(start, line, column);
                    // Only pure white counts as unlabelled. Painted pixels take a colour that
                    // GetDifferentColor keeps from being white, so an already filled pixel is
                    // never seeded again.
                    if (pixel->Red == pixel->Green && pixel->Red == 255 && pixel->Green == 255 && pixel->Blue == 255)
                    {
                        Color c = GetDifferentColor(ref index);
                        pixel->Red = c.R;
                        pixel->Green = c.G;
                        pixel->Blue = c.B;
                        // 765 is the channel sum of white, the value CalculateBlob matches when
                        // deciding which neighbours belong to the region.
                        Blob blob = CalculateBlob(line, column, 765);
                        blob.FinalizeAdjust();
                        blob.BlobColor = c;
                        rez.Add(blob);
                    }
                }
            return rez;
        }

        /// <summary>
        /// Breadth-first fill from (i, j), where each Point's X is the line and Y the column. For
        /// each dequeued point, every one of its eight neighbours whose channel sum equals sum is
        /// recoloured to the seed pixel's colour and appended to the queue, and the point is passed
        /// to the Blob through CountPoint. Recolouring at enqueue time keeps a pixel from being
        /// queued twice, provided the seed colour's sum differs from sum.
        /// </summary>
        private Blob CalculateBlob(int i, int j, int sum)
        {
            Blob ans = new Blob(i, j);
            Pixel* start1 = GetPixel(start, i, j);
            // Used as a first-in, first-out queue: AddLast enqueues, and RemoveFirst dequeues once
            // a point's neighbours have been handled.
            LinkedList<Point> points = new LinkedList<Point>();
            points.AddFirst(new Point(i, j));
            while (points.Count > 0)
            {
                Point ps = points.First.Value;
                ans.CountPoint(ps.X, ps.Y);
                Pixel* pixel;

                // The upper row is examined only when one exists. Column bounds are checked
                // against the locked width, row bounds against the locked height.
                if (ps.X > 0)
                {
                    // The pointer for column Y - 1 is formed before the check, but it is only read
                    // when Y - 1 >= 0.
                    pixel = GetPixel(start, ps.X - 1, ps.Y - 1);
                    //Don't allow out or range
                    if (ps.Y - 1 >= 0 && pixel->Red + pixel->Green + pixel->Blue == sum)
                    {
                        //Calculate this one
                        pixel->Red = start1->Red;
                        pixel->Green = start1->Green;
                        pixel->Blue = start1->Blue;
                        points.AddLast(new Point(ps.X - 1, ps.Y - 1));
                    }
                    // Stepping one Pixel moves to the next column in the same row, here the pixel
                    // straight above the current one.
                    pixel += 1;

                    if (pixel->Red + pixel->Green + pixel->Blue == sum)
                    {
                        //Calculate this one
                        pixel->Red = start1->Red;
                        pixel->Green = start1->Green;
                        pixel->Blue = start1->Blue;
                        points.AddLast(new Point(ps.X - 1, ps.Y));
                    }
                    pixel += 1;
                    if (ps.Y + 1 < bitmapData.Width && pixel->Red + pixel->Green + pixel->Blue == sum)
                    {
                        //Calculate this one
                        pixel->Red = start1->Red;
                        pixel->Green = start1->Green;
                        pixel->Blue = start1->Blue;
                        points.AddLast(new Point(ps.X - 1, ps.Y + 1));
                    }
                }

                // Same-line neighbours: this is the left one, and the += 2 below skips over the
                // current pixel to reach the right one.
                pixel = GetPixel(start, ps.X, ps.Y - 1);
                //Don't allow out or range
                if (ps.Y - 1 >= 0 && pixel->Red + pixel->Green + pixel->Blue == sum)
                {
                    //Calculate this one
                    pixel->Red = start1->Red;
                    pixel->Green = start1->Green;
                    pixel->Blue = start1->Blue;
                    points.AddLast(new Point(ps.X, ps.Y - 1));
                }
                pixel += 2;
                if (ps.Y + 1 < bitmapData.Width && pixel->Red + pixel->Green + pixel->Blue == sum)
                {
                    //Calculate this one
                    pixel->Red = start1->Red;
                    pixel->Green = start1->Green;
                    pixel->Blue = start1->Blue;
                    points.AddLast(new Point(ps.X, ps.Y + 1));
                }

                // The lower row mirrors the upper one, guarded by the height instead.
                if (ps.X + 1 < bitmapData.Height)
                {
                    pixel = GetPixel(start, ps.X + 1, ps.Y - 1);
                    //Don't allow out or range
                    if (ps.Y - 1 >= 0 && pixel->Red + pixel->Green + pixel->Blue == sum)
                    {
                        //Calculate this one
                        pixel->Red = start1->Red;
                        pixel->Green = start1->Green;
                        pixel->Blue = start1->Blue;
                        points.AddLast(new Point(ps.X + 1, ps.Y - 1));
                    }
                    pixel += 1;

                    if (pixel->Red + pixel->Green + pixel->Blue == sum)
                    {
                        //Calculate this one
                        pixel->Red = start1->Red;
                        pixel->Green = start1->Green;
                        pixel->Blue = start1->Blue;
                        points.AddLast(new Point(ps.X + 1, ps.Y));
                    }
                    pixel += 1;
                    if (ps.Y + 1 < bitmapData.Width && pixel->Red + pixel->Green + pixel->Blue == sum)
                    {
                        //Calculate this one
                        pixel->Red = start1->Red;
                        pixel->Green = start1->Green;
                        pixel->Blue = start1->Blue;
                        points.AddLast(new Point(ps.X + 1, ps.Y + 1));
                    }
                }

                points.RemoveFirst();
            }
            return ans;
        }

        /// <summary>
        /// Picks the blob with the largest bounding-box area, Bounds.Width * Bounds.Height, rather
        /// than the largest pixel count. On equal areas the earlier blob wins, and null or empty
        /// input returns null.
        /// </summary>
        public Blob GetBiggestBlob(List<Blob> blobs)
        {
            if (blobs == null || blobs.Count == 0)
                return null;
            else
            {
                Blob max = blobs[0];
                for (int i = 1; i < blobs.Count; i++)
                    if (blobs[i].Bounds.Width * blobs[i].Bounds.Height > max.Bounds.Width * max.Bounds.Height)
                        max = blobs[i];
                return max;
            }
        }
        /// <summary>
        /// Steps through KnownColor values from index, wrapping to 0 after MenuHighlight. It skips
        /// colours whose RGB is pure black or pure white, because those mark background and
        /// unlabelled pixels. If FromKnownColor throws, Red is used for that step.
        /// </summary>
        private Color GetDifferentColor(ref int index)
        {
            Color rez;
            while (true)
            {
                rez = Color.Red;
                try
                {
                    rez = Color.FromKnownColor((KnownColor)index);
                }
                catch { }
                finally
                {
                    ++index;
                    if (index > (int)KnownColor.MenuHighlight)
                        index = 0;
                }
                if ((rez.R == 0 && rez.G == 0 && rez.B == 0) || (rez.R == 255 && rez.G == 255 && rez.B == 255))
                    continue;
                else break;
            }
            return rez;
        }

        /// <summary>
        /// Turns pixels of exactly the blob's colour white and all others black. Any other region
        /// painted the same colour, which can happen once the colour search wraps, is kept as well.
        /// </summary>
        public void KeepBlob(Blob blob)
        {
            Color blobColor = blob.BlobColor;
            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    if (pixel->Red == blobColor.R && pixel->Green == blobColor.G && pixel->Blue == blobColor.B)
                        pixel->Blue = pixel->Green = pixel->Red = 255;
                    else
                        pixel->Blue = pixel->Green = pixel->Red = 0;
                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }
        /// <summary>
        /// Fills holes in a kept region. It expects the black-and-white image KeepBlob leaves, with
        /// the black outer ring from GetBlobs. Setting the red of pixel (0, 0) to 128 and flooding
        /// every sum-0 pixel connected to it paints the outside background (128, 0, 0). Black
        /// pixels still at red 0 afterwards are enclosed holes, so they become white; the red-128
        /// background returns to black, and white stays white.
        /// </summary>
        public void FillKeepedBlob(Blob blob)
        {
            // Raising the corner's sum from 0 to 128 keeps the fill from queuing its own seed
            // again, and the fill copies (128, 0, 0) onto every pixel it reaches.
            Pixel* pixelNew = GetPixel(start, 0, 0);
            pixelNew->Red = 128;
            CalculateBlob(0, 0, 0);

            Pixel* pixel = (Pixel*)start;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    // Red tells the three states apart: 0 for enclosed holes, 128 for the outside
                    // background, 255 for the region.
                    if (pixel->Red == 0)
                        pixel->Blue = pixel->Green = pixel->Red = 255;
                    else
                        if (pixel->Red != 255)
                        pixel->Blue = pixel->Green = pixel->Red = 0;

                    ++pixel;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
            }
        }
        /// <summary>
        /// Copies original's colours into every pure white target pixel and leaves all other pixels
        /// unchanged, for example restoring the real colours of a region that FillKeepedBlob left
        /// white. original must be the target's size.
        /// </summary>
        public void CopyWhereWhite(Bitmap original)
        {
            BitmapData bitmapOriginalData = LockBitsRGB(original);
            Pixel* pixel = (Pixel*)start;
            Pixel* pixelOriginal = (Pixel*)(void*)bitmapOriginalData.Scan0;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    if (pixel->Red == pixel->Green && pixel->Red == 255 && pixel->Green == 255 && pixel->Blue == 255)
                    {
                        //-> this is where blob is
                        pixel->Red = pixelOriginal->Red;
                        pixel->Green = pixelOriginal->Green;
                        pixel->Blue = pixelOriginal->Blue;
                    }//else, leave this color


                    ++pixel; ++pixelOriginal;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                pixelOriginal = (Pixel*)(((byte*)pixelOriginal) + emptySpace);
            }
            original.UnlockBits(bitmapOriginalData);
        }
        /// <summary>
        /// Pixels whose distance to oldBitmap is greater than maxAllowedDistance become white and
        /// are counted; the rest become black. If an exception occurs during the scan, the count
        /// reached so far is returned.
        /// </summary>
        public int CompareModify(Bitmap oldBitmap, int maxAllowedDistance)
        {
            int cnt = 0;
            BitmapData oldBitmapData = null;
            try
            {
                oldBitmapData = oldBitmap.LockBits(new Rectangle(Point.Empty, oldBitmap.Size), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                Pixel* pixel = (Pixel*)start;
                Pixel* pixelOld = (Pixel*)(void*)oldBitmapData.Scan0;
                while (pixel < end)
                {
                    Pixel* nextLine = pixel + processedBitmap.Width;
                    while (pixel < nextLine)
                    {
                        int red = pixel->Red - pixelOld->Red;
                        int green = pixel->Green - pixelOld->Green;
                        int blue = pixel->Blue - pixelOld->Blue;
                        int distance = vectorSqrt[red * red + green * green + blue * blue];
                        // The old pixel (10, 10, 10) and the new (13, 14, 10), for example, differ
                        // by 5, so a limit of 4 marks the pixel white and counts it, while a limit
                        // of 5 makes it black.
                        if (distance > maxAllowedDistance)
                        {
                            pixel->Blue = pixel->Green = pixel->Red = 255;
                            ++cnt;
                        }
                        else
                            pixel->Blue = pixel->Green = pixel->Red = 0;
                        ++pixel; ++pixelOld;
                    }
                    pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                    pixelOld = (Pixel*)(((byte*)pixelOld) + emptySpace);
                }
            }
            catch
            {

            }
            finally
            {
                // Runs whether or not the scan throws, so the lock on oldBitmap is released on
                // that path too.
                oldBitmap.UnlockBits(oldBitmapData);
            }
            return cnt;
        }

        /// <summary>
        /// Counts the pixels whose colour moved more than maxAllowedDistance from oldBitmap,
        /// without changing the target. oldBitmap must be the target's size.
        /// </summary>
        public int CompareForSum(Bitmap oldBitmap, int maxAllowedDistance)
        {
            int cnt = 0;
            BitmapData oldBitmapData = oldBitmap.LockBits(new Rectangle(Point.Empty, oldBitmap.Size), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            Pixel* pixel = (Pixel*)start;
            Pixel* pixelOld = (Pixel*)(void*)oldBitmapData.Scan0;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    int red = pixel->Red - pixelOld->Red;
                    int green = pixel->Green - pixelOld->Green;
                    int blue = pixel->Blue - pixelOld->Blue;
                    int distance = vectorSqrt[red * red + green * green + blue * blue];
                    // Counts only distances strictly greater than the limit, as CompareModify does.
                    if (distance > maxAllowedDistance)
                        ++cnt;
                    ++pixel; ++pixelOld;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                pixelOld = (Pixel*)(((byte*)pixelOld) + emptySpace);
            }
            oldBitmap.UnlockBits(oldBitmapData);
            return cnt;
        }

        /// <summary>
        /// Sums the integer colour distances over all pixels. Each pixel contributes between 0 and
        /// 441, the floor of sqrt(195075).
        /// </summary>
        public int CompareForSum(Bitmap oldBitmap)
        {
            int cnt = 0;
            BitmapData oldBitmapData = oldBitmap.LockBits(new Rectangle(Point.Empty, oldBitmap.Size), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            Pixel* pixel = (Pixel*)start;
            Pixel* pixelOld = (Pixel*)(void*)oldBitmapData.Scan0;
            while (pixel < end)
            {
                Pixel* nextLine = pixel + processedBitmap.Width;
                while (pixel < nextLine)
                {
                    int red = pixel->Red - pixelOld->Red;
                    int green = pixel->Green - pixelOld->Green;
                    int blue = pixel->Blue - pixelOld->Blue;
                    int distance = vectorSqrt[red * red + green * green + blue * blue];
                    cnt += distance;
                    ++pixel; ++pixelOld;
                }
                pixel = (Pixel*)(((byte*)pixel) + emptySpace);
                pixelOld = (Pixel*)(((byte*)pixelOld) + emptySpace);
            }
            oldBitmap.UnlockBits(oldBitmapData);
            return cnt;
        }
        /// <summary>
        /// Searches the target for an exact copy of bitmapToFind and returns the first match as
        /// Point(line, column), so X holds the row and Y the column. Point.Empty means no window
        /// matched. Start rows are tried top to bottom and, within a row, windows left to right. A
        /// cheap filter compares the channel sum of the template's top row with that of the
        /// window's top row, and the pixel-by-pixel comparison runs only when the two sums agree.
        /// </summary>
        public Point FindExactSubImage(Bitmap bitmapToFind)
        {
            BitmapData bitmapToFindData = bitmapToFind.LockBits(new Rectangle(Point.Empty, bitmapToFind.Size), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte* bitmapToFindStart = (byte*)(void*)bitmapToFindData.Scan0;
            int surface = 0;
            // Template padding computed from the template's own width, by the same rule as the
            // constructor.
            int tfEmptySpace = 4 - (3 * bitmapToFindData.Width) % 4;
            if (tfEmptySpace == 4) tfEmptySpace = 0;
            // surface is the channel sum of the template's first row only. For a two-pixel row of
            // (10, 20, 30) and (0, 0, 60), it is 120.
            for (int i = 0; i < bitmapToFind.Width; i++)
            {
                Pixel* pixel = GetPixel(bitmapToFindStart, 0, i, bitmapToFind.Width, tfEmptySpace);
                surface += pixel->Red + pixel->Green + pixel->Blue;
            }
            for (int line = 0; line < processedBitmap.Height - bitmapToFind.Height + 1; line++)
            {
                int differ = 0;
                int column = 0;
                // differ starts as the sum of this line's first Width pixels, the top row of the
                // leftmost window.
                for (column = 0; column < bitmapToFind.Width; column++)
                {
                    Pixel* pixel = GetPixel(start, line, column);
                    differ += pixel->Red + pixel->Green + pixel->Blue;
                }
                // After the loop, column is the template width. Subtracting one makes column the
                // rightmost column of the current window, which covers columns column - Width + 1
                // through column.
                column -= 1;

                while (true)
                {
                    // Equal sums do not prove a match: (0, 0, 60) and (20, 20, 20) sum alike. So
                    // every template row is compared exactly before returning.
                    if (differ == surface)
                    {
                        bool found = true;
                        //ScanLines                        
                        for (int l = 0; l < bitmapToFind.Height; l++)
                        {
                            bool found2 = true;
                            for (int c = 0; c < bitmapToFind.Width; c++)//Pixels
                            {
                                Pixel* pixel1 = GetPixel(bitmapToFindStart, l, c, bitmapToFind.Width, tfEmptySpace);
                                // column + 1 - Width is the window's left column, so template
                                // column c maps to target column left + c.
                                Pixel* pixel2 = GetPixel(start, line + l, column + 1 - bitmapToFind.Width + c);
                                if (pixel1->Red != pixel2->Red || pixel1->Green != pixel2->Green || pixel1->Blue != pixel2->Blue)
                                {
                                    found2 = false; break;
                                }//not the same;
                            }
                            if (!found2)
                            {
                                found = false;
                                break;
                            }
                        }
                        if (found)
                        {
                            bitmapToFind.UnlockBits(bitmapToFindData);
                            // Unlocks before returning, since this return skips the unlock at the
                            // end of the method.
                            return new Point(line, column + 1 - bitmapToFind.Width);
                        }
                    }
                    // Slides the window one column right: the new right column's sum is added and
                    // the sum of the column that drops out on the left is taken away. For example,
                    // with width 3 and column moving to 5, column 2 leaves and column 5 enters.
                    column += 1;

                    // Once the right column would pass the target's last column, the window cannot
                    // slide further, and the next line starts.
                    if (column < processedBitmap.Width)
                    {
                        Pixel* pixel1 = GetPixel(start, line, column - bitmapToFind.Width);
                        differ -= pixel1->Red + pixel1->Green + pixel1->Blue;
                        Pixel* pixel2 = GetPixel(start, line, column);
                        differ += pixel2->Red + pixel2->Green + pixel2->Blue;
                    }
                    else break;
                }
            }

            bitmapToFind.UnlockBits(bitmapToFindData);
            return Point.Empty;
        }

    }
}
