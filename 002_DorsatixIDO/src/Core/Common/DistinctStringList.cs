/*
 * Keeps strings in first-added order, with a HashSet using the chosen comparer to reject repeats.
 * The list and the set change together, so Count and Values hold only accepted strings.
 */
using System;
using System.Collections.Generic;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// List of strings without duplicates, in the order they were first added.
    /// </summary>
    public class DistinctStringList
    {
        private readonly List<string> values = new List<string>();
        /// <summary>
        /// Decides membership. With the case-insensitive comparer the first spelling wins: adding
        /// "abc" and then "ABC" keeps only "abc".
        /// </summary>
        private readonly HashSet<string> index;

        public DistinctStringList()
            : this(true)
        {
        }

        public DistinctStringList(bool caseSensitive)
        {
            index = new HashSet<string>(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        }

        public void Add(string value)
        {
            // The set's Add returns false for a repeat, so the list grows only when a value is
            // new.
            if (index.Add(value))
                values.Add(value);
        }

        public void Add(DistinctStringList other)
        {
            foreach (string value in other.Values)
                Add(value);
        }

        public bool Contains(string value)
        {
            return index.Contains(value);
        }

        public void Clear()
        {
            index.Clear();
            values.Clear();
        }

        public int Count
        {
            get { return values.Count; }
        }

        public IEnumerable<string> Values
        {
            get { return values; }
        }
    }
}
