using System;
using System.Linq;

namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// Handles the execution of shell commands.
    /// </summary>
    class ShellCommandTool : Tool, IBatchContact
    {
        #region Support Members

        /// <summary>
        /// The ShellCommand Setting Key
        /// </summary>
        private const string KEY_ShellCommand = "ShellCommand";
        /// <summary>
        /// The Arguments Setting Key
        /// </summary>
        private const string KEY_Arguments = "Arguments";
        /// <summary>
        /// The WorkingDirectory Setting Key
        /// </summary>
        private const string KEY_WorkingDirectory = "WorkingDirectory";
        /// <summary>
        /// The Timeout Setting Key
        /// </summary>
        private const string KEY_Timeout = "Timeout";
        /// <summary>
        /// The LoadUserProfileFromRegistry Setting Key
        /// </summary>
        private const string KEY_LoadUserProfileFromRegistry = "LoadUserProfileFromRegistry";

        #endregion

        #region Setup
        /// <summary>
        /// Gets or sets the ShellCommand. This is usually the file path.
        /// </summary>
        public string ShellCommand { get; set; }
        /// <summary>
        /// Gets or sets the Args.
        /// </summary>
        public string Arguments { get; set; }
        /// <summary>
        /// Gets or sets the Working Directory. This defaults to the folder of the ShellCommand.
        /// </summary>
        public string WorkingDirectory { get; set; }

        private int timeout;

        /// <summary>
        /// Gets or sets the process timeout in milliseconds
        /// </summary>
        public int Timeout
        {
            get { return this.timeout; }
            set { this.timeout = value; }
        }

        /// <summary>
        /// Gets or sets whether or not to load the user profile from the registry
        /// </summary>
        public bool LoadUserProfileFromRegistry { get; set; }

        /// <summary>
        /// Updates settings prior to executing the task.
        /// </summary>
        public void UpdateSettings()
        {
            if (Configuration.Settings.ContainsKey(ShellCommandTool.KEY_ShellCommand))
            {
                // Environment variables are expanded, so "%ProgramFiles%\x.exe" resolves on the
                // host running the task.
                this.ShellCommand = Environment.ExpandEnvironmentVariables(Configuration.Settings[ShellCommandTool.KEY_ShellCommand]);
            }
            else
            {
                throw new Exception(Tool.GetMissingSettingMsg(ShellCommandTool.KEY_ShellCommand));
            }
            if (Configuration.Settings.ContainsKey(ShellCommandTool.KEY_Arguments))
            {
                this.Arguments = Environment.ExpandEnvironmentVariables(Configuration.Settings[ShellCommandTool.KEY_Arguments]);
            }
            else
            {
                this.Arguments = string.Empty;
            }
            if (Configuration.Settings.ContainsKey(ShellCommandTool.KEY_WorkingDirectory))
            {
                this.WorkingDirectory = Environment.ExpandEnvironmentVariables(Configuration.Settings[ShellCommandTool.KEY_WorkingDirectory]);
            }
            else
            {
                // When no working directory is given, this defaults to the folder of the command
                // file. A relative command is resolved against the current directory of the process.
                this.WorkingDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(this.ShellCommand));
            }
            if (Configuration.Settings.ContainsKey(ShellCommandTool.KEY_LoadUserProfileFromRegistry))
            {
                this.LoadUserProfileFromRegistry = LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(Configuration.Settings[ShellCommandTool.KEY_LoadUserProfileFromRegistry]);
            }
            else
            {
                this.LoadUserProfileFromRegistry = false;
            }
            if (Configuration.Settings.ContainsKey(ShellCommandTool.KEY_Timeout))
            {
                // TryParse writes 0 to the backing field on failure, and that is then replaced by
                // the maximum value.
                if (!int.TryParse(Configuration.Settings[ShellCommandTool.KEY_Timeout], out this.timeout))
                {
                    // The maximum int serves as the effectively unlimited wait, used both for
                    // unparsable and for missing values.
                    this.Timeout = Int32.MaxValue;
                }
                else
                {
                    // The setting is given in seconds; 30 becomes 30000 ms. Values above about
                    // 2147483 seconds overflow int without a checked context.
                    this.Timeout *= 1000; // Convert from seconds to milliseconds
                }
            }
            else
            {

                this.Timeout = Int32.MaxValue;
            }
        }
        #endregion

        #region Execution
        /// <summary>
        /// Executes the task.
        /// </summary>
        /// <returns>Error message, if appropriate.</returns>
        public string ExportAll()
        {
            // The result and any exit status are not inspected here, so completion always returns
            // null.
            LordeVan.Utilities.General.ShellUtility.RunShellCommand(ShellCommand, Arguments, WorkingDirectory, Timeout, LoadUserProfileFromRegistry);
            return null;
        }
        #endregion
    }
}
