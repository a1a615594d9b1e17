using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageProcessing
{
    /// <summary>
    /// This class represents discovered blob
    /// </summary>
    public class Blob
    {
        private Color color = Color.Empty;
        private int count = 0;
        private Point startAt = Point.Empty;
        /// <summary>
        /// X and Y start at int.MaxValue so the first counted point always becomes the minimum.
        /// Until FinalizeAdjust runs, Width and Height hold the largest x and y seen, not sizes.
        /// </summary>
        private Rectangle bounds =
            new Rectangle(int.MaxValue, int.MaxValue, 0, 0);

        /// <summary>
        /// Create blob from starting position
        /// </summary>
        /// <param name="x">A starting X coordinate</param>
        /// <param name="y">A starting Y coordinate</param>
        public Blob(int x, int y)
        {
            this.startAt = new Point(x, y);
        }

        /// <summary>
        /// Get blob's color
        /// </summary>
        public Color BlobColor
        {
            get { return this.color; }
            set { this.color = value; }
        }

        /// <summary>
        /// Number of points in blob
        /// </summary>
        public int Count
        {
            get { return this.count; }
            set { this.count = value; }
        }

        /// <summary>
        /// Blob bounding box
        /// </summary>
        public Rectangle Bounds
        {
            get { return this.bounds; }
            set { this.bounds = value; }
        }

        /// <summary>
        /// Add point [as number of points in the blob] and adjust
        /// blob bounds to include point at the row and column
        /// </summary>
        /// <param name="y">Row number</param>
        /// <param name="x">Column number</param>
        internal void CountPoint(int y, int x)
        {
            // Arguments come row first, then column.
            count++;
            if (x < this.bounds.X)
                this.bounds.X = x;
            if (x > this.bounds.Width)
                this.bounds.Width = x;
            if (y < this.bounds.Y)
                this.bounds.Y = y;
            if (y > this.bounds.Height)
                this.bounds.Height = y;
        }

        /// <summary>
        /// Adjust blob bounds
        /// </summary>
        internal void FinalizeAdjust()
        {
            // Call once, after all points are counted, to turn the maxima into extents. For
            // example, x from 10 to 20 gives width 10, and y from 5 to 9 gives height 4.
            this.bounds.Width = this.bounds.Width - this.bounds.X;
            this.bounds.Height = this.bounds.Height - this.bounds.Y;
        }
    }
}
