/*
 * Shows a scratch's processed image above its raw region image and draws a vertical cursor line,
 * plus an optional marker, over both. Moving the mouse over either picture sets the cursor's pixel
 * x and repaints both. The matching millimetre position, less ScratchStartOffset, is passed to
 * SDV, and SetLinePosition does the reverse for positions coming back. The Assist menu arms a
 * one-shot click that records targetScratch's StartAnalysisAt, and the Save menu writes either
 * image to PNG.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace VSA
{
    public partial class ScratchImageViewer : Form
    {
        public ScratchDataViewer.ScratchDataViewer SDV;
        public Scratch displayScratch;
        private Pen linePen;
        private Pen markerPen;
        private int lineposition;
        public int marker;
        public bool displayMarker;
        public Scratch targetScratch;

        /// <summary>
        /// Whole millimetres from picture x zero to where both SDV positions and StartAnalysisAt
        /// are measured from.
        /// </summary>
        public int ScratchStartOffset = 0; //in mm
        public ScratchImageViewer()
        {
            linePen = new Pen(Color.White);
            linePen.Width = 1;
            markerPen = new Pen(Color.Violet);
            markerPen.Width = 1;
            displayMarker = false;
            marker = 0;

            InitializeComponent();

            this.KeyPress += new KeyPressEventHandler(ScratchImageViewer_KeyPress);
            ScratchImage.Paint += new PaintEventHandler(ScratchImage_Paint);
            ScratchImage.MouseMove += new MouseEventHandler(ScratchImage_MouseMove);
            ScratchRawImage.Paint += new PaintEventHandler(ScratchRawImage_Paint);
            ScratchRawImage.MouseMove += new MouseEventHandler(ScratchImage_MouseMove);
            ScratchImage.MouseClick += new MouseEventHandler(ScratchImage_MouseClick);
        }

        private void ScratchImage_MouseClick(object sender, MouseEventArgs e)
        {
            // This acts only while the Assist item is checked, then unchecks it so that one click
            // records one point. With ScratchStartOffset 5 the offset is 59 pixels (59.05
            // truncated), so a click at x = 200 stores 141, and a click left of the offset stores
            // a negative value.
            if (startAnalysisFromToolStripMenuItem.Checked)
            {
                startAnalysisFromToolStripMenuItem.Checked = false;
                linePen.Color = Color.White;
                marker = e.X;
                displayMarker = true;
                targetScratch.StartAnalysisAt = (e.X - targetScratch.ConvertMMtoPixels(ScratchStartOffset));
                // Raising Version makes the scratch serialize in a format whose reader loads
                // StartAnalysisAt.
                targetScratch.Version = Scratch.CurrentVersion;
            }
        }

        void ScratchImageViewer_KeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyPreview is on, so Escape reaches this handler even when a child control has
            // focus.
            if (e.KeyChar == (char)Keys.Escape)
            {
                this.Close();
                if (SDV != null)
                {
                    SDV.Close();
                }
            }
        }
        private void ScratchImage_MouseMove(object sender, MouseEventArgs e)
        {
            lineposition = e.X;
            ScratchImage.Refresh();

            if (SDV != null)
            {
                double currentPosition;
                // Example: x = 600 pixels is 50.8 mm, and with an offset of 5 the value passed on
                // is 45.8.
                currentPosition = displayScratch.ConvertPixelstoMM(lineposition);
                currentPosition -= ScratchStartOffset;
                SDV.SetLineElement(currentPosition);
            }
        }
        private void ImagePanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawLine(linePen, new Point(lineposition + 3, 0), new Point(lineposition + 3, ScratchImage.Height + 104));
            if (displayMarker)
            {
                g.DrawLine(markerPen, new Point(marker + 3, 0), new Point(marker + 3, ScratchImage.Height + 104));
            }
        }
        private void ScratchImage_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawLine(linePen, new Point(lineposition, 0), new Point(lineposition, ScratchImage.Height));
            if (displayMarker)
            {
                g.DrawLine(markerPen, new Point(marker, 0), new Point(marker, ScratchImage.Height));
            }
            // Repainting the processed picture also repaints the raw one, so one Refresh in the
            // mouse handler keeps both lines in step.
            if (sender == ScratchImage)
            {
                ScratchRawImage.Refresh();
            }
        }
        private void ScratchRawImage_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawLine(linePen, new Point(lineposition, 0), new Point(lineposition, ScratchImage.Height));
            if (sender == ScratchImage)
            {
                ScratchImage.Refresh();
            }
        }
        public void SetLinePosition(double XPosition) //this comes from the SDV!
        {
            if (displayScratch != null)
            {

                Console.WriteLine("SIV SSO: " + ScratchStartOffset.ToString() + " XPosition: " + XPosition.ToString()); 
                // Adding the offset back means 45.8 with offset 5 returns to 600 pixels. Results
                // at or below 0, or at or past the picture width, leave the cursor where it was,
                // though the picture still repaints.
                int position = displayScratch.ConvertMMtoPixels(ScratchStartOffset + XPosition);
                if (position > 0 && position < ScratchImage.Width)
                {
                    lineposition = position;
                }
                ScratchImage.Refresh();
            }
        }

        private void saveProcessedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = "Save Scratch Image As ...";
            dlg.Filter = "Processed Scratch Image (*.png)|*.png";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Saves displayScratch's stored processed image rather than the picture box's
                // image.
                displayScratch.processedImage.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
            }


        }
        private void saveScratchRegionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = "Save Scratch Image As ...";
            dlg.Filter = "Processed Scratch Image (*.png)|*.png";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                ScratchRawImage.Image.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        private void startAnalysisFromToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Arms the next click on the processed picture, and the cursor stays hot pink until
            // that click turns it white again.
            startAnalysisFromToolStripMenuItem.Checked = true;
            linePen.Color = Color.HotPink;
        }

        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Hides the marker and zeroes StartAnalysisAt, but marker keeps its old x.
            displayMarker = false;
            targetScratch.StartAnalysisAt = 0;
        }
    }
}
