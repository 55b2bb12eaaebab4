/*
 * Serialized assets holding an array of ProfileEntry assets, which declare no fields.
 */
using UnityEngine;

namespace CoreEngine.BundleManager
{
    public class ProfileConfig : ScriptableObject
    {
        [SerializeField]
        public ProfileEntry[] ProfileEntries = new ProfileEntry[0];
	}

	public class ProfileEntry : ScriptableObject
	{
    }
}
