namespace LordeVan.XStream.Library.Tools.FileCleaner
{
    /// <summary>
    /// Defines the types of time/date interval check for file cleanup.
    /// </summary>
    public enum DateInterval
    {
        /// <summary>
        /// The units run from smallest to largest.
        /// </summary>
        second,
        minute,
        hour,
        day,
        month
    }
}
