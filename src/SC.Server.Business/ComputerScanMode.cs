namespace SC.Server.Business
{
    /// <summary>
    /// ComputerScan Mode - Determines what to use to gather computers for scans.
    /// </summary>
    public enum ComputerScanModeEnum
    {
        /// <summary>
        /// The scan by IP range.
        /// </summary>
        ScanByIPRange,

        /// <summary>
        /// The scan by file.
        /// </summary>
        ScanByFile,

        /// <summary>
        /// The scan by organizational unit.
        /// </summary>
        ScanByOU,
    }
}
