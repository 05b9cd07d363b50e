using System;
using System.Collections.Generic;

namespace MEC.ConfigurationServices
{
    /// <summary>
    /// A rule as read from the rules database. It is a copy: it travels by value to remote
    /// clients, and Close releases it.
    /// </summary>
    [Serializable]
    internal class Rule : IRule
    {
        private Dictionary<string, object> values;
        private Dictionary<string, RuleValueList> lists;

        /// <summary>
        /// values must not be null; a RECORDID stored with the rule wins over the path.
        /// </summary>
        public Rule(string path, Dictionary<string, object> values, Dictionary<string, RuleValueList> lists)
        {
            this.values = values;
            this.lists = lists;
            // Every rule names itself: RECORDID is the path that reads it again.
            if (!values.ContainsKey("RECORDID"))
                values["RECORDID"] = path;
        }

        /// <summary>
        /// Returns null both for a missing name and for a stored NULL; throws
        /// ObjectDisposedException after Close.
        /// </summary>
        public object GetValue(string name)
        {
            object value;
            return Values.TryGetValue(name, out value) ? value : null;
        }

        public IRuleValueList GetValueEx(string listName)
        {
            if (values == null)
                throw new ObjectDisposedException("Rule");
            RuleValueList list;
            // A missing list reads as a new empty one, so callers can rely on Count being 0 rather
            // than checking for null.
            return lists.TryGetValue(listName, out list) ? list : new RuleValueList();
        }

        private Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                    throw new ObjectDisposedException("Rule");
                return values;
            }
        }

        /// <summary>
        /// Lists handed out earlier keep their own rows and stay readable until they are closed
        /// themselves.
        /// </summary>
        public void Close()
        {
            values = null;
            lists = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    [Serializable]
    internal class RuleValueList : IRuleValueList
    {
        private List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

        internal void Set(int index, string name, object value)
        {
            // Grows the list until index fits: Set(2, ...) on an empty list adds three rows,
            // leaving rows 0 and 1 empty.
            while (rows.Count <= index)
                rows.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            rows[index][name] = value;
        }

        public int Count
        {
            get { return Rows.Count; }
        }

        public object GetValue(string name, int index)
        {
            object value;
            // An index outside 0..Count-1 throws ArgumentOutOfRangeException.
            return Rows[index].TryGetValue(name, out value) ? value : null;
        }

        private List<Dictionary<string, object>> Rows
        {
            get
            {
                if (rows == null)
                    throw new ObjectDisposedException("RuleValueList");
                return rows;
            }
        }

        public void Close()
        {
            rows = null;
        }
    }

    [Serializable]
    internal class EnumRules : IEnumRules
    {
        private List<IRule> rules;
        /// <summary>
        /// Starts before the first rule; CurrentRule is valid only after MoveNext has returned
        /// true.
        /// </summary>
        private int position = -1;

        public EnumRules(List<IRule> rules)
        {
            this.rules = rules;
        }

        public bool MoveNext()
        {
            if (rules == null)
                throw new ObjectDisposedException("EnumRules");
            return ++position < rules.Count;
        }

        public IRule CurrentRule
        {
            get { return rules[position]; }
        }

        public void Close()
        {
            rules = null;
        }
    }
}
