/*
 * Shared names, file names, timeouts and exit codes used by the maintenance client and its helper;
 * nothing here holds state.
 */
using dradaria.agent.framework;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace dradaria.agent.UfaMaintenance
{
    public class Configurations
    {
        public const string MaintenanceTimer = "UfaMaintenanceTimer";
        public const string MaintenanceThreadName = "UfaMaintenanceThread";
        public const string MaintenanceStatus = "UfaMaintenanceStatus";
        public const string ApplianceConfig = "ApplianceConfig";

        public const string Guid = "YmUyMTdmNDYtYzc0ZS0xMWVkLWFmYTEtMDI0MmFjMTIwMDAy";
        /// <summary>
        /// Compared by exact string equality with the installer's signing-certificate hash, so it
        /// must stay uppercase hex with no spaces.
        /// </summary>
        public const string Thumbprint = "7784C980816E248DA4A55A7790288EB947FE8DCC";
        /// <summary>
        /// 30 × 60 × 1000 = 1,800,000 milliseconds.
        /// </summary>
        public const int ThirtyMinMs = 30 * 60 * 1000;
        /// <summary>
        /// Passed as the process-launch timeout in seconds: 1 × 60 × 60 = 3600.
        /// </summary>
        public const int TimeOutOneHourSeconds = 1 * 60 * 60;

        public const string UfaDeviceGuid = "UfaDeviceGuid";
        public const string UfaDeviceProvisioningToken = "UfaDeviceProvisioningToken";
        public const string MspAgentServiceName = "MspAgent";
        public const string UfaAgentProvisionUrl = "UfaAgentProvisionUrl";

        /// <summary>
        /// Its length, 11, is also used as the insertion point for quiet-mode arguments in the
        /// uninstall string.
        /// </summary>
        public const string MsiStartExecutable = "msiexec.exe";
        public const string Tools = "Tools";
        public const string CmdExe = "cmd.exe";
        /// <summary>
        /// Replaces the token, proxy user and proxy key before commands are logged.
        /// </summary>
        public const string HiddenValue = "***";
        public const string True = "true";
        public const string False = "false";

        public const int SuccessExitCode = 0;
        public const int FailedExitCode = 1;
    }
}
