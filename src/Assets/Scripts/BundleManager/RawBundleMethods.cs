using UnityEngine;

namespace CoreEngine.BundleManager
{
    public abstract class RawDownloader : CustomYieldInstruction, System.IDisposable
    {
        public abstract AssetBundle assetBundle { get; }
        public abstract string error { get; }
        public abstract float progress { get; }
        public abstract bool isDone { get; }
        public abstract void Dispose();
    }

    public abstract class RawBundleMethods : ScriptableObject
    {
        public abstract bool ready { get; }
        public abstract bool IsVersionCached(string url, int version);
        public abstract bool MarkAsUsed(string url, int version);
        public abstract bool CleanCache();
        public abstract void Unload(AssetBundle bundle, bool unloadAllLoadedObjects);
        public abstract RawDownloader LoadFromCacheOrDownload(string url, int version);
        public abstract RawDownloader Download(string url);
    }

    public class UnityRawBundleMethods : RawBundleMethods
    {
        public override bool ready { get { return Caching.ready; } }

        public override bool IsVersionCached(string url, int version)
        {
            return Caching.IsVersionCached(url, version);
        }

        public override bool MarkAsUsed(string url, int version)
        {
            return Caching.MarkAsUsed(url, version);
        }

        public override bool CleanCache()
        {
            return Caching.CleanCache();
        }

        public override void Unload(AssetBundle bundle, bool unloadAllLoadedObjects)
        {
            bundle.Unload(unloadAllLoadedObjects);
        }

        public override RawDownloader LoadFromCacheOrDownload(string url, int version)
        {
            return new Downloader(url, version);
        }

        public override RawDownloader Download(string url)
        {
            return new Downloader(url);
        }

        public class Downloader : RawDownloader
        {
            readonly WWW mWWW;

            public Downloader(string url, int version)
            {
                mWWW = WWW.LoadFromCacheOrDownload(url, version);
            }

            public Downloader(string url)
            {
                mWWW = new WWW(url);
            }

            /// <summary>
            /// CustomYieldInstruction polls keepWaiting, so a yielding coroutine resumes once the
            /// WWW reports isDone.
            /// </summary>
            public override bool keepWaiting { get { return !isDone; } }
            public override AssetBundle assetBundle { get { return mWWW.assetBundle; } }
            public override string error { get { return mWWW.error; } }
            public override float progress { get { return mWWW.progress; } }
            public override bool isDone { get { return mWWW.isDone; } }
            /// <summary>
            /// This releases the wrapped WWW; whoever received the downloader owns this disposal.
            /// </summary>
            public override void Dispose() { mWWW.Dispose(); }
        }
    }
}
