using System;
using System.Drawing;
using ScratchDataViewer;

namespace VSA
{
    /// <summary>
    /// A scratch's analysis settings and its recorded data; a struct, so a Scratch and a
    /// ScratchProject hold one without creating it.
    /// </summary>
    [Serializable]
    public struct ScratchInfo
    {
        public int continuityRadii;
        public double continuityWeight;
        public double contrast;
        public Point startPoint;
        public Point endPoint;
        public double lengthmm;
        public double rate; //captures a second
        public int skipRadii;
        public double skipWeight;
        public double tipWidth; //mm
        public double velocity; //mm/s
        public ScratchData data;
    }
}
