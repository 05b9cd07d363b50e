/*
 * Holds a start and end date-time pair that callers can read and replace through the two
 * properties.
 */
using System;

namespace MEC.Configuration
{
    /// <summary>
    /// Represents a date and time range
    /// </summary>
    internal class DateTimeRange
    {
        /// <summary>
        /// The constructor overwrites both initial values, and the pair is stored as given, so
        /// FromDateTime may be later than ToDateTime.
        /// </summary>
        private DateTime fromDateTime = DateTime.Now;
        private DateTime toDateTime = DateTime.Now;
            
        public DateTimeRange(DateTime fromDateTime, DateTime toDateTime)
        {
            this.fromDateTime = fromDateTime;
            this.toDateTime = toDateTime;
        }

        public DateTime FromDateTime
        {
            get { return fromDateTime; } 
            set { fromDateTime = value; }
        }

        public DateTime ToDateTime
        {
            get { return toDateTime; }
            set { toDateTime = value; }
        }
    }
}
