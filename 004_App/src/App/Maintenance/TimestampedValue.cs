/*
 * Pairs a string value with the DateTime it is stamped with.
 */
using System;

namespace App.Maintenance
{
    internal class TimestampedValue
    {
        internal string Value;

        internal DateTime Timestamp;
    }
}
