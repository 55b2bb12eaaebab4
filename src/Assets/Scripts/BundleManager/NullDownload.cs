/*
 * An IDownload that reports nothing started, zero progress and bytes, and a null Bundle, and makes
 * every action a no-op.
 */
using System;

namespace CoreEngine.BundleManager
{
    public class NullDownload : IDisposable, IDownload
    {
        public NullDownload()
        { }

        /// <summary>
        /// The shared instance can be handed out wherever an IDownload is required, though the
        /// public constructor still allows creating others.
        /// </summary>
        private static IDownload mInstance = new NullDownload();
        public static IDownload Instance { get { return mInstance; } }

        /// <summary>
        /// Handlers added here are discarded, so a completion callback never fires.
        /// </summary>
        public event Action<IDownload> CompleteCallbackEvent { add { } remove { } }
        public DownloadState CurrentState { get { return DownloadState.None; } }
        public bool IsStarted { get { return false; } }
        public bool IsFailed { get { return false; } }
        public bool IsCompleted { get { return false; } }
        public bool IsCached { get { return false; } }
        public float Progress { get { return 0; } }
        public long ReceivedBytes { get { return 0; } }
        public long TotalBytes { get { return 0; } }
        public IAssetBundle Bundle { get { return null; } }
        public void StartDownload() { }
        public void StopDownload() { }
        public void Unload() { }
        public void MarkAsUsed() { }

        public void Dispose()
        {
        }
    }
}
