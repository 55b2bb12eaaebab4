using System;
using CoreEngine.BundleManager;

namespace CoreEngine.BundleManager
{
    /// <summary>
    /// Represents what's needed to handle a download from the Bundle Manager
    /// </summary>
    public interface IDownload : IDisposable
    {
        /// <summary>
        /// Occurs after the download is completed, whether it failed or succeeded.
        /// </summary>
        event Action<IDownload> CompleteCallbackEvent;

        /// <summary>
        /// Returns the current state of the download. 
        /// </summary>
        DownloadState CurrentState { get; }

        /// <summary>
        /// Returns true if the download has been started
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Returns true if the download failed
        /// </summary>
        bool IsFailed { get; }

        /// <summary>
        /// Returns true if the download is completed
        /// </summary>

        bool IsCompleted { get; }

        /// <summary>
        /// Returns true if the download is cached
        /// </summary>
        bool IsCached { get; }

        /// <summary>
        /// Returns the current download progress
        /// </summary>
        float Progress { get; }

        /// <summary>
        /// Returns the current received bytes
        /// </summary>
        long ReceivedBytes { get; }

        /// <summary>
        /// Returns the size of the download in bytes
        /// </summary>
        long TotalBytes { get; }

        /// <summary>
        /// Returns the bundle that has been downloaded
        /// </summary>
        IAssetBundle Bundle { get; }

        /// <summary>
        /// Starts the donwload process
        /// </summary>
        void StartDownload();

        /// <summary>
        /// Stops the download process
        /// </summary>
        void StopDownload();

        /// <summary>
        /// Unloads the downloaded bundle from memory
        /// </summary>
        void Unload();

        /// <summary>
        /// Marks the download as something being useful so it doesn't get
        /// unloaded.
        /// </summary>
        void MarkAsUsed();
    }
}
