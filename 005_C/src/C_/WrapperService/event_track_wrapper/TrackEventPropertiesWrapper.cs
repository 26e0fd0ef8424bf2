/*
 * Collects event properties into four dictionaries keyed by name, one per value type, with
 * overload resolution choosing the dictionary.
 */
using event_track;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolleRa.event_track_wrapper
{
    public class TrackEventPropertiesWrapper
    {
        public void AddProperty(string name, [MarshalAs(UnmanagedType.U1)] bool value)
        {
            // Dictionary.Add throws ArgumentException when the name is already present for the
            // same type; the same name may still appear in several dictionaries.
            bool_properties.Add(name, value);
        }

        public void AddProperty(string name, double value)
        {
            double_prpperties.Add(name, value);
        }

        /// <summary>
        /// An int argument binds here: AddProperty("n", 5) converts 5 to Int64 rather than double,
        /// so it lands in int64_properties.
        /// </summary>
        public void AddProperty(string name, Int64 value)
        {
            int64_properties.Add(name, value);
        }

        public void AddProperty(string name, string value)
        {
            str_properties.Add(name, value);
        }

        public bool properties_empty = true;

        public readonly Dictionary<string, string> str_properties = new Dictionary<string, string>();

        public readonly Dictionary<string, Int64> int64_properties = new Dictionary<string, Int64>();

        public readonly Dictionary<string, double> double_prpperties = new Dictionary<string, double>();

        public readonly Dictionary<string, bool> bool_properties = new Dictionary<string, bool>();
    }
}
