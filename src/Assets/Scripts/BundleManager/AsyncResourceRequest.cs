using UnityEngine;

namespace CoreEngine.BundleManager
{
    /// <summary>
    /// An asset being loaded asynchronously, whatever loads it.
    /// </summary>
    public abstract class AsyncResourceRequest
    {
        public abstract Object Asset { get; }
        public abstract bool IsDone { get; }
        public abstract float Progress { get; }
        public abstract int Priority { get; set; }
    }
}
