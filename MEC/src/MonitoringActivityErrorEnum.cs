
/*
 * Error codes for the monitoring-activity plug-in, numbered upward from 4201: Unknown is 4201,
 * LoggingStopped 4212.
 */
namespace MEC
{
	public enum MonitoringActivityErrorEnum
	{
		Unknown = 4201,
		MiddleManInitFailed,
		SettingsLoadFailed,
		PluginAssemblyNotFound,
		PluginTypeNotFound,
		PluginTypeNotSupported,
		PluginInitFailed,
		ProcessingFailed,
		PropertyDataCorrupt,
		MiddleManObjectCorrupt,
		PluginProcessingFailed,
		LoggingStopped,
	}
}
