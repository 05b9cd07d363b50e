using System;
using System.Collections.Generic;
using System.Threading;
using ML.Svc;
using MEC.QAS;
using MEC.ConfigurationServices;
using MEC.Configuration;
using MEC.Configuration.Base;
using MessageQueue;

namespace MEC
{
	/// <summary>
	/// The monitoring-activity plug-in as its service host loads it: takes each scanned message
	/// off the host's queue and has a MonitoringActivityThread log it to the dashboard.
	/// </summary>
	public class MonitoringActivity
	{
		private const string _plugname = "MonitoringActivity";

		/// <summary>A failed message, back on the queue, is tried again after this wait; so is an empty queue.</summary>
		private static readonly TimeSpan _retryWait = TimeSpan.FromSeconds(1);

		/// <summary>Modules (SCANMODULE values) whose messages are not logged.</summary>
		public List<int> excludedModules = new List<int>();

		private readonly IServiceHost _host;
		private readonly FolderQueue _queue;
		private readonly ReaderWriterLock _stopLock = new ReaderWriterLock();
		private readonly ManualResetEvent _evStop = new ManualResetEvent(false);
		private Thread _worker;

		public MonitoringActivity(IServiceHost host, FolderQueue queue)
		{
			_host = host;
			_queue = queue;
		}

		/// <summary>
		/// Opens the configuration the configuration server keeps and starts taking messages;
		/// false, reported to the host, when the server cannot be reached.
		/// </summary>
		public bool Start()
		{
			MonitoringActivityThread thread;
			_evStop.Reset();
			try
			{
				RemotingHelper helper = (RemotingHelper)new RemotingActivator().GetObject(typeof(RemotingHelper));
				ConfigurationService.CreateInstance().Init(helper.GetProductFolder());
				thread = new MonitoringActivityThread(this, _stopLock, _evStop, _host);
			}
			catch (Exception ex)
			{
				_host.LogException(_plugname, new MonitoringActivityException(MonitoringActivityErrorEnum.SettingsLoadFailed, ex));
				return false;
			}
			_worker = new Thread(() => Run(thread)) { IsBackground = true, Name = _plugname };
			_worker.Start();
			return true;
		}

		private void Run(MonitoringActivityThread thread)
		{
			TimeSpan wait = TimeSpan.Zero;
			while (!_evStop.WaitOne(wait))
			{
				QueuedMessage message = _queue.Peek();
				if (null == message)
				{
					wait = _retryWait;
					continue;
				}
				ProcessContext context = new ProcessContext(_queue, message);
				thread.ProcessMessage(context);
				wait = context.bSuccess ? TimeSpan.Zero : _retryWait;
			}
		}

		/// <summary>Stops taking messages once the one in hand is done; returns when the plug-in has stopped.</summary>
		public void Stop()
		{
			_stopLock.AcquireWriterLock(-1);
			_evStop.Set();
			_stopLock.ReleaseWriterLock();
			if (null != _worker)
				_worker.Join();
		}
	}
}
