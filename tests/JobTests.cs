using System;
using System.Collections.Generic;
using System.IO;
using CoreEngine.BundleManager;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>One short test for each thing a game does with the bundle manager.</summary>
    public class JobTests
    {
        [Fact]
        public void StartKeepsNewestVersionAcrossSources()
        {
            using (var scene = new Scene())
            {
                scene.Start(Scene.Url(scene.Source("a", 2, "words@1.0.0:greeting")), Scene.Url(scene.Source("b", 2, "words@1.1.0:greeting")));

                Assert.True(DownloadManager.Initialized);
                var words = (Download)DownloadManager.KnownBundles["words"];
                Assert.Equal("1.1.0", words.Version.ToString());
                Assert.Contains("/b/", words.Url);
            }
        }

        [Fact]
        public void FetchCompletesUrlAndBundledBundles()
        {
            using (var scene = new Scene())
            {
                var downloaded = new List<string>();
                Action<string, IAssetBundle> onDownloaded = (name, bundle) => downloaded.Add(name);
                DownloadManager.AssetBundleDownloadedEvent += onDownloaded;
                scene.Start(Scene.Url(scene.Source("a", 2, "words@1.0.0:greeting")), Scene.Bundled(scene.Source("b", 2, "levels@1.0.0:level1")));

                Assert.Equal(DownloadState.Completed, Scene.Fetch("words").CurrentState);
                Assert.Equal(DownloadState.Completed, Scene.Fetch("levels").CurrentState);
                Assert.Equal(new[] { "words", "levels" }, downloaded);
                DownloadManager.AssetBundleDownloadedEvent -= onDownloaded;
            }
        }

        [Fact]
        public void QueriesAnswerForFetchedBundle()
        {
            using (var scene = new Scene())
            {
                string source = scene.Source("a", 2, "words@1.0.0:greeting");
                scene.Start(Scene.Url(source));
                Scene.Fetch("words");

                var download = DownloadManager.KnownBundles["words"];
                Assert.Same(download, DownloadManager.GetDownloadByName("words"));
                Assert.Equal(DownloadState.Completed, DownloadManager.GetDownloadState("words"));
                Assert.True(DownloadManager.GetAssetBundleByName("words").Contains("greeting"));
                Assert.Equal(1f, download.Progress);
                Assert.Equal(new FileInfo(source + "Text/words.unity3d").Length, download.TotalBytes);
                Assert.Equal(download.TotalBytes, download.ReceivedBytes);
            }
        }

        [Fact]
        public void AssetLoaderLoadsInstantiatesAndLoadsAsync()
        {
            using (var scene = new Scene())
            {
                scene.Start(Scene.Bundled(scene.Source("a", 2, "words@1.0.0:greeting,farewell")));
                Scene.Fetch("words");

                var asset = AssetLoader.LoadAsset<TextAsset>("farewell");
                Assert.Equal("text of farewell", asset.text);
                var copy = AssetLoader.Instantiate<TextAsset>("farewell");
                Assert.NotSame(asset, copy);
                Assert.Equal("text of farewell", copy.text);
                Assert.Equal("text of greeting", ((TextAsset)AssetLoader.LoadAssetAsync<TextAsset>("greeting").Asset).text);
                Assert.Null(AssetLoader.LoadAsset<TextAsset>("nothing"));
            }
        }

        [Fact]
        public void UnloadGoesBackToCached()
        {
            using (var scene = new Scene())
            {
                var unloaded = new List<string>();
                Action<string, IAssetBundle> onUnload = (name, bundle) => unloaded.Add(name);
                DownloadManager.AssetBundleUnloadEvent += onUnload;
                scene.Start(Scene.Url(scene.Source("a", 2, "words@1.0.0:greeting")));
                Scene.Fetch("words");

                DownloadManager.UnloadAssetBundle("words");
                DownloadManager.UnloadAssetBundle("words"); // Cached, not loaded: nothing to unload.

                DownloadManager.AssetBundleUnloadEvent -= onUnload;
                Assert.Equal(DownloadState.Cached, DownloadManager.GetDownloadState("words"));
                Assert.Equal(new[] { "words" }, unloaded);
                Assert.Contains("unloaded words", scene.Calls);
            }
        }

        [Fact]
        public void CachedBundleIsFetchedWithSourceGone()
        {
            using (var scene = new Scene())
            {
                string source = scene.Source("a", 2, "words@1.0.0:greeting");
                scene.Start(Scene.Url(source));
                Scene.Fetch("words");
                scene.WaitForCacheRecord();
                Directory.Delete(source, true);

                scene.Restart();

                Assert.Equal(DownloadState.Cached, DownloadManager.GetDownloadState("words"));
                Assert.Equal(DownloadState.Completed, Scene.Fetch("words").CurrentState);
                Assert.Equal("text of greeting", AssetLoader.LoadAsset<TextAsset>("greeting").text);
            }
        }

        [Fact]
        public void RefreshMissingSourcesAddsSourceMadeLater()
        {
            using (var scene = new Scene())
            {
                scene.Start(Scene.Url(scene.Root + "late/"));
                Assert.Empty(DownloadManager.KnownBundles);
                scene.Source("late", 2, "words@1.0.0:greeting");

                scene.Strategy.StartCoroutine(DownloadStrategy.Instance.RefreshMissingSources());

                Assert.True(Scene.Frames(() => DownloadManager.KnownBundles.ContainsKey("words")));
                Assert.Contains("new words 1.0.0", scene.Calls);
            }
        }

        [Fact]
        public void MonitorReceivesBundleCallbacks()
        {
            using (var scene = new Scene())
            {
                scene.Start(Scene.Url(scene.Source("a", 2, "words@1.0.2:greeting")));
                Scene.Fetch("words");

                Assert.Equal(new[] { "new words 1.0.2", "words Initialized", "words Started", "words Completed", "cached words", "loaded words" }, scene.Calls);
            }
        }

        [Fact]
        public void DownloadFileWritesUnderCachePath()
        {
            using (var scene = new Scene())
            {
                string source = scene.Source("a", 2);
                scene.Start(Scene.Url(source));
                string path = null;
                string second = null;

                DownloadManager.DownloadFile("readme", "files", null, written => path = written);
                DownloadManager.DownloadFile("readme", "files", null, written => second = written);

                Assert.True(Scene.Frames(() => path != null && second != null));
                Assert.Equal(path, second);
                Assert.Equal(Path.Combine(Application.temporaryCachePath, "files", "readme.txt"), path);
                Assert.Equal("readme of a", File.ReadAllText(path));
                Assert.Equal("file://" + source + "docs/readme.txt", DownloadManager.GetFileUrl("readme"));
            }
        }
    }
}
