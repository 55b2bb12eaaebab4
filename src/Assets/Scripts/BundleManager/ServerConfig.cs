/*
 * Holds the bundle server settings as a Unity asset and resolves them into bundle locations for
 * the running platform and profile. The platform config is the first whose targets include
 * Application.platform; in the editor, flags in PlayerPrefs can pick the platform and profile by
 * stored index instead. The profile is otherwise a cached choice or the platform's first profile.
 * CurrentBundleLocations walks the active source entries and keeps those valid for the current
 * environment. It expands $(...) tokens in their paths from the settings dictionary, Unity's path
 * properties and the platform and profile names.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using System;

namespace CoreEngine.BundleManager
{
    public class ServerConfig : ScriptableObject
    {
        internal const string EditorBundleConfigOverrideKey = "ServerConfig.EditorBundleConfigOverride";
        internal const string PlatformOverrideKey = "ServerConfig.EditorBundleConfigOverride.Platform";
        internal const string ProfileOverrideKey = "ServerConfig.EditorBundleConfigOverride.Profile";
        internal const string BundleSourceKey = "ServerConfig.BundleSource";
        /// <summary>
        /// Upper bound of the blocking wait in CheckAndroidLocalPath; it is polled in 10 ms steps,
        /// so at most 100 checks.
        /// </summary>
        private const int WWWDelayInMS = 1000;

        /// <summary>
        /// Custom $(Key) substitutions for bundle paths; it is also read and written through this
        /// object's string indexer.
        /// </summary>
        [SerializeField]
        internal ScriptableStringDictionary mSettings;
        [SerializeField]
        public bool UseStandaloneBundles;
        /// <summary>
        /// Cached profile, set by SetCurrentProfileByName or lazily to the first profile; it is
        /// bypassed while the editor override is on.
        /// </summary>
        private ProfileConfig mCurrentProfile;
        [SerializeField, Reorderable()]
        internal BundleSourceEntry[] mBundleSources = new BundleSourceEntry[0];
        [SerializeField]
        [UnityEngine.Serialization.FormerlySerializedAs("ValidPlatforms")]
        internal PlatformConfig[] mValidPlatforms = new PlatformConfig[0];

		/// <summary>
		/// Get access to a configuration
		/// </summary>
		/// <param name="config">Use either system provided config or custom ones set by you?</param>
		/// <returns>The value associated with that config, empty string if invalid</returns>
		public string this[string config]
		{
			// A missing key yields an empty string instead of the exception the dictionary indexer
			// would raise.
			get { return mSettings.ContainsKey(config)? mSettings[config]: string.Empty; }
            set { mSettings[config] = value; }
		}

        /// <summary>
        /// This setting is overridden on non-editor platforms which do not natively suport this format.
        /// So, setting this on mobile platforms will have no effect.
        /// </summary>
        public static EditorBundleSource CurrentEditorBundleSource
        {
            get
            {
                // Stored as the enum's int value; when the key is unset, Network is used.
                var val = (EditorBundleSource)PlayerPrefs.GetInt(BundleSourceKey, (int)EditorBundleSource.Network);
                if (!Application.isEditor && val == EditorBundleSource.Asset)
                {
                    // anything other than editor is incompatible with assets.
                    // We asume Network is the best second option.
                    return EditorBundleSource.Network;
                }
                return val;
            }
        }

        private static bool UseSpecificBundlesInEditor
        {
            // Any non-zero stored value turns on the editor platform and profile override.
            get { return PlayerPrefs.GetInt(EditorBundleConfigOverrideKey, 0) != 0; }
        }

        private static int PlatformOverrideIndex
        {
            // The stored value is used directly as an index into mValidPlatforms, so it must be in
            // range while the override is on.
            get { return PlayerPrefs.GetInt(PlatformOverrideKey, 0); }
        }

        private static int ProfileOverrideIndex
        {
            // The stored value is used directly as an index into the overridden platform's
            // ProfileConfigs, so it must be in range there.
            get { return PlayerPrefs.GetInt(ProfileOverrideKey, 0); }
        }

        public ICollection<LocationInfo> CurrentBundleLocations
        {
            get
            {
                // Both checks run before any entry is looked at, so an unmatched or profile-less
                // platform throws even if no source is active.
                if (CurrentBuildConfig == null)
                    throw new UnityException("Plaform not supported: " + Application.platform);

                if (CurrentProfile == null)
                    throw new UnityException("No profile found for: " + Application.platform);

                List<LocationInfo> outputUrls = new List<LocationInfo>(this.mBundleSources.Length);
                foreach (var e in this.mBundleSources)
                {
                    // Inactive entries are skipped; the kept entries stay in mBundleSources order.
                    if (!e.mActive) continue;

                    switch (e.mLocation)
                    {
                        case BundleLocation.URL:
                            // Outside the editor a stored Asset value reads as Network, so URL
                            // entries are kept there unless Local was chosen.
                            if (CurrentEditorBundleSource == EditorBundleSource.Network)
                            {
                                outputUrls.Add(new LocationInfo
                                {
                                    mLocation = e.mLocation,
                                    mPath = Substitute(e.mPath),
                                    mPrecision = BundleVersion.Precision.Patch
                                });
                            }
                            break;
                        case BundleLocation.Editor:
                            if (Application.isEditor)
                            {
                                outputUrls.Add(new LocationInfo
                                {
                                    mLocation = e.mLocation,
                                    mPath = string.Format("file:///{0}", Substitute(e.mPath)),
                                    mPrecision = BundleVersion.Precision.Patch
                                });
                            }
                            break;
                        // Bundled locations get Minor precision, while URL and Editor ones get
                        // Patch.
                        case BundleLocation.Bundled:
							string path = Substitute(e.mPath);
                            // Some platform do not offer access through 
                            // directories the local bundles on the device.
                            if (UseUrlLocalBundles)
                            {
                                if (CheckAndroidLocalPath(path))
                                {
                                    outputUrls.Add(new LocationInfo
                                    {
                                        mLocation = e.mLocation,
                                        mPath = path,
                                        mPrecision = BundleVersion.Precision.Minor
                                    });
                                }
                            }
                            else
                            {
                                if (Directory.Exists(path))
                                {
                                    outputUrls.Add(new LocationInfo
                                    {
                                        mLocation = e.mLocation,
                                        mPath = string.Format("file:///{0}", path),
                                        mPrecision = BundleVersion.Precision.Minor
                                    });
                                }
                            }
                            break;
                    }
                }
                return outputUrls;
            }
        }

        private static bool CheckAndroidLocalPath(string path)
        {
            // On WebGL the location is accepted without any request.
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                return true;
            }
            
            // The file name is appended by plain concatenation, so path must already end with a
            // separator.
            WWW www = new WWW(path + DownloadStrategy.BundleDataFileName);
            // This blocks the calling thread for up to about 1000 ms. The result is read from
            // error whether or not the request finished in that time.
            for (int i = 0; i < WWWDelayInMS; i += 10)
            {
                if (www.isDone) break;
                Thread.Sleep(10);
            }
            return string.IsNullOrEmpty(www.error);
        }

        private bool UseUrlLocalBundles
        {
            get
            {
                // In the editor the directory check is used, whatever the active build target.
                if (Application.isEditor)
                {
                    return false;
                }
                return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.WebGLPlayer;
            }
        }

        public ProfileConfig CurrentProfile
        {
            get
            {
                // The editor override reads the profile by index and neither reads nor updates the
                // cached mCurrentProfile.
                if (Application.isEditor && UseSpecificBundlesInEditor)
                {
                    return CurrentBuildConfig.ProfileConfigs[ProfileOverrideIndex];
                }
                
                if (mCurrentProfile == null)
                {
                    var profiles = CurrentBuildConfig.ProfileConfigs;
                    // A platform with no profiles yields null, which CurrentBundleLocations turns
                    // into an exception.
                    mCurrentProfile = profiles.Length > 0 ? profiles[0] : null;
                }
                return mCurrentProfile;
            }
            private set
            {
                mCurrentProfile = value;
            }
        }

        public PlatformConfig CurrentBuildConfig
        {
            get
            {
                if (Application.isEditor && UseSpecificBundlesInEditor)
                {
                    return mValidPlatforms[PlatformOverrideIndex];
                }

                // Returns null when no config lists the running platform; CurrentBundleLocations
                // reports that as an unsupported platform.
                return GetConfigForTarget(Application.platform);
            }
        }

        /// <summary>
        /// Searches only the current platform's profiles by asset name. A match is cached and used
        /// afterwards, except while the editor override is on.
        /// </summary>
        public ProfileConfig SetCurrentProfileByName(string profileName, bool errOnFail = true)
        {
            foreach (var profile in CurrentBuildConfig.ProfileConfigs)
            {
                if (profile.name == profileName)
                {
                    CurrentProfile = profile;
                    return profile;
                }
            }

            // Null is returned on any miss; errOnFail only decides whether an error is logged.
            if (errOnFail)
                Debug.LogError("Failed to find profile " + profileName + " for " + CurrentBuildConfig.name);

            return null;
        }

        private PlatformConfig GetConfigForTarget(RuntimePlatform target)
        {
            // The first config whose targets include the platform wins, so the order of
            // mValidPlatforms settles overlaps.
            foreach (var config in mValidPlatforms)
            {
                foreach (var validTarget in config.MatchingTargets)
                {
                    if (validTarget == target)
                    {
                        return config;
                    }
                }
            }
            return null;
        }

		internal string Substitute(string source, string platform, string profile)
		{
			var modified = source;
			// Custom settings are applied before the built-in tokens. For example, with settings
			// {Root: bundles} and platform config Android, "$(Root)/$(Platform)" becomes
			// "bundles/Android". Tokens that match nothing are left unchanged.
			foreach (var kvp in mSettings)
			{
                modified = modified.Replace("$(" + kvp.Key + ")", kvp.Value);
			}

			// A custom setting with a built-in name such as Platform is replaced first, so it
			// overrides the built-in value.
			return modified
				.Replace("$(DataPath)", Application.dataPath)
				.Replace("$(PersistentDataPath)", Application.persistentDataPath)
				.Replace("$(StreamingAssetsPath)", Application.streamingAssetsPath)
				.Replace("$(Platform)", platform)
				.Replace("$(Profile)", profile);
		}

        private string Substitute(string source)
        {
			// The asset names of the current platform config and profile fill $(Platform) and
			// $(Profile); both must be non-null here.
			return Substitute(source, CurrentBuildConfig.name, CurrentProfile.name);
        }

        /// <summary>
        /// A resolved location returned by CurrentBundleLocations; the file download manager uses
        /// mPath as the base path of a file source.
        /// </summary>
        public struct LocationInfo
        {
            public BundleLocation mLocation;
            public string mPath;
            public BundleVersion.Precision mPrecision;
        }
        /// <summary>
        /// Editable source entry saved with the asset; mPath may contain $(...) tokens that are
        /// resolved later.
        /// </summary>
        [Serializable]
        internal struct BundleSourceEntry
        {
            public bool mActive;
            public BundleLocation mLocation;
            public string mPath;
        }

        public enum BundleLocation
        {
            /// <summary>
            /// Downloads directly from the web, based on the selected profile
            /// </summary>
            URL,
            /// <summary>
            /// Valid only if the bundles are marked as streaming assets, this means that it might be
            /// included in the build process
            /// </summary>
            Bundled,
            /// <summary>
            /// Only valid while in the editor
            /// </summary>
            Editor,
        }

        /// <summary>
        /// Saved in PlayerPrefs as its int value, so reordering the members changes what stored
        /// settings mean.
        /// </summary>
        public enum EditorBundleSource
        {
            /// <summary>
            /// Download from the network (Editor Compatible)
            /// </summary>
            Network,
            /// <summary>
            /// Downloads from the local file
            /// </summary>
            Local,
            /// <summary>
            /// (Editor Only)
            /// Uses the bundle packaging the assets in the project to emulate downloading from the
            /// network without the time cost
            /// </summary>
            Asset,
        }
    }
}
