/*
 * Checks Scratch defaults and deep copies, the mm-to-pixel conversions, length from data,
 * BinaryFormatter round trips with version defaults, and how ScratchProject adds, renames, finds
 * and removes scratches and loads and scales its image. Round trips go through a MemoryStream, and
 * a red pixel at (3, 4) marks an image so that copies and reloads can be checked.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ScratchDataViewer;
using VSA;
using Xunit;

public class ScratchTests
{
    /// <summary>
    /// Four readings and a marked pixel let a test see whether data and images were copied or
    /// shared.
    /// </summary>
    static Scratch NewScratch(string name)
    {
        Scratch scratch = new Scratch();
        scratch.Clear();
        scratch.scratchName = name;
        scratch.processedImage = new Bitmap(40, 10);
        scratch.processedImage.SetPixel(3, 4, Color.Red);
        scratch.preProcessedScratchRegion = new Bitmap(40, 10);
        scratch.scratchData.data.NormalLoad = new double[] { 1, 2, 3, 4 };
        return scratch;
    }

    static T SavedAndLoaded<T>(T graph)
    {
        BinaryFormatter formatter = new BinaryFormatter();
        MemoryStream stream = new MemoryStream();
        formatter.Serialize(stream, graph);
        // Rewinds the stream so Deserialize reads from the start.
        stream.Position = 0;
        return (T)formatter.Deserialize(stream);
    }

    [Fact]
    public void ClearSetsTheDefaultsAndCopyIsDeep()
    {
        Scratch scratch = NewScratch("a");
        scratch.StartAnalysisAt = 12;
        // Clear resets the name, images, settings and StartAnalysisAt, and leaves NormalLoad
        // empty.
        scratch.Clear();
        Assert.Equal("", scratch.scratchName);
        Assert.Null(scratch.processedImage);
        Assert.Equal(3, scratch.scratchData.continuityRadii);
        Assert.Equal(0.9, scratch.scratchData.continuityWeight);
        Assert.Equal(100, scratch.scratchData.rate);
        Assert.Equal(100, scratch.scratchData.velocity);
        Assert.Equal(0, scratch.StartAnalysisAt);
        Assert.Empty(scratch.scratchData.data.NormalLoad);

        Scratch other = NewScratch("b");
        other.StartAnalysisAt = 7;
        other.scratchData.tipWidth = 2.5;
        other.Gamma = 1.8;
        other.SinglePointNormalization = true;
        scratch.Copy(other);
        // other is changed after Copy; the asserts prove that scratch kept its own array and
        // bitmap.
        other.scratchData.data.NormalLoad[0] = 99;
        other.processedImage.SetPixel(3, 4, Color.Blue);
        Assert.Equal("b", scratch.scratchName);
        Assert.Equal(7, scratch.StartAnalysisAt);
        Assert.Equal(2.5, scratch.scratchData.tipWidth);
        Assert.Equal(1.8, scratch.Gamma);
        Assert.True(scratch.SinglePointNormalization);
        Assert.Equal(1, scratch.scratchData.data.NormalLoad[0]);
        Assert.Equal(Color.Red.ToArgb(), scratch.processedImage.GetPixel(3, 4).ToArgb());
    }

    [Fact]
    public void MillimetresAndPixelsConvertAt300Dpi()
    {
        Scratch scratch = new Scratch();
        // 25.4 mm is one inch, which is 300 pixels at 300 dpi.
        Assert.Equal(300, scratch.ConvertMMtoPixels(25.4));
        // The reverse conversion is compared to 9 decimal places.
        Assert.Equal(25.4, scratch.ConvertPixelstoMM(300), 9);
    }

    [Fact]
    public void RefreshWorksTheLengthOutAndTheScratchTakesItFromItsData()
    {
        Scratch scratch = NewScratch("a");
        ScratchData data = scratch.scratchData.data;
        data.NormalLoad = new double[200];
        data.CaptureRate = 50;
        data.Velocity = 10;
        data.Refresh();
        // 200 readings × 10 mm/s / 50 a second = 40 mm.
        Assert.Equal(40, data.Length, 9);

        // Length, rate and velocity are taken from the data into the scratch's settings.
        scratch.UpdateScratchFromData();
        Assert.Equal(40, scratch.scratchData.lengthmm, 9);
        Assert.Equal(50, scratch.scratchData.rate);
        Assert.Equal(10, scratch.scratchData.velocity);
    }

    [Fact]
    public void ScratchIsSavedAndLoadedWithItsImages()
    {
        Scratch scratch = NewScratch("a");
        scratch.Gamma = 1.8;
        scratch.StartAnalysisAt = 33;
        Scratch loaded = SavedAndLoaded(scratch);
        Assert.Equal("a", loaded.scratchName);
        Assert.Equal(1.8, loaded.Gamma);
        Assert.Equal(33, loaded.StartAnalysisAt);
        Assert.Equal(new double[] { 1, 2, 3, 4 }, loaded.scratchData.data.NormalLoad);
        Assert.Equal(Color.Red.ToArgb(), loaded.processedImage.GetPixel(3, 4).ToArgb());
        Assert.Equal(40, loaded.preProcessedScratchRegion.Width);
    }

    [Fact]
    public void OlderVersionsGetTheDefaults()
    {
        Scratch scratch = NewScratch("a");
        // A scratch saved as Version 1 loads with Gamma 2.2, no single-point normalization and
        // StartAnalysisAt 0, whatever values it held.
        scratch.Version = 1;
        scratch.Gamma = 1.8;
        scratch.SinglePointNormalization = true;
        scratch.StartAnalysisAt = 33;
        Scratch loaded = SavedAndLoaded(scratch);
        Assert.Equal(2.2, loaded.Gamma);
        Assert.False(loaded.SinglePointNormalization);
        Assert.Equal(0, loaded.StartAnalysisAt);

        // Builds a project's serialized form from older fields only, and calls the deserializing
        // constructor directly; the fields it lacks take their defaults.
        SerializationInfo info = new SerializationInfo(typeof(ScratchProject), new FormatterConverter());
        info.AddValue("srcImageLocation", "old.png");
        info.AddValue("srcImage", null);
        info.AddValue("scratchDefaults", new ScratchInfo());
        info.AddValue("scratches", new List<Scratch>());
        info.AddValue("Red", new Rectangle());
        info.AddValue("Green", new Rectangle());
        info.AddValue("Blue", new Rectangle());
        ScratchProject project = new ScratchProject(info, new StreamingContext());
        Assert.Equal("old.png", project.srcImageLocation);
        Assert.Equal(2.2, project.Gamma);
        Assert.Equal(0.0, project.MeanNormalLoad);
    }

    [Fact]
    public void ProjectKeepsOneScratchAName()
    {
        ScratchProject project = new ScratchProject(null);
        Scratch a = NewScratch("a");
        Assert.True(project.addScratch(a));
        // Names are unique: the same scratch, or another with its name, is refused.
        Assert.False(project.addScratch(a));
        Assert.False(project.addScratch(NewScratch("a")));
        Assert.True(project.addScratch(NewScratch("b")));
        Assert.Equal(1, project.findScratch("b"));
        Assert.Equal(-1, project.findScratch("c"));

        Scratch renamed = NewScratch("a2");
        // The update goes into the existing instance, which is now renamed "a2".
        project.updateScratch(renamed, "a");
        Assert.Same(a, project.scratches[0]);
        Assert.Equal("a2", a.scratchName);
        // A name that is not found adds the scratch at the end.
        project.updateScratch(NewScratch("c"), "missing");
        Assert.Equal(2, project.findScratch("c"));
        Assert.NotSame(renamed, project.scratches[0]);

        Assert.True(project.removeScratch("b"));
        Assert.False(project.removeScratch("b"));
        // Removal keeps the order of the others.
        Assert.Equal(new[] { "a2", "c" }, project.scratches.ConvertAll(s => s.scratchName));
    }

    [Fact]
    public void ProjectImageIsLoadedAndScaled()
    {
        string file = Path.Combine(Path.GetTempPath(), "scratch-project-image.png");
        new Bitmap(100, 50).Save(file, System.Drawing.Imaging.ImageFormat.Png);
        ScratchProject project = new ScratchProject(null);
        project.updateSrcImage(file);
        Assert.Equal(file, project.srcImageLocation);
        Assert.Equal(100, project.srcImage.Width);

        // With this scale pair, ScaleImage doubles the 100×50 image to 200×100.
        project.Scale = new KeyValuePair<Point, Point>(new Point(10, 10), new Point(10, 128));
        project.ScaleImage();
        Assert.Equal(200, project.srcImage.Width);
        Assert.Equal(100, project.srcImage.Height);

        // A missing file clears both the image and its location.
        project.updateSrcImage(file + ".missing");
        Assert.Null(project.srcImage);
        Assert.Null(project.srcImageLocation);
    }

    [Fact]
    public void ProjectIsSavedAndLoadedAndItsScratchesRefreshed()
    {
        ScratchProject project = new ScratchProject(null);
        project.srcImage = new Bitmap(30, 20);
        project.Gamma = 1.5;
        project.addScratch(NewScratch("a"));
        ScratchProject loaded = SavedAndLoaded(project);
        Assert.Equal(1.5, loaded.Gamma);
        Assert.Equal(30, loaded.srcImage.Width);
        Assert.Equal(Color.Red.ToArgb(), loaded.scratches[0].processedImage.GetPixel(3, 4).ToArgb());

        loaded.RefreshScratches();
        // After the round trip Length is zero until RefreshScratches works it out: 4 readings ×
        // 100 / 100 = 4 mm.
        Assert.Equal(4.0, loaded.scratches[0].scratchData.data.Length, 9);
    }
}
