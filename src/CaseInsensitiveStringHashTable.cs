using System;
using System.Collections;
using System.Linq;

namespace EvriTro
{
    /// <summary>
    /// Case insensitive string hash table.
    /// Used for working with files' paths (names)
    /// because file systems are case insensitive
    /// </summary>
    public class CaseInsensitiveStringHashTable : Hashtable
    {
        /// <summary>
        /// Removes an element with the specified key from the <see cref="T:System.Collections.Hashtable"/>.
        /// </summary>
        /// <param name="key">The key of the element to remove.</param>
        public override void Remove(object key)
        {
            // Removes at most one entry: the first key that matches ignoring case. The scan is
            // linear in the number of keys.
            string str = (string)key;
            foreach (string currentKey in this.Keys)
            {
                if (currentKey.ToLower() == str.ToLower())
                {
                    base.Remove(currentKey);
                    // Stop as soon as an entry is removed, because continuing to enumerate Keys
                    // after the table has changed would throw.
                    break;
                }
            }
        }

        /// <summary>
        /// Determines whether any element in <see cref="T:System.Collections.Hashtable"/> has a key that matches the specified object.
        /// </summary>
        /// <param name="key">An <see cref="T:System.Object"/> for which to check.</param>
        /// <returns>
        /// true if any element in <see cref="T:System.Collections.Hashtable"/> has a key that matches key; otherwise, false.
        /// </returns>
        public override bool Contains(object key)
        {
            // Only Remove and Contains ignore case. Add and the indexer keep Hashtable's default
            // case-sensitive matching. A null key fails on ToLower.
            string k = (string)key;
            return this.Keys.Cast<string>().Any(currentKey => 
                                                currentKey.ToLower() == k.ToLower());
        }
    }
}
