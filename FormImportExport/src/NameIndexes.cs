/*
 * Holds one shared static map from string keys to integers.
 */
using System.Collections.Generic;

class NameIndexes
{
    /// <summary>
    /// Starts null, so it must be assigned before any lookup.
    /// </summary>
    internal static Dictionary<string, int> Indexes;
}
