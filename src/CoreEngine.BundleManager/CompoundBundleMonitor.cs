/*
 * A BundleMonitor that forwards every callback, with the same arguments, to each monitor in its
 * Monitors list in list order, so that one monitor slot can serve several listeners.
 */
using UnityEngine;

namespace CoreEngine.BundleManager
{
	internal class CompoundBundleMonitor : BundleMonitor
	{
		public CompoundBundleMonitor()
		{
			Monitors = new System.Collections.Generic.List<BundleMonitor>();
		}

		/// <summary>
		/// The list itself is exposed, so callers add and remove listeners on it directly. An empty
		/// list turns every callback into a no-op.
		/// </summary>
		public System.Collections.Generic.List<BundleMonitor> Monitors { get; private set; }

		public override void OnNewBundle(IDownload bundle, string name, string source, BundleVersion version)
		{
			// Count is read again on each pass, so a listener added during a callback is also
			// called in this same pass.
			for (var i = 0; i < Monitors.Count; i++)
			{
				Monitors[i].OnNewBundle(bundle, name, source, version);
			}
		}

		public override void OnBundleLoaded(IDownload bundle)
		{
			for (var i = 0; i < Monitors.Count; i++)
			{
				Monitors[i].OnBundleLoaded(bundle);
			}
		}

		public override void OnBundleUnloaded(IDownload bundle)
		{
			for (var i = 0; i < Monitors.Count; i++)
			{
				Monitors[i].OnBundleUnloaded(bundle);
			}
		}

		public override void OnBundleStateChanged(IDownload bundle, DownloadState state)
		{
			for (var i = 0; i < Monitors.Count; i++)
			{
				Monitors[i].OnBundleStateChanged(bundle, state);
			}
		}

		public override void OnBundleCached(IDownload bundle)
		{
			for (var i = 0; i < Monitors.Count; i++)
			{
				Monitors[i].OnBundleCached(bundle);
			}
		}

		public override void OnBundleUncached(IDownload bundle)
		{
			for (var i = 0; i < Monitors.Count; i++)
			{
				Monitors[i].OnBundleUncached(bundle);
			}
		}

		public override void OnBundleDownloadError(IDownload bundle, DownloadError errorType, RawDownloader request)
		{
			for (int i = 0; i < Monitors.Count; i++)
			{
				Monitors[i].OnBundleDownloadError(bundle, errorType, request);
			}
		}
	}
}
