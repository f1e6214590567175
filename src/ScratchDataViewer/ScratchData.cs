using System;

namespace ScratchDataViewer
{
    /// <summary>
    /// A scratch's recorded data: one normal load a capture, taken CaptureRate times a second while
    /// the head moves at Velocity mm/s.
    /// </summary>
    [Serializable]
    public class ScratchData
    {
        public double[] NormalLoad = new double[0];
        public double CaptureRate = 100; //captures a second
        public double Velocity = 100; //mm/s
        public double Length; //mm

        public ScratchData Copy()
        {
            ScratchData copy = (ScratchData)MemberwiseClone();
            copy.NormalLoad = (double[])NormalLoad.Clone();
            return copy;
        }

        public void Refresh()
        {
            Length = NormalLoad.Length * Velocity / CaptureRate;
        }
    }
}
