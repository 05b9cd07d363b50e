// Stands in for the mail engine's transactional message queue (MSMQ on Windows), from which the
// monitoring plug-in takes the scanned messages: a folder holding one file per message (its
// property bag), oldest first. A message taken inside a transaction is set aside until the
// transaction ends: committed, it leaves the queue; aborted, it goes back to the end of the queue
// with the properties the aborting reader hands back.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using LANDETRO.ML.MiddleMan;

namespace MessageQueue
{
    public class FolderQueue
    {
        private const string Extension = ".msg";
        internal const string RetryExtension = ".retry" + Extension;
        private const string TransExtension = ".trans";

        private readonly string folder;

        public FolderQueue(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>Puts a message (its property bag) at the end of the queue.</summary>
        public void Send(IDictionary properties)
        {
            Write(properties, Extension);
        }

        /// <summary>The oldest message of the queue, left in it; null when the queue is empty.</summary>
        public QueuedMessage Peek()
        {
            string[] files = Directory.GetFiles(folder, "*" + Extension);
            if (files.Length == 0)
                return null;
            Array.Sort(files, StringComparer.Ordinal);
            using (FileStream stream = File.OpenRead(files[0]))
                return new QueuedMessage(files[0], (Hashtable)new BinaryFormatter().Deserialize(stream));
        }

        /// <summary>Takes the message off the queue inside a transaction.</summary>
        public void Begin(QueuedMessage message)
        {
            File.Move(message.Path, message.Path + TransExtension);
        }

        /// <summary>Ends the transaction: the message leaves the queue.</summary>
        public void Commit(QueuedMessage message)
        {
            File.Delete(message.Path + TransExtension);
        }

        /// <summary>Ends the transaction: the message, with the properties given (else its own), goes back to the end of the queue.</summary>
        public void Abort(QueuedMessage message, IDictionary properties)
        {
            Write(properties ?? message.Bag, RetryExtension);
            File.Delete(message.Path + TransExtension);
        }

        /// <summary>Written under another name first, so that a reader never sees half a message.</summary>
        private void Write(IDictionary properties, string extension)
        {
            string path = Path.Combine(folder, DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
            using (FileStream stream = File.Create(path))
                new BinaryFormatter().Serialize(stream, new Hashtable(properties));
            File.Move(path, path + extension);
        }
    }

    /// <summary>A queued message: the property bag the scanning chain set, read once in order.</summary>
    public class QueuedMessage : IMiddleManPropertyBagEnum
    {
        private readonly IDictionaryEnumerator properties;

        internal QueuedMessage(string path, Hashtable properties)
        {
            Path = path;
            Bag = properties;
            this.properties = properties.GetEnumerator();
        }

        public string Path { get; }

        /// <summary>The property bag as it was queued.</summary>
        internal Hashtable Bag { get; }

        /// <summary>True when the message went back to the queue after a failed try.</summary>
        public bool Retried
        {
            get { return Path.EndsWith(FolderQueue.RetryExtension, StringComparison.Ordinal); }
        }

        public bool Next(out string name, out object value)
        {
            bool more = properties.MoveNext();
            name = more ? (string)properties.Key : null;
            value = more ? properties.Value : null;
            return more;
        }
    }
}
