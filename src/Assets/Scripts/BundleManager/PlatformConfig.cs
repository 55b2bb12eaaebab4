using UnityEngine;

namespace CoreEngine.BundleManager
{
    public class PlatformConfig : ScriptableObject
    {
        [SerializeField]
        internal RuntimePlatform[] MatchingTargets = new RuntimePlatform[0];
        [SerializeField]
        internal RuntimePlatform DefaultTarget = RuntimePlatform.WindowsPlayer;

        // Should be at least one, and could be any number.
        [SerializeField]
        public ProfileConfig[] ProfileConfigs = new ProfileConfig[0];
    }
}
