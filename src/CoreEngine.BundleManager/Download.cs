/*
 * Runs one asset bundle download for a DownloadStrategy owner and tracks its state: cached or
 * uncached, Started, Completed, Failed or Stopped. Each state change and load event is reported to
 * a BundleMonitor. StartDownload either runs the LoadAndCacheAsset coroutine, which goes through
 * the owner's raw bundle methods using Unity's cache or a shared in-memory cache and retries on
 * error, or loads from a local file at once. The owner's CurrentSimultaniousThread counter goes up
 * on start and down on completion, failure or stop.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

#endregion

namespace CoreEngine.BundleManager
{
	internal class Download : IDisposable, IDownload
	{
		private class UnityAssetBundle : IAssetBundle
		{
			private readonly Download mParent;
			private readonly AssetBundle mBundle;

			public UnityAssetBundle(Download parent, AssetBundle bundle)
			{
				mParent = parent;
				mBundle = bundle;

				// Creating this wrapper is what reports OnBundleLoaded, so the event fires the
				// first time Bundle is read after a load, not when the download completes.
				mParent.mMonitor.OnBundleLoaded(mParent);
			}

			public bool Contains(string name)
			{
				return mBundle.Contains(name);
			}

			public UnityEngine.Object Load(string name, Type type)
			{
				return mBundle.LoadAsset(name, type);
			}

			public AsyncResourceRequest LoadAsync(string name, Type type)
			{
				return new AssetBundleRequestWrapper(mBundle.LoadAssetAsync(name, type));
			}

			public void Unload(bool unloadAllLoadedObjects)
			{
				// The bundle is unloaded through the owner's raw methods, then the monitor is
				// told, then the parent drops its references and resets its state.
				mParent.mOwner.mRawBundleMethods.Unload(mBundle, unloadAllLoadedObjects);
				mParent.mMonitor.OnBundleUnloaded(mParent);
				mParent.UnloadSelf();
			}

			private class AssetBundleRequestWrapper : AsyncResourceRequest
			{
				private readonly AssetBundleRequest mBundleRequest;

				public AssetBundleRequestWrapper(AssetBundleRequest bundleRequest)
				{
					mBundleRequest = bundleRequest;
				}

				public override UnityEngine.Object Asset
				{
					get { return mBundleRequest.asset; }
				}

				public override bool IsDone
				{
					get { return mBundleRequest.isDone; }
				}

				public override float Progress
				{
					get { return mBundleRequest.progress; }
				}

				public override int Priority
				{
					get { return mBundleRequest.priority; }
					set { mBundleRequest.priority = value; }
				}
			}
		}

		private string mFilePath = "";
		private DownloadStrategy mOwner;
		private BundleVersion mVersion;
		private int mTries;
		/// <summary>
		/// Static, so this path-keyed cache is shared by all Download instances. It is filled only
		/// when the owner does not use Unity's cache.
		/// </summary>
		private static readonly IDictionary<string, AssetBundle> mInMemoryCachedBundles = new Dictionary<string, AssetBundle>();
		private long mTotalBytes;
		internal ServerConfig.BundleLocation mBundleLocation;

		/// <summary>
		/// Starts as an empty delegate so it can be invoked without a null check. Add and remove
		/// ignore null handlers.
		/// </summary>
		private Action<IDownload> mOnCompleteCallback = delegate { };

		public event Action<IDownload> CompleteCallbackEvent
		{
			add
			{
				if (value != null)
					mOnCompleteCallback += value;
			}
			remove
			{
				if (value != null)
					mOnCompleteCallback -= value;
			}
		}

		#region Public Members

		public bool IsFailed
		{
			get { return CurrentState == DownloadState.Failed; }
		}

		public bool IsStarted
		{
			get { return CurrentState == DownloadState.Started; }
		}

		public bool IsCompleted
		{
			get { return CurrentState == DownloadState.Completed; }
		}

		public bool IsCached
		{
			get { return IsCompleted || CurrentState == DownloadState.Cached; }
		}

		public long ReceivedBytes
		{
			// An estimate from Progress: for example, 0.25 of 1000 total bytes gives 250.
			get { return Mathf.CeilToInt(Progress * TotalBytes); }
		}

		public long TotalBytes
		{
			get { return mTotalBytes; }
		}

		#endregion

		#region Private Members

		/// <summary>
		/// An explicit URL location always downloads. Otherwise the editor loads from file, and
		/// only Android and WebGL player builds use URLs.
		/// </summary>
		private bool UseUrlBundles
		{
			get
			{
				if (mBundleLocation == ServerConfig.BundleLocation.URL)
					return true;
				if (Application.isEditor)
					return false;
				return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.WebGLPlayer;
			}
		}

		#endregion

		#region Internal Members

		public float Progress
		{
			get
			{
				float progress = 0f;
				if (IsCached)
					progress = 1f;
				if (mRequest != null && string.IsNullOrEmpty(mRequest.error))
				{
					progress = mRequest.progress;
					// Each read stores its result in mLastProgress, so a 0.5 that comes right
					// after a 0 reading (including the first read) is reported as 0.
					if (progress == 0.5f && mLastProgress == 0f)
						progress = 0f;
				}
				mLastProgress = progress;
				return progress;
			}
		}

		private float mLastProgress;

		internal string ID { get; private set; }
		internal BundleVersion Version
		{
			get { return mVersion; }
		}

		internal string Url
		{
			get { return mFilePath; }
		}

		internal bool IsInUnityCache
		{
			// Counts as cached if Unity's cache holds this path at this version's identifier, or
			// if the in-memory cache holds the path at any version.
			get { return mOwner.mRawBundleMethods.IsVersionCached(mFilePath, mVersion.Identifier) || mInMemoryCachedBundles.ContainsKey(mFilePath); }
		}

		public IAssetBundle Bundle
		{
			get
			{
				// Built lazily. The live request's bundle is preferred over one loaded from file
				// or memory, and Bundle stays null when neither exists.
				if (mAssetBundle == null)
				{
					if (mRequest != null)
						mAssetBundle = new UnityAssetBundle(this, mRequest.assetBundle);
					else if (mLocalAssetBundle != null)
						mAssetBundle = new UnityAssetBundle(this, mLocalAssetBundle);
				}
				return mAssetBundle;
			}
		}

		private RawDownloader mRequest;
		private Coroutine mLoadCoroutine;

		private AssetBundle mLocalAssetBundle;
		private IAssetBundle mAssetBundle;
		private DownloadState mCurrentState;
		private DownloadState mUncachedDownloadState;
		private Func<bool> mHasConnection;
		private BundleMonitor mMonitor;

		public DownloadState CurrentState
		{
			get
			{
				// Reading the state can change it, since RefreshState drops Cached once the bundle
				// has left the cache, and that raises a monitor event.
				RefreshState();
				return mCurrentState;
			}
			internal set
			{
				// Setting the same state again is ignored, so the monitor hears only real
				// transitions.
				if (mCurrentState == value)
					return;
				mCurrentState = value;
				mMonitor.OnBundleStateChanged(this, value);
			}
		}

		#endregion

		internal Download(BundleData bundle, string url, DownloadStrategy owner, ServerConfig.BundleLocation bundleLocation, BundleMonitor monitor, Func<bool> hasConnection = null, DownloadState uncachedDlState = DownloadState.Uncached)
		{
			mBundleLocation = bundleLocation;
			ID = bundle.Name;
			mOwner = owner;
			mFilePath = url;
			mMonitor = monitor;
			mVersion = bundle.Version;
			mTotalBytes = bundle.Size;

			mUncachedDownloadState = uncachedDlState;
			// This can raise a state-change event, so monitor must not be null.
			CurrentState = IsInUnityCache ? DownloadState.Cached : mUncachedDownloadState;

			mHasConnection = hasConnection ?? (() => true);
		}

		#region Public Methods

		public void StartDownload()
		{
			// A second call while Started is ignored, so the counter is not raised twice.
			if (IsStarted)
				return;
			mTries = 0;
			mOwner.CurrentSimultaniousThread++;
			CurrentState = DownloadState.Started;

			if (UseUrlBundles)
				mLoadCoroutine = mOwner.StartCoroutine(LoadAndCacheAsset());
			else
				LoadLocalAsset();
		}

		public void StopDownload()
		{
			mOwner.CurrentSimultaniousThread--;
			CurrentState = DownloadState.Stopped;
			if (mLoadCoroutine != null)
				mOwner.StopCoroutine(mLoadCoroutine);
			if (mRequest != null)
				mRequest.Dispose();
			mRequest = null;
			mLocalAssetBundle = null;
		}

		private void UnloadSelf()
		{
			mOwner.Unload(this);
			if (mRequest != null)
				mRequest.Dispose();
			mRequest = null;
			mAssetBundle = null;
			mLocalAssetBundle = null;
			// Returns to Cached while either cache still holds the bundle, so a later start can
			// reload it from there.
			CurrentState = IsInUnityCache ? DownloadState.Cached : mUncachedDownloadState;
		}

		public void Unload()
		{
			if (Bundle != null)
				Bundle.Unload(false);
		}

		public void MarkAsUsed()
		{
			mOwner.mRawBundleMethods.MarkAsUsed(mFilePath, mVersion.Identifier);
		}

		#endregion

		internal void RefreshState()
		{
			if (mCurrentState == DownloadState.Cached && !IsInUnityCache)
			{
				CurrentState = mUncachedDownloadState;
			}
		}

		public void Dispose()
		{
			if (mRequest != null)
				mRequest.Dispose();
			mAssetBundle = null;
			mLocalAssetBundle = null;
			mRequest = null;
		}

		#region Overrides

		public override int GetHashCode()
		{
			return ID.GetHashCode() ^ mVersion.GetHashCode();
		}

		public override string ToString()
		{
			return string.Format("[Download: ID={0}, Url={1}, Progress={2}, CurrentState={3}]", ID, mFilePath, Progress, CurrentState);
		}

		#endregion

		private void RetryDownload()
		{
			// mTries counts retries after the first attempt and is checked against MaximumAttempt.
			// The counter is not raised again, because this download was never counted down.
			mTries++;
			mLoadCoroutine = mOwner.StartCoroutine(LoadAndCacheAsset());
			CurrentState = DownloadState.Started;
		}

		private void FailDownload()
		{
			BundleMonitor.DownloadError downloadError = BundleMonitor.DownloadError.Unknown;
			// The error kind is chosen in this order: no request, a request error, no connection,
			// otherwise Unknown.
			if (mRequest == null)
				downloadError = BundleMonitor.DownloadError.NullRequest;
			else if (mRequest.error != null)
				downloadError = BundleMonitor.DownloadError.Custom;
			else if (!mHasConnection())
				downloadError = BundleMonitor.DownloadError.NoNetwork;
			mMonitor.OnBundleDownloadError(this, downloadError, mRequest);
			CurrentState = DownloadState.Failed;
			mOwner.CurrentSimultaniousThread--;
			mOnCompleteCallback(this);
			if (mRequest != null)
				mRequest.Dispose();
			mRequest = null;
		}

		private void CompleteDownload()
		{
			CurrentState = DownloadState.Completed;
			mOwner.CurrentSimultaniousThread--;
			// The callback runs while mRequest is still set, so Bundle read inside it still
			// resolves through the request.
			mOnCompleteCallback(this);
			if (mRequest != null)
			{
				mLocalAssetBundle = mRequest.assetBundle;
				mRequest.Dispose();
				// Without Unity's cache, the bundle is kept in memory under its path, so later
				// downloads of that path complete at once.
				if (!mOwner.UseUnityCache)
					mInMemoryCachedBundles[mFilePath] = mLocalAssetBundle;
			}
			mRequest = null;
		}

		private IEnumerator LoadAndCacheAsset()
		{
			// Waits frame by frame for the raw methods to be ready, but only when Unity's cache is
			// in use.
			while (!mOwner.mRawBundleMethods.ready && mOwner.UseUnityCache)
			{
				yield return null;
			}
			// Sampled before the request starts, so a cached bundle can finish even with no
			// connection.
			bool isCached = IsInUnityCache;

			if (mOwner.UseUnityCache)
			{
				mRequest = mOwner.mRawBundleMethods.LoadFromCacheOrDownload(mFilePath, mVersion.Identifier);
			}
			else
			{
				if (mInMemoryCachedBundles.ContainsKey(mFilePath))
				{
					mLocalAssetBundle = mInMemoryCachedBundles[mFilePath];
					CompleteDownload();
					yield break;
				}
				mRequest = mOwner.mRawBundleMethods.Download(mFilePath);
			}

			if (mRequest == null)
			{
				FailDownload();
				yield break;
			}

			// Polls each frame until the request is done, reports an error, or loses the
			// connection for an uncached bundle.
			while (!mRequest.isDone && string.IsNullOrEmpty(mRequest.error) && (mHasConnection() || isCached))
			{
				yield return null;
			}

			// A lost connection for an uncached bundle fails at once, without retrying.
			if (!mHasConnection() && !isCached)
			{
				FailDownload();
			}
			else if (mRequest.error != null)
			{
				if (mTries < mOwner.MaximumAttempt)
					RetryDownload();
				else
				{
					FailDownload();
				}
			}
			else
			{
				CompleteDownload();
			}
		}

		private void LoadLocalAsset()
		{
			mLocalAssetBundle = AssetBundle.LoadFromFile(mFilePath.Replace("file:///", string.Empty));
			CompleteDownload();
		}
	}
}
