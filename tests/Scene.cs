/*
 * Builds a bundle-manager test scene inside its own temp directory, writes bundle source folders
 * to disk, and runs frames until a condition holds. The constructor points Application's cache and
 * persistent paths into that directory. It also replaces the static monitor list with one recorder
 * that appends every callback to Calls, so tests can assert on event order. Source writes the
 * folders, Url or Bundled turns one into a source entry, and Load or Start builds the GameObject.
 * Fetch, Start and WaitForCacheRecord all wait through Frames, which calls FrameLoop.RunFrame.
 * Dispose destroys the object and empties the monitor list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using CoreEngine.BundleManager;
using UnityEngine;
using Object = UnityEngine.Object;

// The project keeps static singletons (DownloadManager, AssetLoader): one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Sets the scene up as the example does, in a temp folder of its own: the assets, one GameObject with the
    /// three components, and the stand-in's frame loop. Makes the bundle sources too.
    /// </summary>
    internal sealed class Scene : IDisposable
    {
        /// <summary>
        /// Root ends with a slash, so every path below is built by plain string concatenation.
        /// </summary>
        internal readonly string Root = Directory.CreateTempSubdirectory("bundles").FullName + "/";
        /// <summary>
        /// The same list instance is handed to RecordingMonitor, so entries appear here in the
        /// order the callbacks fire.
        /// </summary>
        internal readonly List<string> Calls = new List<string>();
        internal ServerConfig Config;
        internal GameObject GameObject;
        internal DownloadStrategy Strategy;
        internal FileDownloadManager Files;
        /// <summary>
        /// Kept so Restart can rebuild the scene with the same entries.
        /// </summary>
        private ServerConfig.BundleSourceEntry[] mSources;

        internal Scene()
        {
            Application.temporaryCachePath = Root + "cache";
            Application.persistentDataPath = Root + "persistent";
            Application.platform = RuntimePlatform.LinuxPlayer;
            Application.isEditor = false;
            Caching.ready = true;
            // Clearing before adding leaves this scene's recorder as the only monitor, so Calls
            // gets nothing from an earlier scene.
            DownloadManager.BundleMonitors.Clear();
            DownloadManager.BundleMonitors.Add(new RecordingMonitor(Calls));
        }

        /// <summary>Makes a source folder: the two json files, one zip bundle a "name@version" entry with an asset
        /// "text of ASSET" for each asset name, and FileData.txt with one file, readme.</summary>
        internal string Source(string folder, int threads, params string[] bundles)
        {
            string path = Root + folder + "/";
            Directory.CreateDirectory(path + "Text");
            Directory.CreateDirectory(path + "docs");
            File.WriteAllText(path + DownloadStrategy.BMConfigurationFileName, "{\"bundleSuffix\":\"unity3d\",\"downloadThreadsCount\":" + threads + ",\"downloadRetryTime\":2}");
            var data = new List<string>();
            foreach (var bundle in bundles)
            {
                var parts = bundle.Split('@', ':');
                var version = parts[1].Split('.');
                // The archive is disposed before FileInfo reads its length below, so the recorded
                // size is that of the finished zip.
                using (var zip = new ZipArchive(File.Create(path + "Text/" + parts[0] + ".unity3d"), ZipArchiveMode.Create))
                {
                    foreach (var asset in parts[2].Split(','))
                    {
                        using (var writer = new StreamWriter(zip.CreateEntry(asset).Open()))
                        {
                            writer.Write("text of " + asset);
                        }
                    }
                }
                // Doubled braces are literal braces in string.Format. The size is the zip's byte
                // length, and the three version parts go into maj, min and rev.
                data.Add(string.Format("\"{0}\":{{\"size\":{1},\"version\":{{\"maj\":{2},\"min\":{3},\"rev\":{4}}},\"resourceType\":\"Text\"}}",
                    parts[0], new FileInfo(path + "Text/" + parts[0] + ".unity3d").Length, version[0], version[1], version[2]));
            }
            // The bundle data is one JSON object keyed by bundle name. With no bundles it is "{}".
            File.WriteAllText(path + DownloadStrategy.BundleDataFileName, "{" + string.Join(",", data) + "}");
            File.WriteAllText(path + "docs/readme.txt", "readme of " + folder);
            File.WriteAllText(path + "FileData.txt", "readme=docs/readme.txt;20\n");
            return path;
        }

        internal static ServerConfig.BundleSourceEntry Url(string path)
        {
            return new ServerConfig.BundleSourceEntry { mActive = true, mLocation = ServerConfig.BundleLocation.URL, mPath = "file://" + path };
        }

        internal static ServerConfig.BundleSourceEntry Bundled(string path)
        {
            return new ServerConfig.BundleSourceEntry { mActive = true, mLocation = ServerConfig.BundleLocation.Bundled, mPath = path };
        }

        /// <summary>The assets: a ServerConfig with one setting, one PlatformConfig for LinuxPlayer with one profile.</summary>
        internal static ServerConfig MakeConfig(params ServerConfig.BundleSourceEntry[] sources)
        {
            var settings = ScriptableObject.CreateInstance<ScriptableStringDictionary>();
            settings["Version"] = "1";
            var profile = ScriptableObject.CreateInstance<ProfileConfig>();
            profile.name = "Default";
            var platform = ScriptableObject.CreateInstance<PlatformConfig>();
            platform.name = "Linux";
            // LinuxPlayer matches the Application.platform set in the constructor, so this
            // platform config and its one profile apply.
            SceneFields.Set(platform, "MatchingTargets", new[] { RuntimePlatform.LinuxPlayer });
            SceneFields.Set(platform, "ProfileConfigs", new[] { profile });
            var config = ScriptableObject.CreateInstance<ServerConfig>();
            SceneFields.Set(config, "mSettings", settings);
            SceneFields.Set(config, "mValidPlatforms", new[] { platform });
            SceneFields.Set(config, "mBundleSources", sources);
            return config;
        }

        /// <summary>The scene: one GameObject with the three components, their fields set; no frame run yet.</summary>
        internal Scene Load(params ServerConfig.BundleSourceEntry[] sources)
        {
            mSources = sources;
            // A Config assigned before Load is kept. This lets a test supply its own, and lets
            // Restart reuse the same instance instead of building a new one.
            Config = Config ?? MakeConfig(sources);
            GameObject = new GameObject("BundleManager");
            Strategy = GameObject.AddComponent<DownloadStrategy>();
            // Both components receive the same Config instance.
            SceneFields.Set(Strategy, "mServerConfig", Config);
            SceneFields.Set(Strategy, "mRawBundleMethods", ScriptableObject.CreateInstance<UnityRawBundleMethods>());
            Files = GameObject.AddComponent<FileDownloadManager>();
            SceneFields.Set(Files, "mServerConfig", Config);
            GameObject.AddComponent<DownlodAssetLoader>();
            return this;
        }

        internal Scene Start(params ServerConfig.BundleSourceEntry[] sources)
        {
            Load(sources);
            // The test fails if DownloadManager.Initialized does not turn true within the frame
            // budget.
            Xunit.Assert.True(Frames(() => DownloadManager.Initialized));
            return this;
        }

        /// <summary>Ends the scene and starts it again on the same assets, as the next run of a game.</summary>
        internal Scene Restart()
        {
            // The replacement GameObject is built on the same Config and mSources.
            Object.Destroy(GameObject);
            return Start(mSources);
        }

        internal static bool Frames(Func<bool> done)
        {
            // The loop runs at most 500 frames with a 2 ms sleep after each. The condition is
            // checked before every frame, so if it already holds, no frame runs. The final call to
            // done() reports whether it held by the end.
            for (int frame = 0; frame < 500 && !done(); frame++)
            {
                FrameLoop.RunFrame();
                Thread.Sleep(2);
            }
            return done();
        }

        /// <summary>Fetches and runs frames until the callback has run.</summary>
        internal static IDownload Fetch(string name)
        {
            bool finished = false;
            // The callback only sets the flag. The download is returned after the assert passes.
            var download = DownloadManager.FetchAssetBundle(name, dl => finished = true);
            Xunit.Assert.True(Frames(() => finished));
            return download;
        }

        /// <summary>CachedVersions.bin is written on a worker thread: waits until it is there and closed.</summary>
        internal void WaitForCacheRecord()
        {
            Xunit.Assert.True(Frames(() =>
            {
                try
                {
                    // Opening with FileShare.None fails with an IOException while the writer still
                    // has the file open. It also fails while the file is missing, because
                    // FileNotFoundException derives from IOException.
                    using (File.Open(Application.temporaryCachePath + "/CachedVersions.bin", FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    return false;
                }
            }));
        }

        public void Dispose()
        {
            // GameObject stays null when Load was never called.
            if (GameObject != null)
            {
                Object.Destroy(GameObject);
            }
            // Clearing here stops this scene's recorder from receiving callbacks triggered by the
            // next test.
            DownloadManager.BundleMonitors.Clear();
        }

        private class RecordingMonitor : BundleMonitor
        {
            private readonly List<string> mCalls;

            public RecordingMonitor(List<string> calls)
            {
                mCalls = calls;
            }

            /// <summary>
            /// The cast throws InvalidCastException for any IDownload that is not a Download.
            /// </summary>
            private static string NameOf(IDownload bundle)
            {
                return ((Download)bundle).ID;
            }

            /// <summary>
            /// Only this entry uses the name and version passed in. The other entries use the
            /// download's ID, and the state-change entry has no prefix word.
            /// </summary>
            public override void OnNewBundle(IDownload bundle, string name, string source, BundleVersion version) { mCalls.Add("new " + name + " " + version); }
            public override void OnBundleLoaded(IDownload bundle) { mCalls.Add("loaded " + NameOf(bundle)); }
            public override void OnBundleUnloaded(IDownload bundle) { mCalls.Add("unloaded " + NameOf(bundle)); }
            public override void OnBundleStateChanged(IDownload bundle, DownloadState state) { mCalls.Add(NameOf(bundle) + " " + state); }
            public override void OnBundleCached(IDownload bundle) { mCalls.Add("cached " + NameOf(bundle)); }
            public override void OnBundleUncached(IDownload bundle) { mCalls.Add("uncached " + NameOf(bundle)); }
            public override void OnBundleDownloadError(IDownload bundle, DownloadError errorType, RawDownloader request) { mCalls.Add("error " + NameOf(bundle) + " " + errorType); }
        }
    }
}
