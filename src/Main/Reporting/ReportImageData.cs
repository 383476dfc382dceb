namespace Main.Reporting
{
    /// <summary>
    /// The PNG images captured for the report. A null slot has no image.
    /// </summary>
    public class ReportImageData
    {
        public byte[] overviewChart;
        public StabilometryImageData stabilometryFirstMeasurement = new StabilometryImageData();
        public StabilometryImageData stabilometryFinalMeasurement = new StabilometryImageData();
        public byte[] losFirstMeasurement;
        public byte[] losFinalMeasurement;
        public byte[] mctsibChart;
        public byte[] symmetryFirstMeasurement;
        public byte[] symmetryFinalMeasurement;
        public byte[] steppingChart;
        public byte[] ftstsChart;
        public byte[] romCopChart;

        public class StabilometryImageData
        {
            public byte[] eyesOpenHardSurface;
            public byte[] eyesClosedHardSurface;
            public byte[] eyesOpenSoftSurface;
            public byte[] eyesClosedSoftSurface;
        }
    }

    /// <summary>
    /// The share of weight on each side, in percent.
    /// </summary>
    public class SymmetryReportData
    {
        public float left;
        public float right;
    }
}
