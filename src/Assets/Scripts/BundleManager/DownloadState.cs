/*
 * Lists the states a download can be in; None is the default.
 */
namespace CoreEngine.BundleManager
{
    public enum DownloadState
    {
        None,
        Initialized,
        Started,
        Cached,
        Completed,
        Stopped,
        Failed,
        Uncached,
    }
}
