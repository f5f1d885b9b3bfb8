/*
 * Declares what a client helper must provide: install checks and lookups (state, location,
 * uninstall string, cache folder), an installer-running check, service start and stop, proxy
 * building, process execution, copying listed files and reading a file thumbprint.
 */
using dradaria.agent.framework.util;
using System.Collections.Generic;
using dradaria.agent.UfaMaintenance.Config;

namespace dradaria.agent.UfaMaintenance
{
	public interface IUfaClientUtil
	{
		bool IsInstalled();

		string GetInstallLocation();

		string GetUninstallString();

		string GetCacheFolderPath();

		bool MsiIsNotRunning();

		void StartService();

		void StopService();

		Proxy BuildProxy();

		ProcessLauncher.ProcessExecutionResult ExecuteProcess(string path, string commandline);

		void CopyFiles(string fromDir, string toDir, IEnumerable<string> filesToMoveList);

		string GetThumbprint(string filePath);
	}
}
