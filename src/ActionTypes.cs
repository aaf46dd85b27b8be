namespace LordeVan.XStream.Library
{
    /// <summary>
    /// This enumeration defines the different Import/Export types that exist in the XStream application.
    /// </summary>
    public enum ActionTypes
    {
        CardinalReceive = 5,
        CardinalLoad = 6,
        CardinalDeliver = 7,
        VelveTiaReceive = 8,
        VelveTiaPickup = 9,
        VelveTiaDeliver = 10,
        GenericDelimitedExport = 11,
        Plugin = 12,
        SynoLin = 13,
        GenericDelimitedBatchExport = 14,

        Caltevex = 15,

        StoredProcedure = 16,

        ShellCommand = 17,

        FileMover = 18,

        Posting = 19,

        /// <summary>
        /// XStream Status Alert integration.
        /// </summary>
        XStreamStatusAlert = 20,

        /// <summary>
        ///  Queue to Stored Procedure Integration
        /// </summary>
        QueuePostProcessor = 21,

        /// <summary>
        ///  Queue to Http Posting Integration
        /// </summary>
        QueueHttpPostProcessor = 22,
        PushNotifications = 23,

        /// <summary>
        ///  A re-mapped queue entry: spUpdateQueueEntry gives it the export type of the configuration it is mapped to.
        /// </summary>
        ConfigurationToMapping = -1,
    }
}
