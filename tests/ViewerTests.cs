/*
 * Checks the links between the image viewer and the data viewer, and the start marker menu. The
 * tests call the controls' protected On handlers by reflection and read the private lineposition
 * field. The numbers come from a 1200-pixel scratch at 300 dpi, so 300 pixels correspond to 25.4
 * mm.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using VSA;
using Xunit;

// Windows: run under Xvfb, one at a time.
public class ViewerTests
{
    static void Raise(Control control, string handler, EventArgs e)
    {
        // Invokes the protected OnX method, so the viewer runs its handler as if real input had
        // arrived.
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
    }

    static int LinePosition(ScratchImageViewer viewer)
    {
        return (int)typeof(ScratchImageViewer).GetField("lineposition", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewer);
    }

    static ScratchImageViewer Viewer()
    {
        Scratch scratch = new Scratch();
        scratch.Clear();
        scratch.processedImage = new Bitmap(1200, 159);
        scratch.preProcessedScratchRegion = new Bitmap(1200, 159);
        // Ten readings at 300 mm/s and 10 a second are 30 mm apart, so the last lies at 270 mm.
        scratch.scratchData.data.NormalLoad = new double[] { 1, 3, 2, 5, 4, 6, 5, 7, 6, 8 };
        scratch.scratchData.data.Velocity = 300;
        scratch.scratchData.data.CaptureRate = 10;

        ScratchImageViewer viewer = new ScratchImageViewer();
        viewer.displayScratch = scratch;
        viewer.targetScratch = scratch;
        viewer.ScratchImage.Image = scratch.processedImage;
        viewer.ScratchRawImage.Image = scratch.preProcessedScratchRegion;
        viewer.SDV = new ScratchDataViewer.ScratchDataViewer(scratch.scratchData.data);
        viewer.SDV.SIV = viewer;
        viewer.Show();
        viewer.SDV.Show();
        return viewer;
    }

    [Fact]
    public void ImageViewersLineIsSentToTheDataViewerInMillimetres()
    {
        ScratchImageViewer viewer = Viewer();
        Raise(viewer.ScratchImage, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 300, 20, 0));
        Assert.Equal(300, LinePosition(viewer));
        // 300 pixels at 300 dpi is 25.4 mm, read from the data viewer's marker line.
        Assert.Equal(25.4, viewer.SDV.zedGraphControl.GraphPane.GraphObjList[0].Location.X, 9);

        // The raw image moves the same line: 600 pixels give 50.8 mm.
        Raise(viewer.ScratchRawImage, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 600, 20, 0));
        Assert.Equal(50.8, viewer.SDV.zedGraphControl.GraphPane.GraphObjList[0].Location.X, 9);
        viewer.SDV.Close();
        viewer.Close();
    }

    [Fact]
    public void DataViewerDrawsTheLoadAgainstPositionAndMovesTheImageViewersLine()
    {
        ScratchImageViewer viewer = Viewer();
        ZedGraph.GraphPane pane = viewer.SDV.zedGraphControl.GraphPane;
        Assert.Equal(10, pane.CurveList[0].Points.Count);
        Assert.Equal(270, pane.CurveList[0].Points[9].X, 9);
        Assert.Equal(8, pane.CurveList[0].Points[9].Y);

        // Finds the pixel for 50.8 mm. After rounding to whole pixels and converting back, the
        // line lands within 2 pixels of 600.
        PointF at = pane.GeneralTransform(50.8, 4, ZedGraph.CoordType.AxisXYScale);
        Raise(viewer.SDV.zedGraphControl, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)Math.Round(at.X), (int)at.Y, 0));
        Assert.InRange(LinePosition(viewer), 598, 602);
        viewer.SDV.Close();
        viewer.Close();
    }

    [Fact]
    public void StartAnalysisMarkerIsSetByAClickAndCleared()
    {
        ScratchImageViewer viewer = Viewer();
        ToolStripMenuItem assist = (ToolStripMenuItem)viewer.MainMenuStrip.Items[1];
        // A click before the menu item arms the marker sets nothing.
        Raise(viewer.ScratchImage, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 80, 20, 0));
        Assert.False(viewer.displayMarker);
        Assert.Equal(0, viewer.targetScratch.StartAnalysisAt);

        assist.DropDownItems[0].PerformClick();
        Raise(viewer.ScratchImage, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 80, 20, 0));
        Assert.True(viewer.displayMarker);
        Assert.Equal(80, viewer.marker);
        Assert.Equal(80, viewer.targetScratch.StartAnalysisAt);

        // The second menu item hides the marker and resets StartAnalysisAt to 0.
        assist.DropDownItems[1].PerformClick();
        Assert.False(viewer.displayMarker);
        Assert.Equal(0, viewer.targetScratch.StartAnalysisAt);

        viewer.ScratchStartOffset = 2;
        assist.DropDownItems[0].PerformClick();
        Raise(viewer.ScratchImage, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 80, 20, 0));
        // With ScratchStartOffset 2, a click at 80 stores 57.
        Assert.Equal(80 - 23, viewer.targetScratch.StartAnalysisAt);

        // Escape closes the image viewer and also disposes the data viewer.
        Raise(viewer, "OnKeyPress", new KeyPressEventArgs((char)27));
        Assert.True(viewer.IsDisposed);
        Assert.True(viewer.SDV.IsDisposed);
    }
}
