/*
 * Base class for receiving bundle lifecycle events: creation, load, unload, state change, caching
 * and download errors. Every callback is an empty virtual method, so subclasses override only what
 * they need.
 */
namespace CoreEngine.BundleManager
{
    public abstract class BundleMonitor
    {
        /// <summary>
        /// The category passed to OnBundleDownloadError together with the RawDownloader involved.
        /// </summary>
        public enum DownloadError
        {
            Unknown,
            NoNetwork,
            NullRequest,
            Custom,
        }

        public virtual void OnNewBundle(IDownload bundle, string name, string source, BundleVersion version) { }
        public virtual void OnBundleLoaded(IDownload bundle) { }
        public virtual void OnBundleUnloaded(IDownload bundle) { }
        public virtual void OnBundleStateChanged(IDownload bundle, DownloadState state) { }
        public virtual void OnBundleCached(IDownload bundle) { }
        public virtual void OnBundleUncached(IDownload bundle) { }
        public virtual void OnBundleDownloadError(IDownload bundle, DownloadError errorType, RawDownloader request) { }
    }
}
