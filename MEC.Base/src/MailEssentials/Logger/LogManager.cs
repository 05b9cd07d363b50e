using System.Diagnostics;

namespace MailEssentials.Logger
{
    /// <summary>
    /// A named log; its lines go to the trace listeners under the log's name as category.
    /// </summary>
    public interface ILoggerEx
    {
        string Name { get; }

        void Write(string message);
    }

    public static class LogManager
    {
        public static ILoggerEx GetLogger(string name)
        {
            return new TraceLogger(name);
        }

        private sealed class TraceLogger : ILoggerEx
        {
            public TraceLogger(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            public void Write(string message)
            {
                Trace.WriteLine(message, Name);
            }
        }
    }
}
