// Stand-in for the Unity engine: Application, RuntimePlatform and PlayerPrefs. The host (the example or a test)
// may set each Application value; the paths default to folders under the system's temp folder.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer,
        LinuxPlayer,
        IPhonePlayer,
        Android,
        WebGLPlayer,
    }

    public static class Application
    {
        private static readonly string mRoot = Path.Combine(Path.GetTempPath(), "UnityStandIn");
        private static string mPersistentDataPath = Path.Combine(mRoot, "Persistent");
        private static string mTemporaryCachePath = Path.Combine(mRoot, "Cache");

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isEditor { get; set; }
        public static string dataPath { get; set; } = Path.Combine(mRoot, "Data");
        public static string streamingAssetsPath { get; set; } = Path.Combine(mRoot, "StreamingAssets");

        /// <summary>Made on first use, as Unity's always exists.</summary>
        public static string persistentDataPath
        {
            get { return Directory.CreateDirectory(mPersistentDataPath).FullName; }
            set { mPersistentDataPath = value; }
        }

        /// <summary>Made on first use, as Unity's always exists.</summary>
        public static string temporaryCachePath
        {
            get { return Directory.CreateDirectory(mTemporaryCachePath).FullName; }
            set { mTemporaryCachePath = value; }
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> mInts = new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return mInts.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            mInts[key] = value;
        }
    }
}
