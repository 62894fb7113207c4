namespace QuavaVex.LogisticsArchitect
{
    // Change results
    internal sealed class ApplyResult
    {
        public int Changed; // Modified facility number
        public int Limited; // Capacity limited number
        public int AddedCarriers; // Taken carrier count
        public int Skipped; // Skipped setting count

        // Result formatting
        public string Summary()
        {
            return Changed + " facilities configured; " + AddedCarriers + " carriers added; " + Limited + " carrier targets limited by building capacity; " + Skipped + " skipped.";
        }
    }
}
