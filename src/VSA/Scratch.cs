/*
 * Holds one scratch's images, names, analysis settings and derived values, and stores them through
 * versioned ISerializable code. Each newer format adds keys: Gamma from version 2,
 * SinglePointNormalization from 3 and StartAnalysisAt from 4. The deserializing constructor reads
 * each of these keys only when the stored Version is high enough. Clear resets the settings to
 * defaults, Copy pulls another scratch's state into this one, and the conversion methods turn
 * millimetres and pixels into each other at a fixed 300 dpi.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using ScratchDataViewer;

namespace VSA
{
    [Serializable]
    public class Scratch : ISerializable
    {
        // VERSION NUMBER!!!!
        public static int CurrentVersion = 4;

        // V1
        public ScratchInfo scratchData;
        public string processedImageFileName;
        public Bitmap processedImage; //this need to be saved in the project file.
        /// <summary>
        /// This is the image before it is preProcessed,  The pre processing image is used for Start and NormalLoad anaysis
        /// </summary>
        public Bitmap preProcessedScratchRegion; //this need to be saved in the project file.
        public string scanImageFileName;
        public Bitmap scanImage;
        public string scratchName;
        public string scratchSrcData;
        public int scanImageDPI = 300; //dpi
        public double ScratchLength;
        public double MeanNormalLoadAtStart;

        //V2
        public double Gamma = 2.2;

        //v3
        public bool SinglePointNormalization = false;

        //v4
        public int StartAnalysisAt = 0;


        /// <summary>
        /// New objects get CurrentVersion, while a deserialized one keeps its stored number, and
        /// GetObjectData writes that number back unchanged. A version 1 record therefore stays
        /// version 1 and its Gamma is skipped on the next load, unless something raises Version, as
        /// the image viewer does when it sets StartAnalysisAt.
        /// </summary>
        public int Version = CurrentVersion;
        public Scratch()
        {
        }
        public int ConvertMMtoPixels(double mm)
        {
            // Uses 300 dpi whatever scanImageDPI holds, and the cast truncates toward zero: 10 mm
            // is 118.11, stored as 118 pixels, while 25.4 mm gives exactly 300.
            return (int)(mm * 300.0 / 25.4);
        }
        public double ConvertPixelstoMM(int Pixels)
        {
            // Inverse at the same 300 dpi with no rounding: 118 pixels gives about 9.99 mm, so a
            // round trip from millimetres can lose up to one pixel's width.
            return Pixels * 25.4 / 300.0;
        }

        public void Clear()
        {
            // Gamma, preProcessedScratchRegion, scanImageDPI and Version keep their current values
            // through a Clear.
            processedImage = null;
            processedImageFileName = "";
            scanImageFileName = "";
            scanImage = null;
            scratchName = "";
            scratchSrcData = "";
            scratchData.continuityRadii = 3;
            scratchData.continuityWeight = 0.9;
            scratchData.contrast = 3.0;
            scratchData.endPoint.X = 0;
            scratchData.endPoint.Y = 0;
            scratchData.lengthmm = 100;
            scratchData.rate = 100;
            scratchData.skipRadii = 3;
            scratchData.skipWeight = 0.8;
            scratchData.startPoint.X = 0;
            scratchData.startPoint.Y = 0;
            scratchData.tipWidth = 1.0; //mm
            scratchData.velocity = 100; //mm/s

            // A fresh ScratchData replaces any loaded measurement data.
            scratchData.data = new ScratchData();

            ScratchLength = 0.0;

            MeanNormalLoadAtStart = 0.0;
            SinglePointNormalization = false;

            StartAnalysisAt = 0;

        }
        public void UpdateScratchFromData()
        {
            // Takes length, capture rate and velocity from the measurement data, so
            // scratchData.data must be set before this call.
            scratchData.lengthmm = scratchData.data.Length;
            scratchData.rate = scratchData.data.CaptureRate;
            scratchData.velocity = scratchData.data.Velocity;
        }

        public void Copy(Scratch other)
        {
            // Each reference field is taken from other only when other's value is non-null. A null
            // there leaves this object's existing value in place, so copying onto a used scratch
            // can keep its old images or names. Version and scanImageDPI are not copied.
            if (other.processedImage != null)
            {
                processedImage = (Bitmap)other.processedImage.Clone();
            }
            if (other.preProcessedScratchRegion != null)
            {
                preProcessedScratchRegion = (Bitmap)other.preProcessedScratchRegion.Clone();
            }
            if (other.processedImageFileName != null)
            {
                processedImageFileName = (string)(other.processedImageFileName).Clone();
            }
            if (other.scanImageFileName != null)
            {
                scanImageFileName = (string)other.scanImageFileName.Clone();
            }
            if (other.scanImage != null)
            {
                // If cloning scanImage fails, the exception is swallowed and the previous
                // scanImage stays.
                try
                {
                    scanImage = (Bitmap)other.scanImage.Clone();
                }
                catch
                {
                }
            }
            if (other.scratchName != null)
            {
                scratchName = (string)other.scratchName.Clone();
            }
            if (other.scratchSrcData != null)
            {
                scratchSrcData = (string)other.scratchSrcData.Clone();
            }
            if (other.scratchData.data != null)
            {
                scratchData.data = other.scratchData.data.Copy();
            }
            scratchData.continuityRadii = other.scratchData.continuityRadii;
            scratchData.continuityWeight = other.scratchData.continuityWeight;
            scratchData.contrast = other.scratchData.contrast;
            scratchData.endPoint.X = other.scratchData.endPoint.X;
            scratchData.endPoint.Y = other.scratchData.endPoint.Y;
            scratchData.lengthmm = other.scratchData.lengthmm;
            scratchData.rate = other.scratchData.rate;
            scratchData.skipRadii = other.scratchData.skipRadii;
            scratchData.skipWeight = other.scratchData.skipWeight;
            scratchData.startPoint.X = other.scratchData.startPoint.X;
            scratchData.startPoint.Y = other.scratchData.startPoint.Y;
            scratchData.tipWidth = other.scratchData.tipWidth;
            scratchData.velocity = other.scratchData.velocity;

            ScratchLength = other.ScratchLength;

            MeanNormalLoadAtStart = other.MeanNormalLoadAtStart;

            StartAnalysisAt = other.StartAnalysisAt;

            Gamma = other.Gamma;
            SinglePointNormalization = other.SinglePointNormalization;
        }
        public Scratch(SerializationInfo info, StreamingContext ctxt)
        {
            try
            {
                // A stream with no Version key makes GetValue throw, and the record is then read
                // as version 1.
                Version = (int)info.GetValue("Version", typeof(int));
            }
            catch
            {
                Version = 1;
            }
            if (Version > 1)
            {
                Gamma = (double)info.GetValue("Gamma", typeof(double));
            }
            else
            {
                Gamma = 2.2;
            }

            // For older versions, SinglePointNormalization and StartAnalysisAt keep their field
            // initializer values, false and 0.
            if (Version > 2)
            {
                SinglePointNormalization = (bool)info.GetValue("SinglePointNormalization", typeof(bool));
            }
            if (Version > 3)
            {
                StartAnalysisAt = (int)info.GetValue("StartAnalysisAt", typeof(int));
            }

            scratchData = (ScratchInfo)info.GetValue("scratchData", typeof(ScratchInfo));
            processedImageFileName = (string)info.GetValue("processedImageFileName", typeof(string));
            processedImage = (Bitmap)info.GetValue("processedImage", typeof(Bitmap));
            scanImageFileName = (string)info.GetValue("scanImageFileName", typeof(string));
            scanImage = (Bitmap)info.GetValue("scanImage", typeof(Bitmap));
            scratchName = (string)info.GetValue("scratchName", typeof(string));
            scratchSrcData = (string)info.GetValue("scratchSrcData", typeof(string));
            ScratchLength = (double)info.GetValue("ScratchLength", typeof(double));
            MeanNormalLoadAtStart = (double)info.GetValue("MeanNormalLoadAtStart", typeof(double));
            // This key is read in its own try, so a stream that lacks it loads with the region set
            // to null instead of failing.
            try
            {
                preProcessedScratchRegion = (Bitmap)info.GetValue("preProcessedScratchRegion", typeof(Bitmap));
            }
            catch
            {
                preProcessedScratchRegion = null;
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            // Every key is written whatever the Version, but whether the newer ones are read back
            // depends on the Version written with them.
            info.AddValue("scratchData", scratchData);
            info.AddValue("processedImageFileName", processedImageFileName);
            info.AddValue("processedImage", processedImage);
            info.AddValue("scanImageFileName", scanImageFileName);
            info.AddValue("scanImage", scanImage);
            info.AddValue("scratchName", scratchName);
            info.AddValue("scratchSrcData", scratchSrcData);
            info.AddValue("ScratchLength", ScratchLength);
            info.AddValue("MeanNormalLoadAtStart", MeanNormalLoadAtStart);
            info.AddValue("preProcessedScratchRegion", preProcessedScratchRegion);
            info.AddValue("Gamma", Gamma);
            info.AddValue("Version", Version);
            info.AddValue("SinglePointNormalization", SinglePointNormalization);
            info.AddValue("StartAnalysisAt", StartAnalysisAt);
        }
        public override string ToString()
        {
            return scratchName;
        }
    }
}
