using System;
using System.Collections.Generic;
using System.IO;
using CoreEngine.BundleManager;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void VersionChoiceFollowsPrecisionOfKnownEntry()
        {
            using (var scene = new Scene())
            {
                // A bundled source is known at minor precision: a patch-only newer URL bundle does not replace it.
                scene.Start(Scene.Bundled(scene.Source("a", 2, "words@1.0.0:greeting")), Scene.Url(scene.Source("b", 2, "words@1.0.1:greeting")));
                // Url holds the source folder, so "/a/" shows that the bundled entry from source a
                // was kept over b's 1.0.1.
                Assert.Contains("/a/", ((Download)DownloadManager.KnownBundles["words"]).Url);
            }
            using (var scene = new Scene())
            {
                string source = scene.Source("a", 2, "words@1.0.0:greeting");
                scene.Start(Scene.Url(source));
                Scene.Fetch("words");
                // Restart reads CachedVersions.bin, so it must be fully written first or words
                // would not come back as Cached.
                scene.WaitForCacheRecord();

                // Against the cache, a patch-only difference keeps the cached bundle, a minor one replaces it.
                scene.Source("a", 2, "words@1.0.1:greeting");
                scene.Restart();
                Assert.Equal(DownloadState.Cached, DownloadManager.GetDownloadState("words"));
                Assert.Equal("1.0.0", ((Download)DownloadManager.KnownBundles["words"]).Version.ToString());

                scene.Source("a", 2, "words@1.1.0:greeting");
                scene.Restart();
                Assert.Equal("1.1.0", ((Download)DownloadManager.KnownBundles["words"]).Version.ToString());
                // The 1.1.0 entry replaces the cached 1.0.0, so words counts as not downloaded
                // again.
                Assert.Equal(DownloadState.None, DownloadManager.GetDownloadState("words"));
            }
        }

        [Fact]
        public void DownloadsStartByPriorityAndStopLowerPriority()
        {
            using (var scene = new Scene())
            {
                scene.Start(Scene.Url(scene.Source("a", 2, "a@1.0.0:x", "b@1.0.0:x", "c@1.0.0:x", "d@1.0.0:x")));
                Caching.ready = false; // URL downloads stay Started.

                // A smaller priority value goes first: after one frame b, at 1, is Started while
                // a, at 5, still waits.
                var a = DownloadManager.FetchAssetBundle("a", null, 5);
                var b = DownloadManager.FetchAssetBundle("b", null, 1);
                FrameLoop.RunFrame();
                Assert.Equal(DownloadState.Started, b.CurrentState);
                Assert.Equal(DownloadState.Initialized, a.CurrentState);

                // c at 2 ranks behind b at 1, so b keeps running; d at 0 ranks ahead and stops it.
                DownloadManager.FetchAssetBundle("c", null, 2, true);
                Assert.Equal(DownloadState.Started, b.CurrentState);

                DownloadManager.FetchAssetBundle("d", null, 0, true);
                Assert.Equal(DownloadState.Stopped, b.CurrentState);

                // The stopped download's coroutine is gone: b starts again once d is done, and every thread is given back.
                Caching.ready = true;
                Assert.True(Scene.Frames(() => a.IsCompleted && b.IsCompleted));
                // A count of zero shows the stopped download gave its thread slot back instead of
                // holding it.
                Assert.Equal(0, scene.Strategy.CurrentSimultaniousThread);
            }
            using (var scene = new Scene())
            {
                scene.Start(Scene.Url(scene.Source("a", 2, "a@1.0.0:x", "b@1.0.0:x")));
                var a = DownloadManager.FetchAssetBundle("a", null, 1);
                FrameLoop.RunFrame();
                Assert.Equal(DownloadState.Started, a.CurrentState); // Waits for its request.
                // Stderr is captured because stopping a download still waiting on its request must
                // log nothing.
                var errors = new StringWriter();
                var stderr = Console.Error;
                Console.SetError(errors);

                DownloadManager.FetchAssetBundle("b", null, 0, true);
                Assert.True(Scene.Frames(() => a.IsCompleted));
                Console.SetError(stderr);

                Assert.Equal(string.Empty, errors.ToString());
            }
        }

        [Fact]
        public void MissingBundleFileIsRetriedThenFailsWithCustomError()
        {
            using (var scene = new Scene())
            {
                string source = scene.Source("a", 2, "words@1.0.0:greeting", "ghost@1.0.0:x");
                // ghost has no file at all, so every attempt fails and ends as Custom; the words
                // file is only moved away, to come back later.
                File.Delete(source + "Text/ghost.unity3d");
                File.Move(source + "Text/words.unity3d", source + "words.zip");
                scene.Start(Scene.Url(source));

                Assert.Equal(DownloadState.Failed, Scene.Fetch("ghost").CurrentState);
                Assert.Contains("error ghost Custom", scene.Calls);

                // The file is back after the first attempt failed: the retry completes.
                bool finished = false;
                var words = DownloadManager.FetchAssetBundle("words", dl => finished = true);
                Assert.True(Scene.Frames(() => words.IsStarted));
                // The sleep lets the first attempt fail against the missing file before it is
                // moved back, so completion comes from the retry.
                System.Threading.Thread.Sleep(100);
                File.Move(source + "words.zip", source + "Text/words.unity3d");
                Assert.True(Scene.Frames(() => finished));
                Assert.Equal(DownloadState.Completed, words.CurrentState);
            }
        }

        [Fact]
        public void NoConnectionFailsWithNoNetwork()
        {
            using (var scene = new Scene())
            {
                scene.Load(Scene.Url(scene.Source("a", 2, "words@1.0.0:greeting")));
                // Set between Load and the first frame, so initialization already runs without a
                // connection.
                scene.Strategy.HasConnection = () => false;
                Assert.True(Scene.Frames(() => DownloadManager.Initialized));

                Assert.Equal(DownloadState.Failed, Scene.Fetch("words").CurrentState);
                Assert.Contains("error words NoNetwork", scene.Calls);
            }
        }

        [Fact]
        public void FetchAnswersNullDownloadAndRefetchesCompletedWithoutCallback()
        {
            using (var scene = new Scene())
            {
                scene.Load(Scene.Bundled(scene.Source("a", 2, "words@1.0.0:greeting")));
                // Before initialization a fetch answers NullDownload.Instance; after it, so does a
                // name no source lists.
                Assert.Same(NullDownload.Instance, DownloadManager.FetchAssetBundle("words"));
                Assert.True(Scene.Frames(() => DownloadManager.Initialized));
                Assert.Same(NullDownload.Instance, DownloadManager.FetchAssetBundle("nothing"));

                var download = Scene.Fetch("words");
                // Fetching a completed bundle without a callback answers the same download object.
                Assert.Same(download, DownloadManager.FetchAssetBundle("words"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CacheRecordIsRefusedAndCacheCleaned(bool changeSetting)
        {
            using (var scene = new Scene())
            {
                scene.Start(Scene.Url(scene.Source("a", 2, "words@1.0.0:greeting")));
                Scene.Fetch("words");
                scene.WaitForCacheRecord();
                if (changeSetting)
                {
                    // Either a changed "Version" setting or a record of just four bytes makes the
                    // restart refuse the record, and both must remove UnityCache.
                    scene.Config["Version"] = "2";
                }
                else
                {
                    File.WriteAllBytes(Application.temporaryCachePath + "/CachedVersions.bin", BitConverter.GetBytes(4));
                }

                scene.Restart();

                Assert.Equal(DownloadState.None, DownloadManager.GetDownloadState("words"));
                Assert.False(Directory.Exists(Application.temporaryCachePath + "/UnityCache"));
            }
        }

        [Fact]
        public void WithoutUnityCacheBundleIsKeptInMemory()
        {
            using (var scene = new Scene())
            {
                string source = scene.Source("a", 2, "words@1.0.0:greeting");
                scene.Load(Scene.Url(source));
                // Turned off before the first frame runs, so no download ever reaches UnityCache.
                scene.Strategy.UseUnityCache = false;
                Assert.True(Scene.Frames(() => DownloadManager.Initialized));

                Scene.Fetch("words");
                Assert.False(Directory.Exists(Application.temporaryCachePath + "/UnityCache"));
                DownloadManager.UnloadAssetBundle("words");
                Assert.Equal(DownloadState.Cached, DownloadManager.GetDownloadState("words"));
                // The bundle file is deleted, so the next fetch can only be answered from the
                // bundle kept in memory.
                File.Delete(source + "Text/words.unity3d");

                Assert.Equal(DownloadState.Completed, Scene.Fetch("words").CurrentState);
            }
        }

        [Fact]
        public void DownloadFileRules()
        {
            using (var scene = new Scene())
            {
                scene.Start(Scene.Url(scene.Source("a", 2)));
                var errors = new StringWriter();
                var stderr = Console.Error;
                Console.SetError(errors);
                string path = null;
                // An unknown file ends with an empty path, not null, and logs an error; a null
                // begin callback is allowed.
                DownloadManager.DownloadFile("nothing", "files", null, written => path = written);
                Console.SetError(stderr);
                Assert.True(Scene.Frames(() => path != null));
                Assert.Equal(string.Empty, path);
                Assert.Contains("File not found in any sources", errors.ToString());

                // A file already there is not fetched again; a second request with a begin callback works.
                string existing = Path.Combine(Application.temporaryCachePath, "files", "readme.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(existing));
                File.WriteAllText(existing, "kept");
                var calls = new List<string>();
                for (int i = 0; i < 2; i++)
                {
                    path = null;
                    DownloadManager.DownloadFile("readme", "files", fileDownload => calls.Add("begin"), written => { calls.Add("end"); path = written; });
                    Assert.True(Scene.Frames(() => path != null));
                }
                Assert.Equal(new[] { "begin", "end", "begin", "end" }, calls);
                // "kept" rather than "readme of a" shows the existing file was never fetched over.
                Assert.Equal("kept", File.ReadAllText(path));
            }
        }

        [Fact]
        public void FileSourceMadeLaterIsReadOnRefresh()
        {
            using (var scene = new Scene())
            {
                // The folder does not exist yet, so FileData.txt cannot be read at start.
                scene.Start(Scene.Url(scene.Root + "late/"));
                Assert.Null(DownloadManager.GetFileUrl("readme"));
                scene.Source("late", 2);

                // The refresh result arrives over later frames, hence the wait below.
                scene.Files.RefreshMissingSources();

                Assert.True(Scene.Frames(() => DownloadManager.GetFileUrl("readme") != null));
            }
        }

        [Fact]
        public void PlatformWithoutConfigFailsStart()
        {
            using (var scene = new Scene())
            {
                // Set after the constructor's LinuxPlayer; the config matches only LinuxPlayer, so
                // Android finds no PlatformConfig.
                Application.platform = RuntimePlatform.Android;
                var errors = new StringWriter();
                var stderr = Console.Error;
                Console.SetError(errors);
                scene.Load(Scene.Url(scene.Source("a", 2, "words@1.0.0:greeting")));
                // One frame is enough for the start to fail.
                FrameLoop.RunFrame();
                Console.SetError(stderr);

                Assert.Contains("Plaform not supported", errors.ToString());
                Assert.False(DownloadManager.Initialized);
            }
        }
    }
}
