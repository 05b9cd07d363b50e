using System;

namespace MEC
{
	/// <summary>A failure of the monitoring-activity plug-in, reported to its host with its error code.</summary>
	[Serializable]
	public class MonitoringActivityException : Exception
	{
		public MonitoringActivityErrorEnum Error { get; }

		public MonitoringActivityException(MonitoringActivityErrorEnum error)
			: this(error, null)
		{
		}

		public MonitoringActivityException(MonitoringActivityErrorEnum error, Exception innerException)
			: base(string.Format("{0} ({1})", error, (int)error), innerException)
		{
			Error = error;
			HResult = (int)error;
		}
	}
}
