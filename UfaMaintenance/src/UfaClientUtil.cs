/*
 * Wraps the machine-level operations the client needs. These are registry lookups for the
 * installed agent's version and uninstall string, starting and stopping the MspAgent service with
 * one-minute timeouts, and launching processes with a one-hour limit. It also reads a file's
 * signing thumbprint, copies files, and turns the server proxy setting into a Proxy object. Only a
 * logger is kept. Each method catches its own exceptions and logs them; those that return a value
 * give false, empty or null.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.UfaMaintenance.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace dradaria.agent.UfaMaintenance
{
    public class UfaClientUtil : IUfaClientUtil
    {
        /// <summary>
        /// On 64-bit Windows the WOW6432Node branch is read, where 32-bit installers register. The
        /// helper is given the DisplayName value to match and the value name to read back.
        /// </summary>
        private const string RegistryUninstallKey64Bit = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string RegistryUninstallKey32Bit = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string RegistryDisplayName = "DisplayName";
        private const string RegistryDisplayVersion = "DisplayVersion";
        private const string NameInRegistry = "MSP Core Agent";
        private const string UninstallString = "UninstallString";
        public const string MsiLogName = "ufamsi.log";

        private readonly IAgentLog _logger;

        public UfaClientUtil(IAgentLog logger)
        {
            this._logger = logger;
        }

        /// <summary>
        /// Check that msp agent is installed
        /// </summary>
        public bool IsInstalled()
        {
            try
            {
                string registryPath = RegistryUtil.Is64BitWindows()
                        ? RegistryUninstallKey64Bit
                        : RegistryUninstallKey32Bit;

                string displayVersion = RegistryUtil.GetDataBy_KeyValueNameAndValueData64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE,
                    registryPath, RegistryDisplayName, NameInRegistry, RegistryDisplayVersion);

                // Any non-empty DisplayVersion counts as installed; no version is compared.
                if (!string.IsNullOrEmpty(displayVersion))
                {
                    this._logger.TraceFormat("Detected installed agent. Version: [ {0} ]", displayVersion);
                    return true;
                }
                this._logger.Trace("Did not detect installed agent.");
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Start MspAgent service
        /// </summary>
        public void StartService()
        {
            try
            {
                // When the service does not exist, for example before the first install, nothing
                // is done.
                if (ServiceUtil.ServiceExists(Configurations.MspAgentServiceName))
                {
                    // TimeSpan(days, hours, minutes, seconds): 0, 0, 1, 0 is one minute.
                    TimeSpan timeoutSpan = new TimeSpan(0, 0, 1, 0); // 1 Minute timeout

                    ServiceUtil.StartService(Configurations.MspAgentServiceName, true, timeoutSpan);
                    this._logger.TraceFormat("Started service: [ {0} ]",
                        Configurations.MspAgentServiceName);
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stop MspAgent service
        /// </summary>
        public void StopService()
        {
            try
            {
                if (ServiceUtil.ServiceExists(Configurations.MspAgentServiceName))
                {
                    TimeSpan timeoutSpan = new TimeSpan(0, 0, 1, 0); // 1 Minute timeout

                    ServiceUtil.StopService(Configurations.MspAgentServiceName, true, timeoutSpan);
                    this._logger.TraceFormat("Stopped service: [ {0} ]",
                        Configurations.MspAgentServiceName);
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Get MspAgent uninstall client command
        /// </summary>
        public string GetUninstallString()
        {
            try
            {
                string registryPath = RegistryUtil.Is64BitWindows()
                       ? RegistryUninstallKey64Bit
                       : RegistryUninstallKey32Bit;

                string uninstallString = RegistryUtil.GetDataBy_KeyValueNameAndValueData64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE,
                    registryPath,
                    RegistryDisplayName,
                    NameInRegistry,
                    UninstallString);

                // Example: a stored "MsiExec.exe /I{X}" gets the quiet flag after the executable
                // name, and its "/I" becomes " /x ", giving "MsiExec.exe /qn   /x {X}": a quiet
                // uninstall instead of an install.
                if (!string.IsNullOrEmpty(uninstallString))
                {
                    // Inserts " /qn " right after the first 11 characters, the length of
                    // "msiexec.exe"; this assumes the stored string starts with that executable.
                    string argsAdded = uninstallString.Insert(Configurations.MsiStartExecutable.Length, " /qn ");

                    //'/I' (Install)
                    string commandWithoutLog = argsAdded.Replace("/I", " /x ").Replace("/i", " /x ");

                    string ufaToolsPath = this.GetCacheFolderPath();
                    string logPath = Path.Combine(ufaToolsPath, MsiLogName);

                    // Wrapped as /C "..." in the form cmd.exe expects, with a verbose MSI log
                    // written into the cache Tools folder.
                    string command = "/C \"" + commandWithoutLog + " /L*V " + logPath + "\"";

                    this._logger.TraceFormat("Uninstall string original: [ {0} ]",
                        uninstallString);
                    this._logger.TraceFormat("Uninstall string with args: [ {0} ]",
                        command);
                    return command;
                }
                else
                {
                    this._logger.Trace("Did not detect uninstall string.");
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the installation location
        /// </summary>
        public string GetInstallLocation()
        {
            try
            {
                if (ServiceUtil.ServiceExists(Configurations.MspAgentServiceName))
                {
                    // ExecuteCommand uses this image path directly as the executable to launch.
                    return ServiceUtil.GetServiceImagePath(Configurations.MspAgentServiceName, this._logger);
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Check if MSI installer is running
        /// </summary>
        public bool MsiIsNotRunning()
        {
            try
            {
                // TimeSpan(0, 0, 20, 0) is 20 minutes; a false result is reported as another MSI
                // running.
                TimeSpan maxAllowedWaitSpan = new TimeSpan(0, 0, 20, 0); // 20 Minutes
                bool success = Utility.WaitForInstallerServiceToBeFree(maxAllowedWaitSpan);
                if (!success)
                {
                    this._logger.Warn("Some MSI is running.");
                }
                else
                {
                    this._logger.Warn("Other MSI is not running.");
                }
                return success;
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Execute external process
        /// </summary>
        /// <param name="path">Path to executable</param>
        /// <param name="commandline">Commands</param>
        /// <returns>ProcessExecutionResult</returns>
        public ProcessLauncher.ProcessExecutionResult ExecuteProcess(string path, string commandline)
        {
            try
            {
                ProcessLauncher launcher = new ProcessLauncher();
                // The timeout is 3600 seconds. A launcher exception is logged and turned into a
                // null result, which callers count as failure.
                return launcher.LaunchProcess(path,
                    commandline,
                    Configurations.TimeOutOneHourSeconds,
                    _logger,
                    false);
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Get cache folder
        /// </summary>
        public string GetCacheFolderPath()
        {
            try
            {
                // On Windows this is the machine-wide application data folder, typically
                // C:\ProgramData, which is shared by all users.
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(commonAppData,
                    Configurations.MspAgentServiceName, Configurations.Tools);
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute. Error: {0}", ex.StackTrace);
            }

            return string.Empty;
        }

        /// <summary>
        /// Copy files from one directory to another
        /// </summary>
        /// <param name="fromDir">Source directory</param>
        /// <param name="toDir">Target directory</param>
        /// <param name="filesToMoveList">Files to move</param>
        public void CopyFiles(string fromDir, string toDir, IEnumerable<string> filesToMoveList)
        {
            try
            {
                // One try covers the whole loop, so the first failing copy stops the rest;
                // existing target files are overwritten.
                foreach (var file in filesToMoveList)
                {
                    string filePath = Path.Combine(fromDir, file);
                    string toFilePath = Path.Combine(toDir, file);
                    File.Copy(filePath, toFilePath, true);

                    this._logger.InfoFormat("Copying file: {0} to location: {1}",
                                                                            filePath,
                                                                            toFilePath
                                                                            );
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Build proxy for the current environment
        /// </summary>
        public Proxy BuildProxy()
        {
            try
            {
                // An empty server proxy yields a disabled Proxy with empty fields, not null, so
                // callers still serialize a complete proxy object.
                if (string.IsNullOrEmpty(ServerConfig.Instance.Proxy))
                {
                    this._logger.Trace("Proxy is not configured.");
                    return new Proxy();
                }

                Proxy proxy = new Proxy
                {
                    Enabled = Configurations.True
                };

                // Set proxy username and password
                if (!string.IsNullOrEmpty(ServerConfig.Instance.ProxyUserName) &&
                    !string.IsNullOrEmpty(ServerConfig.Instance.ProxyPassword))
                {
                    // Credentials are set only as a pair; a user name without a password leaves
                    // both empty.
                    proxy.User = ServerConfig.Instance.ProxyUserName;
                    proxy.Key = ServerConfig.Instance.ProxyPassword;
                }

                // Set host and port
                if (ServerConfig.Instance.Proxy.Contains(":"))
                {
                    // Splits at the final colon. Example: "proxy.local:8080" gives host
                    // "proxy.local" and port "8080". "proxy.local:abc" or "proxy.local:0" keeps
                    // the whole string as the host, with an empty port.
                    var lastIndex = ServerConfig.Instance.Proxy.LastIndexOf(':');
                    if (lastIndex != -1)
                    {
                        string portStr = ServerConfig.Instance.Proxy.Substring(lastIndex + 1);

                        int port;
                        bool success = int.TryParse(portStr, out port);
                        if (success && port > 0)
                        {
                            proxy.Host = ServerConfig.Instance.Proxy.Substring(0, lastIndex);
                            proxy.Port = portStr;
                        }
                        else
                        {
                            proxy.Host = ServerConfig.Instance.Proxy;
                        }
                    }
                    else
                    {
                        proxy.Host = ServerConfig.Instance.Proxy;
                    }
                }
                else
                {
                    proxy.Host = ServerConfig.Instance.Proxy;
                }

                return proxy;
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
            // Null only after an exception; GetUpdateConfigCommand then returns an empty command.
            return null;
        }

        /// <summary>
        /// Provide file certificate thumbprint
        /// </summary>
        public string GetThumbprint(string filePath)
        {
            try
            {
                // Reads the signer certificate from the signed file; an unsigned file throws,
                // which ends as an empty result.
                X509Certificate x509Certificate = X509Certificate.CreateFromSignedFile(filePath);
                if (x509Certificate != null)
                {
                    // GetCertHashString gives the SHA-1 hash as uppercase hex, the same format as
                    // the pinned thumbprint.
                    string thumbprint = x509Certificate.GetCertHashString();
                    this._logger.TraceFormat("Thumbprint: [ {0} ]", thumbprint);
                    return thumbprint;
                }
            }
            catch (Exception ex)
            {
                this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
            }
            return string.Empty;
        }
    }
}
