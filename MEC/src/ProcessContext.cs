using System.Collections;
using MessageQueue;

namespace MEC.QAS
{
	/// <summary>
	/// One message taken from the host's queue for a plug-in, with the queue transaction it is
	/// taken in: committed, the message leaves the queue; aborted, it goes back to be tried again.
	/// </summary>
	public class ProcessContext
	{
		private readonly FolderQueue _queue;
		private readonly QueuedMessage _message;

		/// <summary>True for a message tried for the first time, false for one that failed before.</summary>
		public bool bSubmitToFailed;
		/// <summary>Set by the plug-in once the message is done with.</summary>
		public bool bSuccess;

		public ProcessContext(FolderQueue queue, QueuedMessage message)
		{
			_queue = queue;
			_message = message;
			bSubmitToFailed = !message.Retried;
		}

		/// <summary>The message's property bag (LANDETRO.ML.MiddleMan.IMiddleManPropertyBagEnum).</summary>
		public object Message
		{
			get { return _message; }
		}

		public void BeginTrans()
		{
			_queue.Begin(_message);
		}

		public void CommitTrans()
		{
			_queue.Commit(_message);
		}

		/// <summary>Puts the message back on the queue with the properties given (as the plug-in may have edited them).</summary>
		public void AbortTrans(IDictionary properties)
		{
			_queue.Abort(_message, properties);
		}
	}
}
