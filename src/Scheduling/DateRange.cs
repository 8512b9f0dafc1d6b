/*
 * Pairs two DateTime values into one value type.
 */
using System;
namespace Scheduling
{
    struct DateRange
    {
        public DateTime Start, End;
        /// <summary>
        /// Assigns both as given, without comparing them.
        /// </summary>
        public DateRange(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }
    }
}
