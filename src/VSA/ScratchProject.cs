/*
 * Holds a project's source image, default scratch settings, list of scratches, three rectangles, a
 * scale point pair and summary statistics, and stores them through versioned ISerializable code.
 * Scratches are identified by scratchName: findScratch locates one, addScratch refuses a
 * duplicate, and updateScratch and removeScratch both go through findScratch. updateSrcImage owns
 * the source bitmap's lifetime, and ScaleImage resizes that bitmap from the Scale points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace VSA
{
    [Serializable]
    public class ScratchProject : ISerializable
    {
        public string srcImageLocation;
        public Bitmap srcImage;
        public ScratchInfo scratchDefaults;
        public List<Scratch> scratches;
        public Rectangle Red;
        public Rectangle Green;
        public Rectangle Blue;
        public KeyValuePair<Point, Point> Scale;

        public double MeanStart;
        public double StartStandardDeviation;
        public double MeanNormalLoad;
        public double NormalLoadStandardDeviation;
        /// <summary>
        /// Forced to 3 on save; only the deserializing constructor sets any other value.
        /// </summary>
        private int Version = 3;
        public double Gamma = 2.2;
        public ScratchProject(string projectFile)
        {
            updateSrcImage(null);
            scratches = new List<Scratch>();
            scratchDefaults.continuityRadii = 3;
            scratchDefaults.continuityWeight = 0.9;
            scratchDefaults.contrast = 0.03;
            scratchDefaults.skipRadii = 3;
            scratchDefaults.skipWeight = 0.8;
        }
        public void ScaleImage()
        {
            if (srcImage != null)
            {


                double ScaleLength = 236.2206;
                // Both axes are resized by one factor so that the Scale points end up 236.2206
                // pixels apart. Points 472.4412 apart give a factor of 0.5, turning a 2000 x 1000
                // image into 1000 x 500.
                double distance = Math.Sqrt(Math.Pow(Scale.Key.X - Scale.Value.X, 2) + Math.Pow(Scale.Key.Y - Scale.Value.Y, 2));
                double scaleX = ScaleLength / distance;
                Bitmap unscaled = srcImage;
                srcImage = new Bitmap(unscaled, new Size((int)(unscaled.Width * scaleX), (int)(unscaled.Height * scaleX)));
                // The old bitmap is disposed, so any other reference to the previous srcImage must
                // not be used afterwards.
                unscaled.Dispose();
            }

        }

        public void updateScratch(Scratch scratch, string oldScratchName)
        {
            // Looking up by the old name lets a renamed scratch update in place, and Copy keeps
            // the existing value for each field that is null in scratch. With no match a new copy
            // is added, but addScratch's false result is not checked, so a name clash leaves the
            // list unchanged.
            int j = findScratch(oldScratchName);
            if (j > -1)
            {
                scratches[j].Copy(scratch);
            }
            else
            {
                Scratch newscratch = new Scratch();
                newscratch.Copy(scratch);
                addScratch(newscratch);
            }
        }
        public bool addScratch(Scratch scratch)
        {
            // Rejects the same object or any scratch with an equal name. Names compare with
            // ordinal, case-sensitive equality, and two null names count as equal.
            for (int i = 0; i < scratches.Count; i++)
            {
                if (scratches[i] == scratch)
                {
                    return false;
                }
                else if (scratches[i].scratchName == scratch.scratchName)
                {
                    return false;
                }
            }

            scratches.Add(scratch);
            return true;
        }
        public int findScratch(string scratchName)
        {
            // Returns the first match only, or -1 when there is none.
            for (int i = 0; i < scratches.Count; i++)
            {
                if (scratches[i].scratchName == scratchName)
                {
                    return i;
                }
            }
            return -1;
        }
        public bool removeScratch(string scratchName)
        {
            int location = findScratch(scratchName);
            if (location > -1)
            {
                scratches.RemoveAt(location);
                return true;
            }
            return false;
        }
        public ScratchProject(SerializationInfo info, StreamingContext ctxt)
        {
            try
            {
                // A missing Version key makes GetValue throw, and the project is treated as
                // version 1.
                Version = (int)info.GetValue("Version", typeof(int));
            }
            catch
            {
                Version = 1;
            }
            // Gamma and the four statistics exist only from version 3; older projects get Gamma
            // 2.2 and zeroed statistics.
            if (Version > 2)
            {
                Gamma = (double)info.GetValue("Gamma", typeof(double));
                MeanNormalLoad = (double)info.GetValue("MeanNormalLoad", typeof(double));
                MeanStart = (double)info.GetValue("MeanStart", typeof(double));
                StartStandardDeviation = (double)info.GetValue("StartStandardDeviation", typeof(double));
                NormalLoadStandardDeviation = (double)info.GetValue("NormalLoadStandardDeviation", typeof(double));
            }
            else
            {
                MeanNormalLoad = 0.0;
                MeanStart = 0.0;
                Gamma = 2.2;
                StartStandardDeviation = 0.0;
                NormalLoadStandardDeviation = 0.0;
            }

            // Scale is not among the stored keys, so a loaded project keeps the default Scale.
            srcImageLocation = (string)info.GetValue("srcImageLocation", typeof(string));
            srcImage = (Bitmap)info.GetValue("srcImage", typeof(Bitmap));
            scratchDefaults = (ScratchInfo)info.GetValue("scratchDefaults", typeof(ScratchInfo));
            scratches = (List<Scratch>)info.GetValue("scratches", typeof(List<Scratch>));
            Red = (Rectangle)info.GetValue("Red", typeof(Rectangle));
            Green = (Rectangle)info.GetValue("Green", typeof(Rectangle));
            Blue = (Rectangle)info.GetValue("Blue", typeof(Rectangle));
        }


        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            Version = 3;
            info.AddValue("Version", Version);
            info.AddValue("srcImageLocation", srcImageLocation);
            info.AddValue("srcImage", srcImage);
            info.AddValue("scratchDefaults", scratchDefaults);
            info.AddValue("scratches", scratches);
            info.AddValue("Red", Red);
            info.AddValue("Blue", Blue);
            info.AddValue("Green", Green);
            info.AddValue("Gamma", Gamma);
            info.AddValue("MeanNormalLoad", MeanNormalLoad);
            info.AddValue("MeanStart", MeanStart);
            info.AddValue("StartStandardDeviation", StartStandardDeviation);
            info.AddValue("NormalLoadStandardDeviation", NormalLoadStandardDeviation);
        }
        public void RefreshScratches()
        {
            // Calls Refresh on each scratch's measurement data and skips scratches that have none.
            if (scratches != null)
            {
                for (int i = 0; i < scratches.Count(); i++)
                {
                    if (scratches[i].scratchData.data != null)
                    {
                        scratches[i].scratchData.data.Refresh();
                    }
                }
            }
        }

        public void updateSrcImage(string srcImageFileName)
        {
            // Every branch disposes the current bitmap first. A null, empty or nonexistent path
            // leaves both fields null, and a Bitmap built from a path keeps that file open until
            // it is disposed.
            srcImage?.Dispose();
            if (srcImageFileName == null)
            {
                srcImageLocation = null;
                srcImage = null;
            }
            else if (0 < srcImageFileName.Length && File.Exists(srcImageFileName))
            {
                srcImageLocation = srcImageFileName;
                srcImage = new Bitmap(srcImageLocation);
            }
            else
            {
                srcImageLocation = null;
                srcImage = null;
            }

        }
    }
}
