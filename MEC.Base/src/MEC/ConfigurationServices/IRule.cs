using System;

namespace MEC.ConfigurationServices
{
    /// <summary>
    /// One rule of the rules database: its named values and its value lists.
    /// </summary>
    public interface IRule : IDisposable
    {
        /// <summary>Value by name (int, bool or string as stored); null when the rule has no such value.</summary>
        object GetValue(string name);

        /// <summary>The rows of a value list of this rule; an empty list when there is none.</summary>
        IRuleValueList GetValueEx(string listName);

        void Close();
    }

    /// <summary>
    /// Rows of one value list; each row holds named columns.
    /// </summary>
    public interface IRuleValueList
    {
        int Count { get; }

        object GetValue(string name, int index);

        void Close();
    }

    /// <summary>
    /// Walks the rules of one table.
    /// </summary>
    public interface IEnumRules
    {
        bool MoveNext();

        IRule CurrentRule { get; }

        void Close();
    }

    /// <summary>
    /// The rules database as served to remote clients.
    /// </summary>
    public interface IRuleDb
    {
        IRule Read(string rulePath);
    }

    /// <summary>
    /// Database-wide values.
    /// </summary>
    public enum DbField
    {
        /// <summary>Update sequence number: raised on every change, so readers drop cached rules.</summary>
        USN
    }
}
