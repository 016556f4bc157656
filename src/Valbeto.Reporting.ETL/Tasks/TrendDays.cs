namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// The day counts over which the fact summaries measure trends.
    /// </summary>
    public enum TrendDays
    {
        /// <summary>
        /// Each value is its day count, so casting to int gives the number of days directly.
        /// </summary>
        OneDay = 1,
        ThreeDays = 3,
        SevenDays = 7,
        ThirtyDays = 30,
        NinetyDays = 90,
        OneHundredEightyDays = 180
    }
}
