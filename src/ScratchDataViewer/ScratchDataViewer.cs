/*
 * Plots a scratch's normal load against position in millimetres and keeps a red marker line in
 * step with the image viewer. A mouse move over the graph is turned into millimetres and passed to
 * the image viewer, and SetLinePosition is the way back in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZedGraph;

namespace ScratchDataViewer
{
    /// <summary>
    /// Draws a scratch's normal load against position in mm, with a vertical line at the position
    /// that the image viewer's cursor points at.
    /// </summary>
    public partial class ScratchDataViewer : Form
    {
        /// <summary>
        /// Null until the caller sets it, and mouse moves are ignored until then.
        /// </summary>
        public VSA.ScratchImageViewer SIV;
        private LineObj line;

        public ScratchDataViewer(ScratchData data)
        {
            InitializeComponent();

            GraphPane pane = zedGraphControl.GraphPane;
            pane.Title.Text = "Normal Load";
            pane.XAxis.Title.Text = "Position (mm)";
            pane.YAxis.Title.Text = "Normal Load";

            PointPairList points = new PointPairList();
            for (int i = 0; i < data.NormalLoad.Length; i++)
            {
                // Position is index × Velocity / CaptureRate, so reading 9 at 300 mm/s and 10 a
                // second lies at 270 mm.
                points.Add(i * data.Velocity / data.CaptureRate, data.NormalLoad[i]);
            }
            pane.AddCurve("Normal Load", points, Color.Blue, SymbolType.None);

            line = new LineObj(Color.Red, 0, 0, 0, 1);
            // X is in axis units (mm), while Y runs from 0 to 1 as a fraction of the chart, so the
            // line always spans the full height.
            line.Location.CoordinateFrame = CoordType.XScaleYChartFraction;
            pane.GraphObjList.Add(line);

            // Rescales the axes to fit the curve that was just added.
            zedGraphControl.AxisChange();
            zedGraphControl.MouseMove += new MouseEventHandler(zedGraphControl_MouseMove);
        }

        public void SetLineElement(double XPosition) //in mm
        {
            // The marker is the first GraphObj, so GraphObjList[0] reaches it.
            line.Location.X = XPosition;
            zedGraphControl.Invalidate();
        }

        private void zedGraphControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (SIV != null)
            {
                double x, y;
                // Converts the pixel position to axis values, which makes x a position in mm.
                zedGraphControl.GraphPane.ReverseTransform(new PointF(e.X, e.Y), out x, out y);
                SIV.SetLinePosition(x);
            }
        }
    }
}
