// The start: plays the host's part (the assets and the scene that Unity would load, and the frame loop), then
// makes the calls a game would make.
// dotnet run --project example -- LOCATION [fetch:NAME | load:ASSET | unload:NAME | file:NAME ...]
using System;
using System.IO;
using System.Threading;
using CoreEngine.BundleManager;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        private const int FrameCap = 1000;
        private const int FrameMilliseconds = 10;

        public static int Main(string[] args)
        {
            // With no arguments, the usage line goes to standard error and the exit code is 2;
            // every other path returns 0, even when the manager never became initialized.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- LOCATION [fetch:NAME | load:ASSET | unload:NAME | file:NAME ...]");
                return 2;
            }

            // The monitor is added before the scene is built and before any frame runs, so it is
            // in place from the components' first frame on.
            DownloadManager.BundleMonitors.Add(new PrintingMonitor());
            var gameObject = LoadScene(args[0]);
            // Frames are pumped until DownloadManager.Initialized turns true, at most FrameCap of
            // them; with a 10 ms sleep after each, giving up takes at least about ten seconds.
            if (!RunFrames(() => DownloadManager.Initialized))
            {
                Console.WriteLine("not initialized after {0} frames", FrameCap);
            }
            else
            {
                foreach (var kvp in DownloadManager.KnownBundles)
                {
                    Console.WriteLine("known: {0} {1}", kvp.Key, kvp.Value.CurrentState);
                }
                // Actions start at the second argument, since the first is LOCATION, and run one
                // after another; each one runs its own frames before the next begins.
                for (int i = 1; i < args.Length; i++)
                {
                    RunAction(args[i]);
                }
            }
            // In the stub, destroying the GameObject destroys each of its components, which sends
            // OnDisable and OnDestroy to each of them.
            Object.Destroy(gameObject);
            return 0;
        }

        /// <summary>The assets and the scene: what Unity would load from the project's files.</summary>
        private static GameObject LoadScene(string location)
        {
            // Any location containing "://" counts as a URL; anything else is taken as a folder on
            // disk.
            bool isUrl = location.Contains("://");
            var settings = ScriptableObject.CreateInstance<ScriptableStringDictionary>();
            var profile = ScriptableObject.CreateInstance<ProfileConfig>();
            profile.name = "Default";
            var platform = ScriptableObject.CreateInstance<PlatformConfig>();
            platform.name = Application.platform.ToString();
            SceneFields.Set(platform, "MatchingTargets", new[] { Application.platform });
            SceneFields.Set(platform, "ProfileConfigs", new[] { profile });

            var serverConfig = ScriptableObject.CreateInstance<ServerConfig>();
            SceneFields.Set(serverConfig, "mSettings", settings);
            SceneFields.Set(serverConfig, "mValidPlatforms", new[] { platform });
            // There is exactly one active source, and its path is the $(BundleServer) placeholder,
            // named like the BundleServer setting that is set just below.
            SceneFields.Set(serverConfig, "mBundleSources", new[]
            {
                new ServerConfig.BundleSourceEntry
                {
                    mActive = true,
                    mLocation = isUrl ? ServerConfig.BundleLocation.URL : ServerConfig.BundleLocation.Bundled,
                    mPath = "$(BundleServer)",
                },
            });
            // A folder is made absolute and ends in exactly one slash: "bundles" and "bundles//"
            // both become "/data/bundles/" when run from "/data". A URL is kept as given.
            serverConfig["BundleServer"] = isUrl ? location : Path.GetFullPath(location).TrimEnd('/') + "/";

            // All three components sit on one GameObject. The stub sends Awake and OnEnable as
            // each one is added, but Start waits for the first RunFrame.
            var gameObject = new GameObject("BundleManager");
            var strategy = gameObject.AddComponent<DownloadStrategy>();
            SceneFields.Set(strategy, "mServerConfig", serverConfig);
            SceneFields.Set(strategy, "mRawBundleMethods", ScriptableObject.CreateInstance<UnityRawBundleMethods>());
            var files = gameObject.AddComponent<FileDownloadManager>();
            SceneFields.Set(files, "mServerConfig", serverConfig);
            gameObject.AddComponent<DownlodAssetLoader>();
            return gameObject;
        }

        private static void RunAction(string action)
        {
            // The verb is split at the first colon only, so "fetch:a:b" gives verb "fetch" and
            // name "a:b". With no colon, colon is -1, so the name is the whole action: "fetch"
            // gives verb "fetch" and name "fetch".
            int colon = action.IndexOf(':');
            string verb = colon < 0 ? action : action.Substring(0, colon);
            string name = action.Substring(colon + 1);
            switch (verb)
            {
                case "fetch":
                    bool finished = false;
                    // The callback only raises the flag. If the call returns the shared
                    // NullDownload.Instance, no frames run and nothing waits.
                    var download = DownloadManager.FetchAssetBundle(name, dl => finished = true);
                    if (download == NullDownload.Instance)
                    {
                        Console.WriteLine("fetch {0}: NullDownload", name);
                        break;
                    }
                    // The result of RunFrames is ignored, so if the callback never fires, the
                    // state is printed anyway after FrameCap frames.
                    RunFrames(() => finished);
                    Console.WriteLine("fetch {0}: {1}", name, download.CurrentState);
                    break;
                case "load":
                    // No frames run here, so only a bundle that is already done by now can supply
                    // the asset.
                    var asset = AssetLoader.LoadAsset<TextAsset>(name);
                    // Both the format and its argument depend on whether the asset was found; when
                    // it was not, the null argument is never used.
                    Console.WriteLine(asset != null ? "load {0}: {1}" : "load {0}: no completed bundle holds it", name, asset != null ? asset.text : null);
                    break;
                case "unload":
                    DownloadManager.UnloadAssetBundle(name);
                    // The state is read at once, with no frame run between unloading and the
                    // query.
                    Console.WriteLine("unload {0}: {1}", name, DownloadManager.GetDownloadState(name));
                    break;
                case "file":
                    string path = null;
                    // The first callback only reports the start. The second stores the written
                    // path, and that path is what ends the wait.
                    DownloadManager.DownloadFile(name, "files", fileDownload => Console.WriteLine("file {0}: begun", name), written => path = written);
                    RunFrames(() => path != null);
                    // If no path arrived within FrameCap frames, path is still null and prints as
                    // an empty string: "file x: ''".
                    Console.WriteLine("file {0}: '{1}'", name, path);
                    break;
                default:
                    Console.WriteLine("unknown action: {0}", action);
                    break;
            }
        }

        /// <summary>The host's frame loop: frames until done, at most FrameCap; tells whether it got done.</summary>
        private static bool RunFrames(Func<bool> done)
        {
            // The done check runs before each frame, so a condition that is already true costs no
            // frames at all. The sleep gives background work, such as a stub WWW task, time to
            // finish between frames.
            for (int frame = 0; frame < FrameCap && !done(); frame++)
            {
                FrameLoop.RunFrame();
                Thread.Sleep(FrameMilliseconds);
            }
            // The check is repeated because the loop also ends at FrameCap, and the last frame may
            // have been the one that finished the work.
            if (!done())
            {
                Console.WriteLine("stopped after {0} frames", FrameCap);
                return false;
            }
            return true;
        }

        private class PrintingMonitor : BundleMonitor
        {
            private static string NameOf(IDownload bundle)
            {
                // The cast requires every bundle handed to this monitor to be a Download; its ID
                // is the name that gets printed.
                return ((Download)bundle).ID;
            }

            public override void OnNewBundle(IDownload bundle, string name, string source, BundleVersion version)
            {
                Console.WriteLine("monitor: new bundle {0} {1} from {2}", name, version, source);
            }

            public override void OnBundleStateChanged(IDownload bundle, DownloadState state)
            {
                Console.WriteLine("monitor: {0} is {1}", NameOf(bundle), state);
            }

            public override void OnBundleLoaded(IDownload bundle)
            {
                Console.WriteLine("monitor: {0} loaded", NameOf(bundle));
            }

            public override void OnBundleUnloaded(IDownload bundle)
            {
                Console.WriteLine("monitor: {0} unloaded", NameOf(bundle));
            }

            public override void OnBundleCached(IDownload bundle)
            {
                Console.WriteLine("monitor: {0} cached", NameOf(bundle));
            }

            public override void OnBundleUncached(IDownload bundle)
            {
                Console.WriteLine("monitor: {0} uncached", NameOf(bundle));
            }

            public override void OnBundleDownloadError(IDownload bundle, DownloadError errorType, RawDownloader request)
            {
                // The request may be null, and then the error part prints empty.
                Console.WriteLine("monitor: {0} download error {1}: {2}", NameOf(bundle), errorType, request != null ? request.error : null);
            }
        }
    }
}
