/*
 * Wraps a log4net logger behind IAgentLog and adds a trace level, which log4net's ILog has no
 * method for, by writing through the underlying ILogger. TriState, a three-valued flag, is
 * declared beside it.
 */
using System;
using log4net;
using log4net.Core;

namespace dradaria.agent
{
	public enum TriState
	{
		FalseState,
		TrueState,
		Unknown
	}
}

namespace dradaria.agent.framework
{
	public interface IAgentLog
	{
		void Trace(string message);
		void TraceFormat(string format, params object[] args);
		void Info(string message);
		void InfoFormat(string format, params object[] args);
		void Warn(string message);
		void Error(string message);
		void ErrorFormat(string format, params object[] args);
	}

	/// <summary>
	/// The agent's logger over log4net, with log4net's TRACE level for Trace.
	/// </summary>
	public class AgentLog : IAgentLog
	{
		private readonly ILog _log;

		public AgentLog(ILog log)
		{
			this._log = log;
		}

		/// <summary>
		/// These report the levels of the wrapped ILog. There is no trace counterpart; TraceFormat
		/// checks that level itself.
		/// </summary>
		public bool IsDebugEnabled { get { return _log.IsDebugEnabled; } }
		public bool IsInfoEnabled { get { return _log.IsInfoEnabled; } }
		public bool IsErrorEnabled { get { return _log.IsErrorEnabled; } }
		public bool IsFatalEnabled { get { return _log.IsFatalEnabled; } }

		public void Trace(string message)
		{
			// Passing typeof(AgentLog) as the boundary type makes log4net report the caller of
			// Trace, not this wrapper, as the event's location.
			_log.Logger.Log(typeof(AgentLog), Level.Trace, message, null);
		}

		public void TraceFormat(string format, params object[] args)
		{
			// Checked first so the string is formatted only when TRACE is enabled; the other
			// Format methods leave that check to log4net.
			if (_log.Logger.IsEnabledFor(Level.Trace))
			{
				Trace(string.Format(format, args));
			}
		}

		public void Debug(string message) { _log.Debug(message); }
		public void DebugFormat(string format, params object[] args) { _log.DebugFormat(format, args); }
		public void Info(string message) { _log.Info(message); }
		public void InfoFormat(string format, params object[] args) { _log.InfoFormat(format, args); }
		public void Warn(string message) { _log.Warn(message); }
		public void Error(string message) { _log.Error(message); }
		public void ErrorFormat(string format, params object[] args) { _log.ErrorFormat(format, args); }
		public void Fatal(string message, Exception ex) { _log.Fatal(message, ex); }
	}
}
