/*
 * Stores string key/value pairs in a ScriptableObject asset that Unity can save. A runtime
 * dictionary holds the live content, and every IDictionary member forwards to it. A serialized
 * list of entries mirrors that dictionary. Before serialization the list is rebuilt from the
 * dictionary. After deserialization, or on enable, the dictionary is rebuilt from the list. Edits
 * touch only the dictionary, so they reach the saved list only at the next serialization.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CoreEngine.BundleManager
{
    public class ScriptableStringDictionary : ScriptableObject, IDictionary<string, string>, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Unity does not serialize Dictionary fields, so this list is the form that is actually
        /// saved and loaded.
        /// </summary>
        [SerializeField]
        internal List<KVPairEntry> mEntries = new List<KVPairEntry>();

        [System.Serializable]
        internal struct KVPairEntry
        {
            public string mKey;
            public string mValue;
		}

        /// <summary>
        /// Live content read and written by every interface member; it is filled again from
        /// mEntries whenever the asset loads.
        /// </summary>
        private readonly IDictionary<string, string> mContent = new Dictionary<string, string>();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return mContent.GetEnumerator();
        }

        public void Add(string key, string value)
        {
            mContent.Add(key, value);
        }

        public bool ContainsKey(string key)
        {
            return mContent.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return mContent.Remove(key);
        }

        public bool TryGetValue(string key, out string value)
        {
            return mContent.TryGetValue(key, out value);
        }

        public string this[string index]
        {
            get
            {
                return mContent[index];
            }
            set
            {
                mContent[index] = value;
            }
        }

        public ICollection<string> Keys
        {
            get
            {
                return mContent.Keys;
            }
        }

        public ICollection<string> Values
        {
            get
            {
                return mContent.Values;
            }
        }

        public void Add(KeyValuePair<string, string> item)
        {
            mContent.Add(item);
        }

        public void Clear()
        {
            mContent.Clear();
        }

        public bool Contains(KeyValuePair<string, string> item)
        {
            return mContent.Contains(item);
        }

        public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
        {
            mContent.CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<string, string> item)
        {
            return mContent.Remove(item);
        }

        public int Count
        {
            get
            {
                return mContent.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return mContent.IsReadOnly;
            }
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return mContent.GetEnumerator();
        }

        public void OnEnable()
        {
            LoadFromSerialized();
        }

        public void OnBeforeSerialize()
        {
            // The list is cleared first so that repeated serialization passes do not append the
            // same pairs again.
            mEntries.Clear();
            foreach (var kvp in mContent)
            {
                mEntries.Add(new KVPairEntry() { mKey = kvp.Key, mValue = kvp.Value });
            }
        }

        public void OnAfterDeserialize()
        {
            LoadFromSerialized();
        }

        public void LoadFromSerialized()
        {
            // The dictionary is cleared before refilling, so keys removed from the list disappear
            // instead of lingering from an earlier load.
            mContent.Clear();
            foreach (var v in mEntries)
            {
                // The indexer is used rather than Add, so a key that appears twice in the list
                // keeps its last value instead of throwing.
                mContent[v.mKey] = v.mValue;
            }
        }
    }
}
