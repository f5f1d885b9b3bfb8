// Stand-in for cmd.exe: "/C <command>" runs that command and returns its exit code.
using System;
using System.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

class Program
{
	static int Main(string[] args)
	{
		string command = string.Join(" ", args.SkipWhile(arg => !arg.Equals("/C", StringComparison.OrdinalIgnoreCase)).Skip(1)).Trim();
		// Splits at the first space and ignores quotes, pipes and &&, all of which cmd.exe
		// interprets.
		int split = command.IndexOf(' ');
		string program = split < 0 ? command : command.Substring(0, split);
		ProcessLauncher.ProcessExecutionResult result = new ProcessLauncher().LaunchProcess(program,
			split < 0 ? string.Empty : command.Substring(split + 1), 3600, new AgentLog(log4net.LogManager.GetLogger("cmd")), false);
		Console.Write(result.ProcessOutput);
		Console.Error.Write(result.ProcessErrorOutput);
		return result.ExitCode;
	}
}
