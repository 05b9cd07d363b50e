namespace LANDETRO.MimeCOM
{
    using System.Collections.Generic;

    /// <summary>
    /// The headers of one name, as GetHeader finds them.
    /// </summary>
    public class HeaderCollectionClass
    {
        private readonly List<HeaderClass> items = new List<HeaderClass>();

        /// <summary>
        /// The header at index, or null past the last one.
        /// </summary>
        public HeaderClass this[int index] => index >= 0 && index < items.Count ? items[index] : null;

        internal void Add(HeaderClass header)
        {
            items.Add(header);
        }
    }

    /// <summary>
    /// One header.
    /// </summary>
    public class HeaderClass
    {
        internal HeaderClass(string value)
        {
            Value = value;
        }

        /// <summary>
        /// The value, unfolded, with encoded words decoded.
        /// </summary>
        public string Value { get; }
    }
}
