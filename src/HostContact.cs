using System;
using System.Collections.Generic;
using System.Data;

namespace LordeVan.XStream.Library
{
    public class RemoteFileUnavailable : System.ApplicationException
    {
        public RemoteFileUnavailable() { }
        public RemoteFileUnavailable(string message) : base(message) { }
        public RemoteFileUnavailable(string message, System.Exception innerException) : base(message, innerException) { }
    }
    /// <summary>
    /// Base class for an object that will contact an external host to process an import or export action.
    /// </summary>
    public abstract class HostContact
    {
        /// <summary>
        /// Passive mode stays on unless a config turns it off.
        /// </summary>
        private bool boolUsePassive = true;
        private string strUsername;
        private string strPassword;
        private DateTime objUpdateTime;
        /// <summary>
        /// Both arrays are fixed at three entries. The Tiers and TierDelays getters return these
        /// arrays themselves, so writes through them change this instance.
        /// </summary>
        private int[] intTiers = new int[3];
        private int[] intTierDelays = new int[3];
        private int intTierDefaultDelay;
        private ConfigurationSettings csConfiguration = new ConfigurationSettings();
        /// <summary>
        /// Constructor to the base HostContact.
        /// </summary>
        protected HostContact()
        {

        }
        /// <summary>
        /// Subclasses read their own settings here; Exporter calls it right after LoadSettings.
        /// </summary>
        public abstract void UpdateSettings();
        protected ConfigurationSettings Configuration
        {
            get { return csConfiguration; }
        }
        /// <summary>
        /// Amount of minutes to wait to reattempt import/export if there are no
        /// other tiers set up.
        /// </summary>
        public int TierDefaultDelay
        {
            get { return intTierDefaultDelay; }
            set { intTierDefaultDelay = value; }
        }
        /// <summary>
        /// Array of the number of attempts in each tier of attempts for reattempting export.
        /// </summary>
        public int[] Tiers
        {
            get { return intTiers; }
        }
        /// <summary>
        /// Array of the Tier Delays (in minutes) for each tier of attempts for reattempting export.
        /// </summary>
        public int[] TierDelays
        {
            get { return intTierDelays; }
        }
        /// <summary>
        /// The username to login to the external host.
        /// </summary>
        protected string Username
        {
            get { return strUsername; }
            set { strUsername = value; }
        }
        protected bool UsePassive
        {
            get { return boolUsePassive; }
            set { boolUsePassive = value; }
        }
        /// <summary>
        /// The password used to login to the external host.
        /// </summary>
        protected string Password
        {
            get { return strPassword; }
            set { strPassword = value; }
        }
        /// <summary>
        /// The last date/time the settings were updated from the Remote File.
        /// </summary>
        public DateTime UpdateTime
        {
            get { return objUpdateTime; }
            set { objUpdateTime = value; }
        }
        /// <summary>
        /// Function to load configuration settings from the database.
        /// </summary>
        /// <param name="exportType">The configuration type to load.</param>
        public void LoadSettingsFromDB(string exportType)
        {
            string strXml = null;
            //Attach to the API for configuration settings.
            CxtbllAccess myAccess = new CxtbllAccess();
            using (DataTable objTable = myAccess.FetchSP("spGetImportExportConfig",
                new System.Collections.Generic.List<Parameter> { new Parameter("ConfigType", SqlDbType.VarChar, exportType, 15) }).Tables[0])
            {
                if (objTable.Rows.Count > 0)
                {
                    strXml = objTable.Rows[0]["ConfigXML"].ToString();
                }
            }
            // strXml stays null when no row matches exportType and is still passed on. This method
            // uses its own CxtbllAccess rather than a caller's.
            LoadSettings(strXml);
        }
        public void LoadSettings(string strXml)
        {
            Configuration.LoadSettings(strXml);
            string strUsername = Configuration.GetSetting("Login") ?? "";
            string strPassword = Configuration.GetSetting("Password") ?? "";
            // Convert.ToBoolean accepts only "true" or "false" in any case. Other text such as "1"
            // throws FormatException, and then none of the settings below are applied.
            bool boolUsePassive = Convert.ToBoolean(Configuration.GetSetting("UsePassive") ?? "true");

            int intTier1Attempts = 0;
            int intTier2Attempts = 0;
            int intTier3Attempts = 0;
            int intTier1MinuteDelay = 0;
            int intTier2MinuteDelay = 0;
            int intTier3MinuteDelay = 0;
            int intTierDefaultDelay = 0;
            // A missing or unreadable tier value becomes 0, because TryParse writes 0 on failure.
            // Zero delays mean a retry on every pass.
            int.TryParse(Configuration.GetSetting("Tier1Attempts") ?? "0", out intTier1Attempts);
            int.TryParse(Configuration.GetSetting("Tier2Attempts") ?? "0", out intTier2Attempts);
            int.TryParse(Configuration.GetSetting("Tier3Attempts") ?? "0", out intTier3Attempts);
            int.TryParse(Configuration.GetSetting("Tier1MinuteDelay") ?? "0", out intTier1MinuteDelay);
            int.TryParse(Configuration.GetSetting("Tier2MinuteDelay") ?? "0", out intTier2MinuteDelay);
            int.TryParse(Configuration.GetSetting("Tier3MinuteDelay") ?? "0", out intTier3MinuteDelay);

            int.TryParse(Configuration.GetSetting("TierDefaultDelay") ?? "0", out intTierDefaultDelay);

            Username = strUsername;
            Password = strPassword;
            // Uses the local clock, unlike the SyradexNow times written to the queue.
            UpdateTime = DateTime.Now;
            Tiers[0] = intTier1Attempts;
            Tiers[1] = intTier2Attempts;
            Tiers[2] = intTier3Attempts;
            TierDelays[0] = intTier1MinuteDelay;
            TierDelays[1] = intTier2MinuteDelay;
            TierDelays[2] = intTier3MinuteDelay;
            TierDefaultDelay = intTierDefaultDelay;
            UsePassive = boolUsePassive;


            // Set query timeout if configured to do so...
            if (Configuration.Settings.ContainsKey("SqlQueryTimeout"))
            {
                int timeoutSeconds;
                if (!int.TryParse(Configuration.Settings["SqlQueryTimeout"], out timeoutSeconds))
                    timeoutSeconds = CxtbllAccess.DEFAULT_TIMEOUT;

                CxtbllAccess.OverrideQueryTimeout = timeoutSeconds;
            }
        }
        /// <summary>
        /// Function to update specific configuration settings manually.
        /// </summary>
        /// <param name="strUsername">The username to login to the external host.</param>
        /// <param name="strPassword">The password to login to the external host.</param>
        /// <param name="objUpdateTime">The last update time of the settings check.</param>
        /// <param name="intTier1Attempts">The number of Tier1 Attempts to attempt to export if it has failed.</param>
        /// <param name="intTier2Attempts">The number of Tier2 Attempts to attempt to export if it has failed.</param>
        /// <param name="intTier3Attempts">The number of Tier3 Attempts to attempt to export if it has failed.</param>
        /// <param name="intTier1MinuteDelay">The number of minutes to wait between Tier1 Attempts.</param>
        /// <param name="intTier2MinuteDelay">The number of minutes to wait between Tier2 Attempts.</param>
        /// <param name="intTier3MinuteDelay">The number of minutes to wait between Tier3 Attempts.</param>
        /// <param name="intTierDefaultDelay">The number of minutes to wait between Default Attempts when all of the Tier attempts have been used.</param>
        public void UpdateSettings(string strUsername, string strPassword, DateTime objUpdateTime,
            int intTier1Attempts, int intTier2Attempts, int intTier3Attempts, int intTier1MinuteDelay,
            int intTier2MinuteDelay, int intTier3MinuteDelay, int intTierDefaultDelay)
        {
            // Sets the same values as LoadSettings without reading any configuration; UsePassive
            // and the query timeout are left unchanged.
            Username = strUsername;
            Password = strPassword;
            UpdateTime = objUpdateTime;
            Tiers[0] = intTier1Attempts;
            Tiers[1] = intTier2Attempts;
            Tiers[2] = intTier3Attempts;
            TierDelays[0] = intTier1MinuteDelay;
            TierDelays[1] = intTier2MinuteDelay;
            TierDelays[2] = intTier3MinuteDelay;
            TierDefaultDelay = intTierDefaultDelay;
        }
        /// <summary>
        /// Method for processing the queue Entry.
        /// </summary>
        /// <param name="row">The System.Data.DataRow object that contains the ROW from the Export Database.</param>
        /// <returns>Result information about the export processing.</returns>
        public virtual string ProcessQueueEntry(DataRow row)
        {
            // Hosts processed straight from a queue row must override this, since the base always
            // throws.
            throw new System.NotImplementedException("The ProcessQueueEntry method needs to be overridden by the child class.");
        }
    }
}
