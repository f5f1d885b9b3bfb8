using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
	/// <summary>
	/// Base of the modules the agent host loads and runs with a DTORequest.
	/// </summary>
	public abstract class NBaseModule
	{
		protected string moduleName;

		protected NBaseModule()
		{
			this.Logger = new AgentLog(log4net.LogManager.GetLogger(GetType()));
		}

		public AgentLog Logger { get; private set; }

		public virtual DTOResponse Execute(DTORequest request)
		{
			return new DTOResponse();
		}
	}

	/// <summary>
	/// A task handed to a module: its parameters, the scheduler type that started it and its source.
	/// </summary>
	public class DTORequest
	{
		private readonly Hashtable _taskParameter;
		private readonly string _schedulerType;
		private readonly string _sufStr;

		public DTORequest(Hashtable taskParameter, string schedulerType, string sufStr)
		{
			this._taskParameter = taskParameter;
			this._schedulerType = schedulerType;
			this._sufStr = sufStr;
		}

		public Hashtable getTaskParameter() { return _taskParameter; }
		public string GetSchdulerType() { return _schedulerType; }
		public string getSufStr() { return _sufStr; }
	}

	/// <summary>
	/// A module's result: the asset data of a job, whether it succeeded and its error text.
	/// </summary>
	public class DTOResponse
	{
		public DTOResponse()
		{
			this.AssetData = new T_AssetData[0];
		}

		public DTOResponse(T_AssetData[] assetData, int jobId, bool success, string errorMessage)
		{
			this.AssetData = assetData;
			this.JobId = jobId;
			this.Success = success;
			this.ErrorMessage = errorMessage;
		}

		public DTOResponse(T_AssetData[] assetData, int jobId, bool success, string errorMessage, bool isFullScan)
			: this(assetData, jobId, success, errorMessage)
		{
			this.IsFullScan = isFullScan;
		}

		public DTOResponse(T_AssetData[] assetData, int jobId, bool success, string errorMessage, bool isFullScan, string scheduleType)
			: this(assetData, jobId, success, errorMessage, isFullScan)
		{
			this.ScheduleType = scheduleType;
		}

		public T_AssetData[] AssetData { get; private set; }
		public int JobId { get; private set; }
		public bool Success { get; private set; }
		public string ErrorMessage { get; private set; }
		public bool IsFullScan { get; private set; }
		public string ScheduleType { get; private set; }
	}

	public static class Keys
	{
		public const string SCHEDULER_RUN_ONCE = "RunOnce";
		public const string ASSET_DISCO_PROPERTY = "AssetDiscoProperty";
		public const string ASSET_DISCO_JOBID = "AssetDiscoJobId";
		public const string LOCAL_ASSET_SCAN_TYPE = "LocalAssetScanType";
		public const string ASSET_DISCO_PORTS = "AssetDiscoPorts";
		public const string ASSET_DISCO_MIBOID = "AssetDiscoMibOid";
	}

	/// <summary>
	/// Signals that the management service's asset data changed.
	/// </summary>
	public static class MSPAEvent
	{
		public static event EventHandler Changed;

		public static void OnChanged()
		{
			EventHandler handler = Changed;
			if (handler != null)
			{
				handler(null, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Holds responses waiting to be submitted to the server, in order.
	/// </summary>
	public class DataSender
	{
		private static readonly DataSender instance = new DataSender();
		private readonly Queue<KeyValuePair<DTOResponse, int>> _queue = new Queue<KeyValuePair<DTOResponse, int>>();

		public static DataSender getInstance()
		{
			return instance;
		}

		public void EnqueueForSubmit(DTOResponse response, int jobId)
		{
			lock (_queue)
			{
				_queue.Enqueue(new KeyValuePair<DTOResponse, int>(response, jobId));
			}
		}

		public KeyValuePair<DTOResponse, int>[] Pending
		{
			get { lock (_queue) { return _queue.ToArray(); } }
		}
	}
}
