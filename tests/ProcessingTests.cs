/*
 * Exercises the image library through a Processing object wrapped around small 24-bit bitmaps.
 * Each test fills bitmaps, runs one or more jobs between building the Processing and calling
 * FinishProcessing, then reads pixels back with GetPixel. Copy variants read a separate source
 * bitmap and write into the wrapped one, while in-place variants read and write the wrapped image,
 * and most tests expect both to give the same pixel. The blob tests chain GetBlobs,
 * GetBiggestBlob, KeepBlob, FillKeepedBlob and CopyWhereWhite in the same order as the example
 * program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using ImageProcessing;
using Xunit;

/// <summary>
/// One test per job of the library, each on a bitmap whose width is not a multiple of 4, so
/// every row carries padding bytes, then the rules the jobs rest on.
/// </summary>
public class ProcessingTests
{
    /// <summary>
    /// Builds a bitmap of one colour with SetPixel, so no Processing is involved in the setup.
    /// </summary>
    private static Bitmap Filled(int width, int height, Color color)
    {
        // The explicit 24bppRgb format gives 3 bytes per pixel, so a 5-pixel row holds 15 bytes
        // and is padded to a 16-byte stride; the default Bitmap format would be 32-bit with no
        // padding.
        Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bitmap.SetPixel(x, y, color);
        return bitmap;
    }

    /// <summary>
    /// Pixels are asserted only after Run returns, that is after FinishProcessing, so every
    /// GetPixel read comes after the job has been finished.
    /// </summary>
    private static void Run(Bitmap bitmap, Action<Processing> job)
    {
        Processing processing = new Processing(bitmap);
        job(processing);
        processing.FinishProcessing();
    }

    /// <summary>
    /// Alpha is 255 here, and the asserts compare against these values rather than Color.White or
    /// Color.Black, because Color equality also compares known-colour state, not just ARGB.
    /// </summary>
    private static Color Rgb(int red, int green, int blue)
    {
        return Color.FromArgb(red, green, blue);
    }

    [Fact]
    public void NegativeInvertsAndCanSwapRedAndBlue()
    {
        Bitmap inPlace = Filled(5, 3, Rgb(10, 20, 30));
        Bitmap same = Filled(5, 3, Color.White), swapped = Filled(5, 3, Color.White);
        Run(inPlace, p => p.Negative());
        Run(same, p => p.Negative(Filled(5, 3, Rgb(10, 20, 30)), 0, 1, 2));
        Run(swapped, p => p.Negative(Filled(5, 3, Rgb(10, 20, 30)), 2, 1, 0));
        // Inverting gives 255 - 10 = 245, 255 - 20 = 235 and 255 - 30 = 225; the channel order 2,
        // 1, 0 in the third call writes them reversed.
        Assert.Equal(Rgb(245, 235, 225), inPlace.GetPixel(4, 2));
        Assert.Equal(Rgb(245, 235, 225), same.GetPixel(4, 2));
        Assert.Equal(Rgb(225, 235, 245), swapped.GetPixel(4, 2));
    }

    [Fact]
    public void MakeGrayAveragesAndTheKeepVariantsKeepOneChannel()
    {
        Bitmap gray = Filled(5, 3, Rgb(30, 60, 90));
        Bitmap red = Filled(5, 3, Rgb(200, 10, 30)), green = Filled(5, 3, Rgb(10, 200, 30)), blue = Filled(5, 3, Rgb(10, 30, 200));
        Run(gray, p => p.MakeGray());
        Run(red, p => p.MakeGrayKeepRed());
        Run(green, p => p.MakeGrayKeepGreen());
        Run(blue, p => p.MakeGrayKeepBlue());
        // (30 + 60 + 90) / 3 = 60 for every channel. In the keep variants the kept channel stays
        // and the other two become 20, the mean of those two, for example (10 + 30) / 2.
        Assert.Equal(Rgb(60, 60, 60), gray.GetPixel(4, 2));
        Assert.Equal(Rgb(200, 20, 20), red.GetPixel(4, 2));
        Assert.Equal(Rgb(20, 200, 20), green.GetPixel(4, 2));
        Assert.Equal(Rgb(20, 20, 200), blue.GetPixel(4, 2));
    }

    [Fact]
    public void EdgeDetectionBlackensFlatAreasAndKeepsEdges()
    {
        Bitmap bitmap = Filled(5, 3, Rgb(100, 100, 100));
        for (int y = 0; y < 3; y++)
            bitmap.SetPixel(2, y, Rgb(200, 200, 200));
        Run(bitmap, p => p.EdgeDetection(50));
        // Each pixel whose right-hand neighbour differs by more than 50 keeps its colour and flat
        // ones turn black; the last column and the bottom row are expected unchanged.
        Color[] expected = { Rgb(0, 0, 0), Rgb(100, 100, 100), Rgb(200, 200, 200), Rgb(0, 0, 0), Rgb(100, 100, 100) };
        for (int x = 0; x < 5; x++)
        {
            Assert.Equal(expected[x], bitmap.GetPixel(x, 1));
            Assert.Equal(x == 2 ? Rgb(200, 200, 200) : Rgb(100, 100, 100), bitmap.GetPixel(x, 2));
        }
    }

    [Fact]
    public void ColorDetectionMasksOrBlackensFarColours()
    {
        Bitmap original = Filled(5, 3, Rgb(0, 0, 250));
        original.SetPixel(1, 1, Rgb(250, 0, 0));
        Bitmap mask = Filled(5, 3, Rgb(7, 7, 7)), inPlace = (Bitmap)original.Clone();
        Run(mask, p => p.ColorDetection(original, 5, Rgb(255, 0, 0)));
        Run(inPlace, p => p.ColorDetection(5, Rgb(255, 0, 0)));
        // The mask starts at 7,7,7 so that white and black here prove every pixel was written.
        // (250,0,0) lies within distance 5 of pure red and is accepted, so the limit is inclusive.
        Assert.Equal(Rgb(255, 255, 255), mask.GetPixel(1, 1));
        Assert.Equal(Rgb(0, 0, 0), mask.GetPixel(4, 2));
        Assert.Equal(Rgb(250, 0, 0), inPlace.GetPixel(1, 1));
        Assert.Equal(Rgb(0, 0, 0), inPlace.GetPixel(4, 2));
    }

    [Fact]
    public void ContrastStretchesAroundTheMiddle()
    {
        Bitmap copied = Filled(5, 3, Color.White), inPlace = Filled(5, 3, Rgb(140, 0, 255));
        Run(copied, p => p.Contrast(Filled(5, 3, Rgb(140, 0, 255)), 60));
        Run(inPlace, p => p.Contrast(60));
        // 140 is expected to become 187 with contrast 60, while 0 and 255 stay at the ends of the
        // range.
        Assert.Equal(Rgb(187, 0, 255), copied.GetPixel(4, 2));
        Assert.Equal(Rgb(187, 0, 255), inPlace.GetPixel(4, 2));
    }

    [Fact]
    public void LightAddsAndClamps()
    {
        Bitmap copied = Filled(5, 3, Color.Black), inPlace = Filled(5, 3, Rgb(220, 100, 0));
        Run(copied, p => p.Light(Filled(5, 3, Rgb(220, 100, 0)), 305));
        Run(inPlace, p => p.Light(305));
        // The expected values match adding 305 - 255 = 50 to each channel and clamping: 220 + 50 =
        // 270 becomes 255, 100 becomes 150 and 0 becomes 50.
        Assert.Equal(Rgb(255, 150, 50), copied.GetPixel(4, 2));
        Assert.Equal(Rgb(255, 150, 50), inPlace.GetPixel(4, 2));
    }

    [Fact]
    public void BlendingAddsAPercentOfTheColour()
    {
        Bitmap copied = Filled(5, 3, Color.Black), inPlace = Filled(5, 3, Rgb(180, 10, 20));
        Run(copied, p => p.Blending(Filled(5, 3, Rgb(180, 10, 20)), 50, Rgb(200, 100, 0)));
        Run(inPlace, p => p.Blending(50, Rgb(200, 100, 0)));
        // Half of (200,100,0) is added: 180 + 100 clamps to 255, 10 + 50 = 60, and 20 + 0 stays
        // 20.
        Assert.Equal(Rgb(255, 60, 20), copied.GetPixel(4, 2));
        Assert.Equal(Rgb(255, 60, 20), inPlace.GetPixel(4, 2));
    }

    [Fact]
    public void MatrixConvulsionWritesTheInnerPixelsOnly()
    {
        Bitmap original = Filled(5, 4, Color.Black);
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 5; x++)
                original.SetPixel(x, y, Rgb(10 + 40 * x, 20 + 50 * y, 5 * x + y));
        Bitmap identity = Filled(5, 4, Color.Black);
        // The default matrix acts as identity; the border row and column are never written and
        // keep the destination's black.
        Run(identity, p => p.MatrixConvulsion(original, new Processing.ConvultionMatrix()));
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 5; x++)
                Assert.Equal(x > 0 && x < 4 && y > 0 && y < 3 ? original.GetPixel(x, y) : Rgb(0, 0, 0), identity.GetPixel(x, y));

        Bitmap dot = Filled(5, 5, Color.Black);
        dot.SetPixel(2, 2, Rgb(160, 80, 0));
        Bitmap gauss = Filled(5, 5, Color.Black);
        Run(gauss, p => p.MatrixConvulsion(dot, Processing.MatrixGauss));
        // Weights 4/16 at the centre, 2/16 beside it and 1/16 on the diagonal.
        Assert.Equal(Rgb(40, 20, 0), gauss.GetPixel(2, 2));
        // The side weight gives 160 * 2 / 16 = 20 and 80 * 2 / 16 = 10, and the diagonal gives 160
        // / 16 = 10 and 80 / 16 = 5.
        Assert.Equal(Rgb(20, 10, 0), gauss.GetPixel(1, 2));
        Assert.Equal(Rgb(10, 5, 0), gauss.GetPixel(3, 3));
    }

    [Fact]
    public void MidtoneScalesAndTurnsOverflowWhite()
    {
        Bitmap up = Filled(5, 3, Color.Black), down = Filled(5, 3, Color.Black);
        Bitmap upInPlace = Filled(5, 3, Rgb(100, 200, 0)), downInPlace = Filled(5, 3, Rgb(100, 200, 0));
        Run(up, p => p.Midtone(Filled(5, 3, Rgb(100, 200, 0)), 2));
        Run(down, p => p.Midtone(Filled(5, 3, Rgb(100, 200, 0)), 0.5f));
        Run(upInPlace, p => p.Midtone(2));
        Run(downInPlace, p => p.Midtone(0.5f));
        // 100 * 2 = 200, and 200 * 2 = 400 is past 255, so it turns white.
        Assert.Equal(Rgb(200, 255, 0), up.GetPixel(4, 2));
        Assert.Equal(Rgb(50, 100, 0), down.GetPixel(4, 2));
        Assert.Equal(Rgb(200, 255, 0), upInPlace.GetPixel(4, 2));
        Assert.Equal(Rgb(50, 100, 0), downInPlace.GetPixel(4, 2));
        // Above a ratio of 2 a product past 255 can wrap to a byte above the input: 3 * 150 = 450.
        Bitmap triple = Filled(5, 3, Color.Black), tripleInPlace = Filled(5, 3, Rgb(150, 50, 0));
        Run(triple, p => p.Midtone(Filled(5, 3, Rgb(150, 50, 0)), 3));
        Run(tripleInPlace, p => p.Midtone(3));
        // 450 kept as a byte would be 450 - 256 = 194, which is above the input of 150, yet the
        // expected channel is 255 in both variants.
        Assert.Equal(Rgb(255, 150, 0), triple.GetPixel(4, 2));
        Assert.Equal(Rgb(255, 150, 0), tripleInPlace.GetPixel(4, 2));
    }

    [Fact]
    public void MyFilterKeepsTheLargestChannelAndTiesGoToBlue()
    {
        Bitmap bitmap = Filled(5, 3, Rgb(200, 100, 50));
        bitmap.SetPixel(1, 0, Rgb(10, 100, 50));
        bitmap.SetPixel(2, 0, Rgb(100, 50, 100));
        Run(bitmap, p => p.MyFilter());
        // (200,100,50) keeps red alone, and (10,100,50) keeps green alone. For (100,50,100), red
        // and blue tie, and only blue survives.
        Assert.Equal(Rgb(200, 0, 0), bitmap.GetPixel(4, 2));
        Assert.Equal(Rgb(0, 100, 0), bitmap.GetPixel(1, 0));
        Assert.Equal(Rgb(0, 0, 100), bitmap.GetPixel(2, 0));
    }

    [Fact]
    public void KeepGrayRangeWhitensGreysInRangeOnly()
    {
        Bitmap bitmap = Filled(5, 3, Rgb(120, 120, 120));
        bitmap.SetPixel(1, 1, Rgb(255, 0, 0));
        Run(bitmap, p => p.KeepGrayRange(50, 200));
        Assert.Equal(Rgb(255, 255, 255), bitmap.GetPixel(4, 2));
        // The red pixel's channel mean is 85, inside 50 to 200, yet it is expected black, so only
        // pixels that are grey count.
        Assert.Equal(Rgb(0, 0, 0), bitmap.GetPixel(1, 1));
    }

    [Fact]
    public void BogSoftBlurrMixesEachPixelWithItsNeighbours()
    {
        Bitmap original = Filled(5, 3, Rgb(100, 100, 100));
        original.SetPixel(2, 1, Rgb(200, 0, 100));
        Bitmap bitmap = Filled(5, 3, Color.Black);
        Run(bitmap, p => p.BogSoftBlurr(original));
        // Centre: (200 + 3 * 100) / 4 = 125. Its left neighbour: (100 + 3 * 125) / 4 = 118.75.
        Assert.Equal(Rgb(125, 75, 100), bitmap.GetPixel(2, 1));
        // Green follows the same sums: (0 + 3 * 100) / 4 = 75 at the centre and (100 + 3 * 75) / 4
        // = 81.25, truncated to 81, to its left. Far from the odd pixel nothing changes.
        Assert.Equal(Rgb(118, 81, 100), bitmap.GetPixel(1, 1));
        Assert.Equal(Rgb(100, 100, 100), bitmap.GetPixel(4, 2));
    }

    [Fact]
    public void GetBlobsPaintsAndMeasuresEachRegion()
    {
        // A tall white block, 2 x 6, and a wide grey one, 6 x 3, whose middle row has two red pixels.
        Bitmap bitmap = Filled(11, 8, Color.Black);
        for (int y = 1; y <= 6; y++)
            for (int x = 1; x <= 2; x++)
                bitmap.SetPixel(x, y, Rgb(255, 255, 255));
        for (int y = 2; y <= 4; y++)
            for (int x = 4; x <= 9; x++)
                bitmap.SetPixel(x, y, Rgb(230, 230, 230));
        bitmap.SetPixel(6, 3, Rgb(200, 0, 0));
        bitmap.SetPixel(8, 3, Rgb(200, 0, 0));
        List<Blob> blobs = null;
        Blob biggest = null;
        Run(bitmap, p => biggest = p.GetBiggestBlob(blobs = p.GetBlobs(200, 255)));
        // The two red pixels fall outside the grey range, so they split nothing off but are cut
        // from the grey block's count: 6 * 3 - 2 = 16. The white block has 2 * 6 = 12.
        Assert.Equal(2, blobs.Count);
        Assert.Equal(12, blobs[0].Count);
        // Bounds hold the span from the first to the last pixel, not a pixel count: columns 1 to 2
        // give width 1 and rows 1 to 6 give height 5.
        Assert.Equal(new Rectangle(1, 1, 1, 5), blobs[0].Bounds);
        Assert.Equal(16, blobs[1].Count);
        Assert.Equal(new Rectangle(4, 2, 5, 2), blobs[1].Bounds);
        // The biggest blob is chosen by pixel count, 16 against 12, although the white block is
        // taller.
        Assert.Same(blobs[1], biggest);
        Assert.NotEqual(blobs[0].BlobColor.ToArgb(), blobs[1].BlobColor.ToArgb());
        Assert.Equal(blobs[0].BlobColor.ToArgb(), bitmap.GetPixel(2, 6).ToArgb());
        Assert.Equal(blobs[1].BlobColor.ToArgb(), bitmap.GetPixel(9, 4).ToArgb());
        // Each blob is painted in its own colour, and pixels outside the range end up black.
        Assert.Equal(Rgb(0, 0, 0), bitmap.GetPixel(6, 3));
    }

    [Fact]
    public void KeepBlobCutsTheBiggestBlobOutWithItsHoleFilled()
    {
        // A grey ring with a brown hole, and a single grey pixel apart from it.
        Bitmap bitmap = Filled(9, 7, Color.Black);
        for (int y = 1; y <= 5; y++)
            for (int x = 1; x <= 5; x++)
                bitmap.SetPixel(x, y, Rgb(230, 230, 230));
        bitmap.SetPixel(3, 3, Rgb(90, 40, 10));
        bitmap.SetPixel(7, 2, Rgb(230, 230, 230));
        // The clone is taken before Run because the jobs overwrite the bitmap, and CopyWhereWhite
        // needs the original colours back.
        Bitmap original = (Bitmap)bitmap.Clone();
        Run(bitmap, p =>
        {
            Blob ring = p.GetBiggestBlob(p.GetBlobs(200, 255));
            p.KeepBlob(ring);
            p.FillKeepedBlob(ring);
            p.CopyWhereWhite(original);
        });
        Assert.Equal(Rgb(230, 230, 230), bitmap.GetPixel(1, 1));
        // The brown hole lies outside the grey range, so only FillKeepedBlob puts it inside the
        // kept area, and CopyWhereWhite then restores its colour. The lone pixel belongs to the
        // smaller blob and stays black.
        Assert.Equal(Rgb(90, 40, 10), bitmap.GetPixel(3, 3));
        Assert.Equal(Rgb(0, 0, 0), bitmap.GetPixel(7, 2));
        Assert.Equal(Rgb(0, 0, 0), bitmap.GetPixel(0, 0));
    }

    [Fact]
    public void CompareCountsOnlyPixelsBeyondTheLimit()
    {
        Bitmap old = Filled(5, 3, Rgb(100, 100, 100));
        Bitmap bitmap = Filled(5, 3, Rgb(100, 100, 100));
        bitmap.SetPixel(0, 0, Rgb(103, 104, 100));
        bitmap.SetPixel(2, 1, Rgb(130, 140, 100));
        bitmap.SetPixel(4, 2, Rgb(100, 100, 106));
        int sum = 0, beyond = 0, modified = 0;
        // Both sums run before CompareModify because that call rewrites the bitmap the later reads
        // would compare.
        Run(bitmap, p =>
        {
            sum = p.CompareForSum(old);
            beyond = p.CompareForSum(old, 5);
            modified = p.CompareModify(old, 5);
        });
        // The expected distances match the Euclidean length of the channel differences: 3 and 4
        // give 5, 30 and 40 give 50, and 6 alone gives 6.
        Assert.Equal(5 + 50 + 6, sum);
        Assert.Equal(2, beyond);
        Assert.Equal(2, modified);
        // Its distance is exactly 5, which is not beyond the limit of 5, so it is counted neither
        // by the limited sum nor by the modify, and it turns black.
        Assert.Equal(Rgb(0, 0, 0), bitmap.GetPixel(0, 0));
        Assert.Equal(Rgb(255, 255, 255), bitmap.GetPixel(2, 1));
        Assert.Equal(Rgb(255, 255, 255), bitmap.GetPixel(4, 2));
        Assert.Equal(Rgb(0, 0, 0), bitmap.GetPixel(1, 1));
    }

    [Fact]
    public void FindExactSubImageGivesRowThenColumn()
    {
        Bitmap bitmap = Filled(7, 4, Color.Black);
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 7; x++)
                bitmap.SetPixel(x, y, Rgb(10 * x, 40 * y, 5));
        // The template is cut from column 3, row 2. With 7 pixels of 3 bytes each, a row is 21
        // bytes and is padded to 24.
        Bitmap template = bitmap.Clone(new Rectangle(3, 2, 2, 2), PixelFormat.Format24bppRgb);
        Point found = Point.Empty;
        Run(bitmap, p => found = p.FindExactSubImage(template));
        // X holds the row, 2, and Y holds the column, 3, the reverse of the usual Point order.
        Assert.Equal(new Point(2, 3), found);
    }

    [Fact]
    public void OutOfRangeArgumentsLeaveTheImageAsItWas()
    {
        Bitmap bitmap = Filled(5, 3, Rgb(140, 20, 30));
        Bitmap original = Filled(5, 3, Rgb(1, 2, 3));
        // Each call gets an out-of-range argument: contrast outside 0 to 160, light outside 0 to
        // 510, or a channel index outside 0 to 2. The copy variants would otherwise bring in the
        // 1,2,3 source.
        Run(bitmap, p =>
        {
            p.Contrast(161);
            p.Contrast(-1);
            p.Contrast(original, 161);
            p.Light(511);
            p.Light(-1);
            p.Light(original, 511);
            p.Negative(original, 3, 1, 0);
            p.Negative(original, 0, -1, 2);
        });
        Assert.Equal(Rgb(140, 20, 30), bitmap.GetPixel(4, 2));
    }

    [Fact]
    public void GetBiggestBlobGivesNullForNoBlobs()
    {
        Bitmap bitmap = Filled(5, 3, Color.Black);
        Run(bitmap, p =>
        {
            // The example program relies on this null to skip saving when no blob is found.
            Assert.Null(p.GetBiggestBlob(null));
            Assert.Null(p.GetBiggestBlob(new List<Blob>()));
        });
    }

    [Fact]
    public void FindExactSubImageGivesEmptyWhenOnlyTheRowSumMatches()
    {
        Bitmap bitmap = Filled(5, 3, Rgb(10, 20, 30));
        bitmap.SetPixel(1, 1, Rgb(30, 20, 10));
        // Same channel sum as the image's pixels, but nowhere the same colours.
        Bitmap template = Filled(2, 2, Rgb(20, 20, 20));
        // Starting from 9,9 shows that the result was written and is Point.Empty.
        Point found = new Point(9, 9);
        Run(bitmap, p => found = p.FindExactSubImage(template));
        Assert.Equal(Point.Empty, found);
    }
}
