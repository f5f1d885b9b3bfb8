/*
 * Runs the maintenance routine on a single background worker, fed by a timer and by changes to the
 * MaintenanceStatus config item. Both the timer's Elapsed and the config callback go through
 * EnqueueExecuteAction, which queues a work item only when none is pending, so repeated requests
 * collapse into one. DoWork, the worker's task, resets the timer interval to thirty minutes and
 * runs UfaClient.ExecuteRoutine only when Enabled is TrueState. Start must be called before any
 * run happens, and Stop disables the timer before stopping the worker.
 */
using System;
using System.Diagnostics;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.UfaMaintenance
{
	public class UfaMaint
	{
		#region Singleton Instance
		private static readonly UfaMaint instance = new UfaMaint();

		private readonly TriggeredThreadUsingDelegates _triggeredThread;
		private readonly TimerReplacement _maintenanceTimer;
		private readonly AgentLog _logger;

		private UfaMaint()
		{
			this._logger = new AgentLog(LogManager.GetLogger(typeof(UfaMaint)));
			// The worker's queue is capped at 10 items.
			this._triggeredThread = new TriggeredThreadUsingDelegates(Configurations.MaintenanceThreadName, Configurations.ThirtyMinMs)
			{
				Logger = this._logger,
				MaxQueueSize = 10
			};
			this._triggeredThread.ExecuteTask += this.DoWork;

			this._maintenanceTimer = new TimerReplacement(Configurations.MaintenanceTimer, this._logger, 1000);
			
			// A tick only requests a run; the work itself happens on the worker thread.
			this._maintenanceTimer.Elapsed += this.EnqueueExecuteAction;

			// A MaintenanceStatus notification, such as the one UfaConfigReader sends, ends up
			// requesting a run through OnConfigItemChanged.
			AgentConfigManager.RegisterConfigItem(Configurations.MaintenanceStatus, this.OnConfigItemChanged);
		}

		public static UfaMaint Instance
		{
			get
			{
				return instance;
			}
		}
		#endregion
		#region Public method

		public void Start()
		{
			try
			{
				if (this._triggeredThread != null)
				{
					this._triggeredThread.Start();
					this._logger.Trace("Maintenance started.");
				}
				
				if (this._maintenanceTimer != null)
				{
					this._maintenanceTimer.Enabled = true;
					this._logger.Trace("Maintenance timer enabled.");
				}

				// Caches the uninstall files on every Start, after the worker and timer are
				// running; a failure here is logged like the others.
				var ufaClient = new UfaClient();
				ufaClient.CacheUninstallFiles();
			}
			catch (Exception ex)
			{
				this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
			}
		}

		public void Stop()
		{
			try
			{
				// Disabling the timer first stops new requests from reaching a worker that is
				// shutting down.
				if (this._maintenanceTimer != null)
				{
					this._maintenanceTimer.Enabled = false;
				}
				
				if (this._triggeredThread != null)
				{
					this._triggeredThread.Stop();
				}
				
				this._logger.Trace("Maintenance stopped.");
			}
			catch (Exception ex)
			{
				this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Zero or negative values are ignored, and an equal interval is not set again, so the
		/// repeated call in DoWork logs only when the interval actually changes.
		/// </summary>
		public void UpdateMaintenanceTimerInterval(int interval)
		{
			if (interval > 0 && this._maintenanceTimer != null && this._maintenanceTimer.Interval != interval)
			{
				this._maintenanceTimer.Interval = interval;
				this._logger.TraceFormat("Setting maintenance timer interval to: {0}", this._maintenanceTimer.Interval);
			}
		}
		#endregion

		#region Private method

		private void EnqueueExecuteAction()
		{
			try
			{
				this._logger.TraceFormat("Enqueue execute action. Current count: [ {0} ]", this._triggeredThread.PendingItems);

				// When an item is already waiting, the request is dropped instead of being queued
				// a second time.
				if (this._triggeredThread != null && this._triggeredThread.PendingItems < 1)
				{
					this._triggeredThread.Enqueue(Configurations.MaintenanceStatus);
				}
			}
			catch (Exception ex)
			{
				this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Key and values are only logged; every change to the registered item leads to the same
		/// request.
		/// </summary>
		private void OnConfigItemChanged(string key, string value, string oldValue = null)
		{
			try
			{
				if (this._logger != null)
				{
					this._logger.TraceFormat("On config items changed. Received key: [ {0} ] value: [ {1} ]", key, value);
				}

				this.EnqueueExecuteAction();
			}
			catch (Exception ex)
			{
				this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
			}
		}

		private void DoWork(object arg)
		{
			try
			{
				this._logger.TraceFormat("Starting to execute. Feature enabled: [ {0} ]", UfaConfig.Instance.Enabled.ToString());
				// 30 minutes between subsequent timer-driven runs.
				this.UpdateMaintenanceTimerInterval(Configurations.ThirtyMinMs);

				// For any state other than TrueState the pass ends after the interval reset;
				// otherwise a new UfaClient is built for each run.
				if (UfaConfig.Instance.Enabled == TriState.TrueState)
				{
					var ufaClient = new UfaClient();
					ufaClient.ExecuteRoutine();
				}
			}
			catch (Exception ex)
			{
				this._logger.ErrorFormat("Failed to execute Error: {0}", ex.Message);
			}
		}
		#endregion
	}
}
