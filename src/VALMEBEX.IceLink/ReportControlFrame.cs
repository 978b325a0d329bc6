namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A receiver report block: what the receiver saw of one stream.
    /// </summary>
    public class ReportBlock
    {
        /// <summary>
        /// Creates a report block with the fraction of packets lost since the previous report.
        /// </summary>
        public ReportBlock(double percentLost)
        {
            // Stored as given. Nothing here checks the 0..1 range.
            PercentLost = percentLost;
        }

        /// <summary>
        /// Gets the fraction (0..1) of packets lost since the previous report.
        /// </summary>
        public double PercentLost { get; private set; }
    }

    /// <summary>
    /// A receiver report, travelling upstream to the senders (encoders) of the streams it reports on.
    /// </summary>
    public class ReportControlFrame : MediaControlFrame
    {
        /// <summary>
        /// Creates a report holding the given blocks.
        /// </summary>
        public ReportControlFrame(ReportBlock[] reportBlocks)
        {
            // The array is kept by reference, so later changes to it show through ReportBlocks.
            ReportBlocks = reportBlocks;
        }

        /// <summary>
        /// Gets the report blocks.
        /// </summary>
        public ReportBlock[] ReportBlocks { get; private set; }
    }
}
