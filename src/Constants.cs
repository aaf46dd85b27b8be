/*
 * Names of argument fields, and of columns in the recurring-task rows, that other code reads by
 * string.
 */
namespace LordeVan.XStream.Library
{
    public static class Constants
    {
        public const string ArgumentsFieldDataTable = "DataTable";
        public const string ArgumentsFieldPassThruStatement = "PassThruStatement";
        public const string ArgumentsFieldWorkingDirectory = "WorkingDirectory";
        public const string ArgumentsFieldActivityLoggerActive = "ActivityLoggerActive";

        /// <summary>
        /// These three are static fields rather than constants, so their values can be changed at
        /// run time.
        /// </summary>
        public static string Table_RecurringTasks_Column_ScheduleID = "ScheduleID";
        public static string Table_RecurringTasks_Column_ConfigType = "ConfigType";
        public static string Table_RecurringTasks_Column_PKID = "PKID";


    }
}
