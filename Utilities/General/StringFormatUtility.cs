namespace LordeVan.Utilities.General
{
    /// <summary>
    /// The forms in which names are written into the database.
    /// </summary>
    public static class StringFormatUtility
    {
        private const string DRIVER_UPDATED_CREATED_BY_PREFIX = "driver ";

        /// <summary>
        /// The UpdatedBy/CreatedBy value of a change a driver made from the mobile app, e.g. "driver 42".
        /// </summary>
        public static string getDriverUpdatedCreatedByString(int driverId)
        {
            return DRIVER_UPDATED_CREATED_BY_PREFIX + driverId;
        }
    }
}
