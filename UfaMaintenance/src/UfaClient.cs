/*
 * Installs, provisions and keeps configured an external agent by running its MSI and then the
 * agent executable with Base64-encoded JSON arguments. ExecuteRoutine is the entry point: it
 * checks that a guid, URL and token are stored, then either synchronizes an installed agent or
 * installs and provisions a missing one. Persistent state lives in the shared UfaConfig:
 * installation status, install attempt count, last sync time in ticks, and the last applied update
 * command. A freshly built command is compared with that last one to decide whether proxy settings
 * must be re-sent. Each method catches its own exceptions and logs them; those that return a value
 * give null, empty or false instead of throwing.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.UfaMaintenance.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace dradaria.agent.UfaMaintenance
{
    public class UfaClient
    {
        /// <summary>
        /// The same name is used for the bin-folder source and for the temp-folder copy that
        /// msiexec actually runs.
        /// </summary>
        private const string InstallerFileName = "msp-agent-core.msi";
        /// <summary>
        /// The Base64 JSON payload is appended directly after the equals sign with no space, so the
        /// agent receives it as a single argument.
        /// </summary>
        private const string MspAgentProvisionCmd = "-provision_existing=";
        private const string MspAgentUpdateCmd = "-update_core_config=";
        /// <summary>
        /// Sent with no payload; a zero exit code is read as "already provisioned".
        /// </summary>
        private const string MspAgentProvisioningState = "-provisioning_state";
        /// <summary>
        /// The leading and trailing spaces let the quoted installer path be appended directly; /qn
        /// runs without UI and /i installs.
        /// </summary>
        private const string MsiQuietCommands = " /qn /i ";
        /// <summary>
        /// /L*V asks msiexec for a verbose log of everything, written to the path that follows.
        /// </summary>
        private const string LogCommand = " /L*V ";
        private const string LogName = "msp-agent-core-install.log";

        private readonly IAgentLog _logger;
        private readonly IUfaConfig _ufaConfig;
        private readonly IFileIOHelper _fileIoHelper;
        private readonly IUfaClientUtil _ufaClientUtil;

        /// <summary>
        /// Production wiring: the UfaConfig singleton, plus a helper that shares this instance's
        /// logger.
        /// </summary>
        public UfaClient()
        {
            this._logger = new AgentLog(log4net.LogManager.GetLogger(typeof(UfaClient)));
            this._ufaConfig = UfaConfig.Instance;
            this._fileIoHelper = new FileIOHelper();
            this._ufaClientUtil = new UfaClientUtil(this._logger);
        }

        /// <summary>
        /// Constructor we use for unit tests
        /// </summary>
        /// <param name="logger">Mock Agent log</param>
        /// <param name="ufaConfig">Mock Ufa config file</param>
        /// <param name="fileIoHelper">Mock File IO helper</param>
        /// <param name="ufaClientUtil">Mock Ufa Maintenance util</param>
        public UfaClient(IAgentLog logger, IUfaConfig ufaConfig, IFileIOHelper fileIoHelper, IUfaClientUtil ufaClientUtil)
        {
            this._logger = logger;
            this._ufaConfig = ufaConfig;
            this._fileIoHelper = fileIoHelper;
            this._ufaClientUtil = ufaClientUtil;
        }

        #region Public methods

        /// <summary>
        /// Execute installation routine
        /// </summary>
        public void ExecuteRoutine()
        {
            try
            {

                // Nothing is attempted until the guid, provisioning URL and token are all stored;
                // InstallIsAllowed repeats the same check.
                if (!this.ConfigurationsArePresent())
                {
                    // Ufa configurations are not present.
                    // Try again next time routine is triggered.
                    return;
                }

                // Installation is detected through the registry uninstall entry. An installed
                // agent is only synchronized here and never reinstalled.
                if (this._ufaClientUtil.IsInstalled())
                {
                    this.SynchronizeConfigurations();
                }
                else if (this.InstallIsAllowed() && this._ufaClientUtil.MsiIsNotRunning())
                {
                    // Reached only when the feature is enabled, the signed installer is valid,
                    // attempts remain under the limit, and the installer service is free within 20
                    // minutes. Because of short-circuiting, that wait is skipped when install is
                    // not allowed.
                    ProcessLauncher.ProcessExecutionResult installResult = this.Install();

                    // A zero exit code is not enough on its own; the registry must also show the
                    // agent. An MSI that exits 0 but registers nothing therefore still counts as a
                    // failure.
                    if (installResult != null && installResult.ExitCode == Configurations.SuccessExitCode &&
                        this._ufaClientUtil.IsInstalled())
                    {
                        // Provision agent
                        this.ProvisionAgent();
                        // Stamping the sync time here delays the next full provisioning validation
                        // by SynchIntervalInHours, even when ProvisionAgent itself failed.
                        this._ufaConfig.ConfigurationsSynchTime = DateTime.Now.Ticks;
                    }
                    else
                    {
                        // Increments InstallAttemptsCount; once it reaches
                        // MaxAllowedInstallAttempts, InstallIsAllowed refuses further installs
                        // until a success resets the count.
                        this.UpdateFailedStatus();
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Check For New Update Configs
        /// </summary>
        public void CheckForNewUpdateConfigs()
        {
            try
            {
                // Built without logging because this runs on every routine pass between
                // validations and would otherwise repeat the masked command in the trace log each
                // time.
                string updateConfigCommand = this.GetUpdateConfigCommand(false);

                // An empty command means building it failed, so nothing is compared or applied on
                // this pass.
                if (!string.IsNullOrEmpty(updateConfigCommand))
                {
                    // Compares the full Base64 command strings. Any change in proxy host, port,
                    // credentials, enabled flag or URL produces a different string and triggers an
                    // update.
                    if (!updateConfigCommand.Equals(this._ufaConfig.AppliedUpdateCommand))
                    {
                        // Update agent configurations including Proxy
                        this.UpdateAgentConfig();
                    }
                    else
                    {
                        // Also clears the attempt counter, since an agent whose config is already
                        // current is treated as healthy.
                        this.UpdateSuccessStatus();
                        this._logger.Trace("The latest update settings including proxy already have been applied.");
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Check agent provisioning state,
        /// trigger provisioning on demand
        /// </summary>
        public void ValidateProvisioning()
        {
            try
            {
                // Runs the agent executable, located through the service image path, with the
                // state flag. A non-zero code, or a null result when no executable or process was
                // found, leads to re-provisioning.
                ProcessLauncher.ProcessExecutionResult validationResult = this.ExecuteCommand(MspAgentProvisioningState);
                if (validationResult != null && validationResult.ExitCode == Configurations.SuccessExitCode)
                {
                    this.UpdateSuccessStatus();
                }
                else
                {
                    this.ProvisionAgent();
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Synchronize Ufa and MSP configurations
        /// </summary>
        public void SynchronizeConfigurations()
        {
            try
            {
                // ConfigurationsSynchTime holds ticks, so a stored 0 means year 1 and yields a
                // very large value. Example: last sync at 10:00 and now 16:30 gives 6.5 hours.
                double hoursSinceLastSynch = (DateTime.Now.Subtract(new DateTime(_ufaConfig.ConfigurationsSynchTime))).TotalHours;

                // Each pass runs either the full validation or the lighter update-config check,
                // never both.
                if (hoursSinceLastSynch >= this._ufaConfig.SynchIntervalInHours)
                {
                    this._logger.TraceFormat("Synchronising configurations. Hours since last synch: [ {0} ]",
                       hoursSinceLastSynch);

                    // Stamped before validating, so a failed validation still waits a full
                    // interval before the next full check.
                    this._ufaConfig.ConfigurationsSynchTime = DateTime.Now.Ticks;
                    this.ValidateProvisioning();
                }
                else
                {
                    this.CheckForNewUpdateConfigs();
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Check if the install is allowed
        /// </summary>
        public bool InstallIsAllowed()
        {
            // Enabled is tested first, so a disabled feature skips the file and signature work
            // done by ValidInstaller.
            if (this._ufaConfig.Enabled == TriState.TrueState &&
                this.ValidInstaller() &&
                this.ConfigurationsArePresent() &&
                this._ufaConfig.InstallAttemptsCount < this._ufaConfig.MaxAllowedInstallAttempts)
            {
                this._logger.Trace("Install is allowed.");
                return true;
            }
            else
            {
                this._logger.Trace("Install is not allowed at this moment.");
                // Logged on every refusal, whatever the cause, to show how close the counter is to
                // the limit.
                this._logger.TraceFormat("Install attempts count: [ {0} ]",
                    this._ufaConfig.InstallAttemptsCount);
                this._logger.TraceFormat("Max allowed install attempts: [ {0} ]",
                    this._ufaConfig.MaxAllowedInstallAttempts);
            }

            return false;
        }

        /// <summary>
        /// Verify if the installer is valid
        /// </summary>
        public bool ValidInstaller()
        {
            try
            {
                string installerFilePath = Path.Combine(Utility.GetBinFolder(), InstallerFileName);
                if (this._fileIoHelper.FileExists(installerFilePath, this._logger))
                {
                    // The helper reads the file's signer certificate; an unsigned file or a read
                    // error yields an empty string.
                    string thumbprint = this._ufaClientUtil.GetThumbprint(installerFilePath);
                    // Exact, case-sensitive match against the pinned thumbprint constant.
                    if (!string.IsNullOrEmpty(thumbprint) && thumbprint.Equals(Configurations.Thumbprint))
                    {
                        this._logger.Trace("Detected valid installer.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Invalid installer. Failed to execute Error: {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Update success status
        /// </summary>
        public void UpdateSuccessStatus()
        {
            try
            {
                // The success and failure helpers keep status and counter in step: success marks
                // the agent Installed and sets the count back to zero.
                this.SetInstallationStatus(UfaInstallationStatus.Installed);
                this._ufaConfig.InstallAttemptsCount = 0;
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Update failed status
        /// </summary>
        public void UpdateFailedStatus()
        {
            try
            {
                this.SetInstallationStatus(UfaInstallationStatus.InstallFailed);
                // Install, provisioning and update failures each add one. Reaching the maximum
                // blocks only new installs; provisioning and updates of an installed agent still
                // run.
                this._ufaConfig.InstallAttemptsCount++;
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Set the installation status
        /// </summary>
        /// <param name="newValue"></param>
        public void SetInstallationStatus(UfaInstallationStatus newValue)
        {
            try
            {
                // Writes only on change, so repeated passes with the same outcome neither log nor
                // rewrite the stored status.
                if (this._ufaConfig.InstallationStatus != newValue)
                {
                    this._logger.TraceFormat("Setting installation status from [ {0} ] to [ {1} ]",
                        this._ufaConfig.InstallationStatus,
                        newValue);
                    this._ufaConfig.InstallationStatus = newValue;
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Start installation
        /// </summary>
        private ProcessLauncher.ProcessExecutionResult Install()
        {
            try
            {
                this._logger.Trace("Starting to install.");
                string installerFilePath = Path.Combine(Utility.GetBinFolder(), InstallerFileName);
                if (this._fileIoHelper.FileExists(installerFilePath, this._logger))
                {
                    // The installer is copied to the temp folder with overwrite before running, so
                    // msiexec works on the temp copy and the bin copy is left as it is.
                    string tempInstallerPath = Path.Combine(Utility.GetTempFolder(), InstallerFileName);
                    this._fileIoHelper.FileCopy(installerFilePath, tempInstallerPath, true, this._logger);

                    // Confirms that the copy is present before msiexec is launched.
                    if (this._fileIoHelper.FileExists(tempInstallerPath, this._logger))
                    {
                        string tempLogFilePath = Path.Combine(Utility.GetTempFolder(), LogName);
                        // Shape: " /qn /i " followed by the quoted temp installer, then " /L*V "
                        // and the quoted temp log path.
                        string commandLine = MsiQuietCommands + Utility.SQLQuote(tempInstallerPath) + LogCommand +
                                                Utility.SQLQuote(tempLogFilePath);
                        this._logger.TraceFormat("Install command line: [ {0} ]", commandLine);

                        ProcessLauncher.ProcessExecutionResult msiResult = this._ufaClientUtil.ExecuteProcess(Configurations.MsiStartExecutable,
                            commandLine);

                        // A null launcher result falls through to return null, which
                        // ExecuteRoutine treats as a failed install.
                        if (msiResult != null)
                        {
                            this._logger.TraceFormat("Installer exit code: [{0}]", msiResult.ExitCode);
                            return msiResult;
                        }
                    }
                    else
                    {
                        this._logger.Trace("Msp agent installer is not present in temp folder.");
                    }
                }
                else
                {
                    this._logger.Trace("Msp agent installer is not present in bin folder.");
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Provision agent
        /// </summary>
        private void ProvisionAgent()
        {
            try
            {
                this._logger.Trace("Starting to provision.");
                // The service is stopped before the agent executable runs and started again
                // afterwards, whatever the outcome. The calls in between catch their own
                // exceptions, so StartService is normally reached.
                this._ufaClientUtil.StopService();

                // An empty command makes ExecuteCommand return null, which is counted as a
                // failure.
                string provisionCommand = this.GetProvisionCommand();
                ProcessLauncher.ProcessExecutionResult provisionResult = this.ExecuteCommand(provisionCommand);
                if (provisionResult != null && provisionResult.ExitCode == Configurations.SuccessExitCode)
                {
                    this.UpdateSuccessStatus();
                    // Records the update command that matches the proxy just provisioned. The next
                    // CheckForNewUpdateConfigs then sees no difference and skips a redundant
                    // update.
                    string updateConfigCommand = this.GetUpdateConfigCommand(false);
                    this._ufaConfig.AppliedUpdateCommand = updateConfigCommand;
                }
                else
                {
                    this.UpdateFailedStatus();
                }

                this._ufaClientUtil.StartService();
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Update agent configurations: Proxy
        /// </summary>
        private void UpdateAgentConfig()
        {
            try
            {
                // Built with logging here, because this command is about to be applied.
                string updateConfigCommand = this.GetUpdateConfigCommand(true);

                if (!string.IsNullOrEmpty(updateConfigCommand))
                {
                    this._logger.Trace("Starting to update proxy.");
                    this._ufaClientUtil.StopService();

                    ProcessLauncher.ProcessExecutionResult updateResult = ExecuteCommand(updateConfigCommand);
                    if (updateResult != null && updateResult.ExitCode == Configurations.SuccessExitCode)
                    {
                        // Saved only on success, so after a failed update the commands still
                        // differ and the update is retried on the next pass.
                        this._ufaConfig.AppliedUpdateCommand = updateConfigCommand;
                        this.UpdateSuccessStatus();
                    }
                    else
                    {
                        this.UpdateFailedStatus();
                    }

                    this._ufaClientUtil.StartService();
                }
                else
                {
                    this._logger.Trace("Proxy configurations are not present.");
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Execute msp agent command
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private ProcessLauncher.ProcessExecutionResult ExecuteCommand(string command)
        {
            try
            {
                // The executable path is the MspAgent service's image path; when the service does
                // not exist, this is empty and no command can run.
                string installLocation = this._ufaClientUtil.GetInstallLocation();

                if (!string.IsNullOrEmpty(installLocation))
                {
                    this._logger.TraceFormat("Install location: [ {0} ]", installLocation);

                    // An empty command with a valid location returns null without logging a
                    // reason.
                    if (!string.IsNullOrEmpty(command))
                    {
                        ProcessLauncher.ProcessExecutionResult result = this._ufaClientUtil.ExecuteProcess(installLocation,
                            command);

                        if (result != null)
                        {
                            if (!string.IsNullOrEmpty(result.ProcessOutput))
                            {
                                this._logger.TraceFormat("Process output: [{0}]", result.ProcessOutput);
                            }
                            if (!string.IsNullOrEmpty(result.ProcessErrorOutput))
                            {
                                this._logger.TraceFormat("Process error output: [{0}]", result.ProcessErrorOutput);
                            }
                            this._logger.TraceFormat("Execute command exit code: [{0}]", result.ExitCode);
                            return result;
                        }
                    }
                }
                else
                {
                    this._logger.Trace("Failed to execute command. Install location was not detected.");
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Check if Ufa configurations are present
        /// </summary>
        private bool ConfigurationsArePresent()
        {
            try
            {
                // All three values must be non-empty. Missing any one blocks the routine, install
                // permission and building the provisioning command.
                if (!string.IsNullOrEmpty(this._ufaConfig.MspAgentGuid) &&
                    !string.IsNullOrEmpty(this._ufaConfig.ProvisionURL) &&
                    !string.IsNullOrEmpty(this._ufaConfig.Token))
                {
                    this._logger.Info("Install configurations are present.");
                    return true;
                }
                this._logger.Error("Install configurations are not present. Suspending install.");
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Get Provision command
        /// </summary>
        /// <returns></returns>
        public string GetProvisionCommand()
        {
            try
            {
                if (this.ConfigurationsArePresent())
                {
                    // NullValueHandling.Ignore drops any null member from the JSON, while empty
                    // strings are still written.
                    ProvisionConfig provisionConfig = new ProvisionConfig()
                    {
                        Token = this._ufaConfig.Token,
                        Guid = this._ufaConfig.MspAgentGuid,
                        ProvisionConfigUrl = this._ufaConfig.ProvisionURL,
                        Proxy = this._ufaClientUtil.BuildProxy()
                    };

                    string json = JsonConvert.SerializeObject(provisionConfig,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    // Base64 keeps the JSON's quotes and spaces off the command line, leaving one
                    // token after the flag.
                    string provisionCommand = MspAgentProvisionCmd + Utility.Base64Encode(json);

                    // Must stay after the real command is built, because masking overwrites the
                    // token, user and key on this same object.
                    this.LogSafeProvisionCommand(provisionConfig);

                    return provisionCommand;
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Write log safe provision command
        /// </summary>
        /// <param name="provisionConfig">Provision config</param>
        public void LogSafeProvisionCommand(ProvisionConfig provisionConfig)
        {
            try
            {
                if (provisionConfig == null)
                {
                    return;
                }

                // The token is always masked. User and key are masked only when set, so the log
                // still shows whether credentials are configured.
                provisionConfig.Token = Configurations.HiddenValue;

                if (!string.IsNullOrEmpty(provisionConfig.Proxy.User))
                {
                    provisionConfig.Proxy.User = Configurations.HiddenValue;
                }

                if (!string.IsNullOrEmpty(provisionConfig.Proxy.Key))
                {
                    provisionConfig.Proxy.Key = Configurations.HiddenValue;
                }

                string json = JsonConvert.SerializeObject(provisionConfig,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                // The logged command is still Base64, so the masked values only show after
                // decoding.
                string provisionCommand = MspAgentProvisionCmd + Utility.Base64Encode(json);
                this._logger.TraceFormat("ProvisionAgent command: [ {0} ]", provisionCommand);
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Get Proxy update command
        /// </summary>
        /// <returns></returns>
        public string GetUpdateConfigCommand(bool logCommand = true)
        {
            try
            {
                // When no proxy is configured, BuildProxy returns a disabled empty proxy, so a
                // command is still produced; only a null from an error gives an empty result.
                Proxy proxy = this._ufaClientUtil.BuildProxy();

                if (proxy != null)
                {
                    UpdateConfig updateConfig = new UpdateConfig() { Proxy = proxy };

                    // Without a stored URL the constructor's empty string remains and is
                    // serialized, since Ignore drops only nulls.
                    if (!string.IsNullOrEmpty(this._ufaConfig.ProvisionURL))
                    {
                        updateConfig.ProvisionConfigUrl = this._ufaConfig.ProvisionURL;
                    }

                    string json = JsonConvert.SerializeObject(updateConfig,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    string updateConfigCommand = MspAgentUpdateCmd + Utility.Base64Encode(json);

                    if (logCommand)
                    {
                        // Masking changes this same object, which is harmless only because the
                        // command string was already built from it.
                        this.LogSafeUpdateConfigCommand(updateConfig);
                    }

                    return updateConfigCommand;
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Write log safe proxy update command
        /// </summary>
        /// <param name="updateConfig">Update config</param>
        public void LogSafeUpdateConfigCommand(UpdateConfig updateConfig)
        {
            try
            {
                if (updateConfig == null)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(updateConfig.Proxy.User))
                {
                    updateConfig.Proxy.User = Configurations.HiddenValue;
                }

                if (!string.IsNullOrEmpty(updateConfig.Proxy.Key))
                {
                    updateConfig.Proxy.Key = Configurations.HiddenValue;
                }

                string json = JsonConvert.SerializeObject(updateConfig,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                string proxyUpdateCommand = MspAgentUpdateCmd + Utility.Base64Encode(json);
                this._logger.TraceFormat("Proxy update command: [ {0} ]", proxyUpdateCommand);
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Cache binaries for uninstall process
        /// </summary>
        public void CacheUninstallFiles()
        {
            try
            {
                // Resolves to CommonApplicationData\MspAgent\Tools, the same folder the uninstall
                // command writes its MSI log to.
                string ufaToolsPath = this._ufaClientUtil.GetCacheFolderPath();

                if (string.IsNullOrEmpty(ufaToolsPath))
                {
                    this._logger.Error("Invalid cache path.");
                    return;
                }

                if (!this._fileIoHelper.DirectoryExists(ufaToolsPath, this._logger))
                {
                    // The folder is created only when missing; if creation fails, the copy is
                    // abandoned.
                    bool success = this._fileIoHelper.CreateProtectedFolder(ufaToolsPath, this._logger);
                    if (!success)
                    {
                        this._logger.Error("Failed to create cache folder.");
                        return;
                    }
                }

                // The list is copied into the cache folder. CopyFiles wraps the whole loop in one
                // try, so the first file that cannot be copied stops the remaining ones.
                List<string> filesToMoveList = new List<string>
                {
                    "Framework.dll",
                    "UfaMaintenance.dll",
                    "log4net.dll",
                    "UfaUtil.exe",
                    "log4netSimple.config",
                };

                this._ufaClientUtil.CopyFiles(Utility.GetBinFolder(), ufaToolsPath, filesToMoveList);
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }
        #endregion
    }
}
