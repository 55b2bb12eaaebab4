namespace CoreEngine.BundleManager
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using UnityEngine;
	using CoreEngine.CoroutineExtension;
	
	/// <summary>
	/// Loads Asset Bundles from the network.
	/// </summary>
	public class DownloadStrategy : PersistentSceneSingleton<DownloadStrategy>, IDownloadStrategy
	{
#region Frontend

		/// <summary>
		/// A readonly map containing IDownload instances by given bundle ID (name).
		/// </summary>
		public IDictionary<string, IDownload> KnownBundles
		{
			get
			{
				// A new dictionary is built on every call; RecordCachedVersion relies on this to
				// hand a snapshot to a background thread. Entries from mKnownDownloads are added
				// first and keep their key.
				var dict = new Dictionary<string, IDownload>(mKnownDownloads.Count);
				foreach (var kvp in mKnownDownloads)
				{
					dict.Add(kvp.Key, kvp.Value);
				}
				foreach (var kvp in mUncachedDownloads)
				{
					// If a cache entry is duplicated, uncached entry is to be preferred since that will be the one to be downloaded.
					if (!dict.ContainsKey(kvp.Key))
					{
						dict.Add(kvp.Key, kvp.Value);
					}
				}
				return dict;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to use unity cache or load from memory.
		/// </summary>
		/// <value><c>true</c> if use unity cache; otherwise, <c>false</c>.</value>
		public bool UseUnityCache
		{
			get
			{
				return mUseUnityCache;
			}
			set
			{
				mUseUnityCache = value;
			}
		}

		/// <summary>
		/// Gets the priority.
		/// </summary>
		/// <value>The priority.</value>
		public int Priority
		{
			get
			{
				return mPriority;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="CoreEngine.BundleManager.DownloadStrategy"/> is initialized.
		/// </summary>
		/// <value><c>true</c> if initialized; otherwise, <c>false</c>.</value>
		public bool Initialized
		{
			get
			{
				return mDataIsInitialized;
			}
		}

		/// <summary>
		/// Occurs when a new asset bundle has been downloaded.
		/// The event parameters are bundle ID (name) and an instance of IAssetBundle.
		/// </summary>
		public event Action<string, IAssetBundle> AssetBundleDownloadedEvent = (a, b) => { };

		/// <summary>
		/// Occurs when an asset bundle has been evicted from memory.
		/// The event parameters are bundle ID (name) and an instance of IAssetBundle.
		/// </summary>
		public event Action<string, IAssetBundle> AssetBundleUnloadEvent = (a, b) => { };

		/// <summary>
		/// Called when the application just loaded.
		/// </summary>
		public void OnEnable()
		{
			DownloadManager.RegisterDownloadStrategy(this);
		}

		/// <summary>
		/// Called when the application is closing.
		/// </summary>
		public void OnDisable()
		{
			DownloadManager.UnregisterDownloadStrategy(this);
		}

		/// <summary>
		/// Start downloading the json data.
		/// </summary>
		public IEnumerator Start()
		{
			// Until a successful source supplies its own thread count, at most one download runs
			// at a time.
			MaximumSimultaniousThread = 1;
			
			// Check for possibly corrupted cache.
			string errMsg;
			// A missing cache file also counts as invalid, so the first run calls CleanCache.
			if (!CheckValidCacheVersion(out errMsg))
			{
				bool success = mRawBundleMethods.CleanCache();
				Debug.Log(string.Format("Failed to find valid bundle cache ({0}), try cleaning cache. {1}", errMsg, success ? "Success!" : "Failed."));
			}

			var locations = mServerConfig.CurrentBundleLocations;
			var sources = new List<DownloadSource>(locations.Count);
			foreach (var loc in locations)
			{
				var ds = new DownloadSource(this, loc);
				sources.Add(ds);
				StartCoroutine(ds.Load());
			}
			bool done = false;
			while (!done)
			{
				// Polled once per frame; with no locations the loop still yields one frame before
				// continuing.
				yield return null;
				done = true;
				for (int i = 0; i < sources.Count; ++i)
				{
					done &= sources[i].Done;
				}
			}
			
			// Remember the latest version of bundles so that we only load from the latest location.
			var knownVersions = new Dictionary<string, BundleVersion>();

			// Remember which precision the 'known versions' above are defined.
			var versionPrecision = new Dictionary<string, BundleVersion.Precision>();

			// Preload cache data that's already loaded.
			ListCachedVersions();
			// ListCachedVersions must run first: it fills mCachedVersions and mUncachedDownloads,
			// which AddCachedVersions reads. knownVersions is still empty here, so its Add cannot
			// hit a duplicate key.
			AddCachedVersions(knownVersions);
			foreach (var kvp in knownVersions)
			{
				// Cached versions are compared at Minor precision, so a remote entry replaces a
				// cached one only if it is newer at that precision.
				versionPrecision.Add(kvp.Key, BundleVersion.Precision.Minor);
			}

			// Sources are merged in configuration order. Each successful source overwrites
			// MaximumAttempt and MaximumSimultaniousThread, so the last successful one wins.
			// Failed sources are kept for RefreshMissingSources.
			foreach (var ds in sources)
			{
				if (!ds.Success)
				{
					mRemainingSources.Add(ds);
					continue;
				}

				// Accept network setting from server.
				MaximumAttempt = ds.MaximumAttempt;
				MaximumSimultaniousThread = ds.MaximumSimultaniousThread;

				foreach (var entry in ds.BundleDatas)
				{
					string bundleName = entry.Key;
					var version = entry.Value.Version;
					// Load creates one KnownDownloads entry per BundleDatas key, so this lookup
					// does not miss.
					var download = ds.KnownDownloads[bundleName];
					var refVersion = knownVersions.ContainsKey(bundleName) ? knownVersions[bundleName] : BundleVersion.Zero;
					var precision = versionPrecision.ContainsKey(bundleName) ? versionPrecision[bundleName] : BundleVersion.Precision.Patch;
					// Replacement needs a strictly greater version at the precision stored with
					// the current entry; on a tie the earlier source keeps the bundle. The stored
					// precision then switches to this source's precision.
					if (!knownVersions.ContainsKey(bundleName) || version.CompareTo(refVersion, precision) > 0)
					{
						// This bundle is newer than the known item; update/replace the item.
						knownVersions[bundleName] = version;
						mKnownDownloads[bundleName] = download;
						versionPrecision[bundleName] = ds.VersionPrecision;
					}
				}
			}

			foreach (var kvp in mKnownDownloads)
			{
				// Every value in mKnownDownloads is created as a Download, either in
				// AddCachedVersions or in DownloadSource.Load, which this cast relies on.
				var download = kvp.Value as Download;
				Monitor.OnNewBundle(download, kvp.Key, download.Url, download.Version);
			}

			MonitorCacheRefresh();
			
			// Set last so Update and FetchAssetBundle stay inert until the merge above is
			// complete.
			mDataIsInitialized = true;
		}

		/// <summary>
		/// Called when the game object is destroyed.
		/// </summary>
		public override void OnDestroy()
		{
			// Dispose the IDownload instances.
			foreach (var dl in mKnownDownloads.Values)
			{
				dl.Dispose();
			}
			mKnownDownloads.Clear();
			mPendingDownloads.Clear();
			mDownloadPriorities.Clear();

			base.OnDestroy();
		}
#endregion

		/// <summary>
		/// Update download.
		/// </summary>
		public void Update()
		{
			if (!Initialized)
			{
				return;
			}
			
			// Get highest priority of downloads.
			int highestPriority = Int32.MaxValue;
			// Lower keys mean higher priority. If every queue is empty, Int32.MaxValue is passed
			// on and normally matches no queue.
			foreach (int priority in mPendingDownloads.Keys)
			{
				if (priority < highestPriority && mPendingDownloads[priority].Count > 0)
				{
					highestPriority = priority;
				}
			}
			
			// Start downloads in current priority if hasn't any higher priority downloads.
			StartCurrentPriorityDownload(highestPriority);
		}

		/// <summary>
		/// Retry previously loaded downloads.
		/// </summary>
		public IEnumerator RefreshMissingSources()
		{
			// Retry previous sources.
			var sources = new List<DownloadSource>(mRemainingSources);
			// The list is copied before clearing so sources that fail again can be re-added during
			// the same pass.
			mRemainingSources.Clear();
			for (int i = 0; i < sources.Count; ++i)
			{
				StartCoroutine(sources[i].Load());
			}
			bool done = false;
			while (!done)
			{
				yield return null;
				done = true;
				for (int i = 0; i < sources.Count; ++i)
				{
					done &= sources[i].Done;
				}
			}

			foreach (var ds in sources)
			{
				if (!ds.Success)
				{
					mRemainingSources.Add(ds);
					continue;
				}

				MaximumAttempt = ds.MaximumAttempt;
				MaximumSimultaniousThread = ds.MaximumSimultaniousThread;

				foreach (var entry in ds.BundleDatas)
				{
					string bundleName = entry.Key;
					var download = ds.KnownDownloads[bundleName] as Download;
					// Unlike Start, no version comparison happens here: a bundle already known
					// keeps its current entry even if this source lists a newer version.
					if (mKnownDownloads.ContainsKey(bundleName))
					{
						// Ignore ones already loaded.
						continue;
					}

					Monitor.OnNewBundle(download, bundleName, download.Url, download.Version);
					mKnownDownloads[bundleName] = download;
				}
			}

			MonitorCacheRefresh();
		}

		/// <summary>
		/// Gets the IDownload instance for the given bundle ID (bundle name).
		/// </summary>
		/// <returns>The IDownload instance corresponding to the ID (bundle name).</returns>
		/// <param name="downloadName">Bundle ID (name).</param>
		public IDownload GetDownloadByName(string downloadName)
		{
			if (mKnownDownloads.ContainsKey(downloadName))
			{
				return mKnownDownloads[downloadName];
			}

			return NullDownload.Instance;
		}

		/// <summary>
		/// Starts downloading the asset bundle for the given bundle ID (bundle name).
		/// </summary>
		/// <param name="bundleName">Bundle ID (name).</param>
		/// <param name="onDownloadFinished">Operation when finish download.</param>
		/// <param name="downloadPriority">Download priority.</param>
		/// <param name="stopLowerPriority">Set to <c>true</c> if you want to stop the bundle with lower priorities.</param>
		public IDownload FetchAssetBundle(string bundleName, Action<IDownload> onDownloadFinished, int downloadPriority, bool stopLowerPriority)
		{
			// If the configuration is not ready at this point in time, postpone the load.
			if (!Initialized)
			{
				return NullDownload.Instance;
			}

			var download = GetDownloadByName(bundleName) as Download;
			// When the lookup does not yield a Download, the caller receives null here, whereas an
			// uninitialized strategy returns NullDownload.Instance.
			if (download == null)
			{
				return download;
			}
			else if (download.CurrentState == DownloadState.Completed)
			{
				// An already completed download is reported synchronously and is not queued again.
				if (onDownloadFinished != null)
					onDownloadFinished(download);
				return download;
			}

			// Handlers are added on every call, so fetching the same pending bundle twice
			// subscribes twice; OnDownloadComplete only does its bookkeeping once, because the
			// first call removes the priority entry.
			download.CompleteCallbackEvent += onDownloadFinished;
			download.CompleteCallbackEvent += OnDownloadComplete;
			AddToCurrentDownloads(download, downloadPriority);

			if (stopLowerPriority)
			{
				// Larger priority values count as lower priority. Stopped downloads stay in their
				// queues, so they remain candidates for StartCurrentPriorityDownload.
				StopAllLowerPriorityDownloads(downloadPriority);
			}
			return download;
		}

		internal int MaximumAttempt
		{
			get;
			private set;
		}

		internal int CurrentSimultaniousThread
		{
			get;
			set;
		}

		private int MaximumSimultaniousThread
		{
			get;
			set;
		}

		/// <summary>List of sources that failed to load and that we need to re-attempt loading.</summary>
		private readonly HashSet<DownloadSource> mRemainingSources = new HashSet<DownloadSource>();

		/// <summary>
		/// Bundles known by this instance, keyed by bundle ID (name).
		/// </summary>
		private readonly Dictionary<string, IDownload> mKnownDownloads = new Dictionary<string, IDownload>();

		/// <summary>
		/// Bundles listed in the known-bundle section of the cache file, keyed by name.
		/// </summary>
		private readonly Dictionary<string, IDownload> mUncachedDownloads = new Dictionary<string, IDownload>();

		[SerializeField]
		private bool mUseUnityCache = true;

		/// <summary>
		/// The server configuration.
		/// </summary>
		[SerializeField]
		private ServerConfig mServerConfig;

		private bool mDataIsInitialized = false;

		/// <summary>
		/// The priority.
		/// </summary>
		[SerializeField]
		[ToolTip(new string[] { "Higher values are handled first" })]
		private int mPriority = 0;

		/// <summary>Split up the implementation stuff that doesn't have to be visible in the interface.</summary>
		[SerializeField]
		internal RawBundleMethods mRawBundleMethods;

		/// <summary>
		/// json data location
		/// </summary>
		public const string BundleDataFileName = "BundleData.json";
		public const string BMConfigurationFileName = "BMConfiger.json";
		/// <summary>
		/// Read and written in persistentDataPath on iOS and in temporaryCachePath elsewhere.
		/// </summary>
		private const string CachedVersionsFile = "CachedVersions.bin";

		///!\ Sync with RecordCachedVersion in this class!
		private const int CachedVersionFormatID = 3;

#region Monitor and download queueing
		
		/// <summary>
		/// Gets or sets the monitor.
		/// </summary>
		/// <value>The monitor.</value>
		public BundleMonitor Monitor
		{
			private get;
			set;
		}

		/// <summary>
		/// The list of current downloads by their priorities (lower value means high priority).
		/// </summary>
		private readonly Dictionary<int, HashSet<Download>> mPendingDownloads = new Dictionary<int, HashSet<Download>>();
		/// <summary>
		/// Reverse lookup from a download to its queue key, so completion can remove it without
		/// scanning every queue.
		/// </summary>
		private readonly Dictionary<Download, int> mDownloadPriorities = new Dictionary<Download, int>();

		/// <summary>Remember version info of all bundles already loaded from cache.</summary>
		private readonly Dictionary<string, KeyValuePair<string, BundleVersion>> mCachedVersions = new Dictionary<string, KeyValuePair<string, BundleVersion>>();

		/// <summary>
		/// Downloads that were in the Unity cache at the last MonitorCacheRefresh.
		/// </summary>
		private readonly HashSet<IDownload> mCachedDownloads = new HashSet<IDownload>();

		/// <summary>
		/// Gets or sets the check whether a network connection is available.
		/// </summary>
		public System.Func<bool> HasConnection { get; set; }

		/// <summary>
		/// Adds a download to the pending downloads with the given priority.
		/// </summary>
		/// <param name="download">Download.</param>
		/// <param name="downloadPriority">Download priority.(Lower value is high priority)</param>
		private void AddToCurrentDownloads(Download download, int downloadPriority)
		{
			// Update download state.
			download.CurrentState = DownloadState.Initialized;

			if (!mPendingDownloads.ContainsKey(downloadPriority))
			{
				mPendingDownloads[downloadPriority] = new HashSet<Download>();
			}
			
			// Add download to pending downloads for managing download queue.
			mPendingDownloads[downloadPriority].Add(download);
			mDownloadPriorities[download] = downloadPriority;
		}

		/// <summary>
		/// Called after each Download instance finished.
		/// </summary>
		private void OnDownloadComplete(IDownload dl)
		{
			MonitorCacheRefresh();

			var download = dl as Download;
			// Failed downloads are removed from the queues too, but only successful ones raise
			// AssetBundleDownloadedEvent and are recorded in the cache file.
			if (download != null && mDownloadPriorities.ContainsKey(download))
			{
				int priority = mDownloadPriorities[download];
				mPendingDownloads[priority].Remove(download);
				mDownloadPriorities.Remove(download);
				if (!dl.IsFailed)
				{
					// Update the asset bundle cached directory and version info used in offline.
					AssetBundleDownloadedEvent(download.ID, download.Bundle);
					RecordCachedVersion(download);
				}
			}
		}

		/// <summary>
		/// Start the download with given priority.
		/// </summary>
		/// <param name="priority">target priority</param>
		private void StartCurrentPriorityDownload(int priority)
		{
			if (CurrentSimultaniousThread >= MaximumSimultaniousThread)
			{
				return;
			}

			// If no downloads which have target priority were found
			if (!mPendingDownloads.ContainsKey(priority))
			{
				return;
			}

			// At most one download is started per call, which means at most one per frame from
			// Update. Started or failed downloads are skipped.
			foreach (var download in mPendingDownloads[priority])
			{
				if (!download.IsStarted && !download.IsFailed)
				{
					// Start download when download instance not started yet.
					download.StartDownload();
					break;
				}
			}
		}

		/// <summary>
		/// Stop the downloads which have lower priority than given priority.
		/// </summary>
		/// <param name="priority">target priority</param>
		private void StopAllLowerPriorityDownloads(int priority)
		{
			foreach (var pendingDl in mPendingDownloads)
			{
				if (pendingDl.Key <= priority)
					continue;

				foreach (var download in pendingDl.Value)
				{
					if (download.IsStarted)
						download.StopDownload();
				}
			}
		}
#endregion

		/// <summary>
		/// Evict a bundle from memory.
		/// </summary>
		/// <param name="download">Download.</param>
		internal void Unload(Download download)
		{
			if (!mKnownDownloads.ContainsKey(download.ID))
			{
				return;
			}

			// Only the event is raised; the download stays in mKnownDownloads.
			AssetBundleUnloadEvent(download.ID, download.Bundle);
		}

		/// <summary>Check whether the local cache version info is consistent with the server config.</summary>
		/// <param name="error">Output for error message.</param>
		/// <returns><c>true</c> if the version info doesn't invalidate the cache, or <c>false</c> otherwise.</returns>
		private bool CheckValidCacheVersion(out string error)
		{
			// Only the readability and consistency of the file matter here; the entry callbacks
			// are empty.
			string outErr = null;
			bool failure = false;
			// If one or more item failed checking, then we invalidate everything.
			WalkCachedVersions(
				errMsg => { outErr = errMsg; failure = true; }, // An error occured when reading.
				(a, b, c) => { }, // Do nothing on version info check step
				(a, b) => { }); // Do nothing on known version check step
			error = outErr;
			return !failure;
		}

		/// <summary>Preload version info to be returned again in IGroup.KnownBundles.Values when we first load them.</summary>
		private void ListCachedVersions()
		{
			bool failure = false;
			mCachedVersions.Clear();
			WalkCachedVersions(errMsg => { failure = true; },
				(bundleName, url, rawVersion) =>
				{
					var version = BundleVersion.FromIdentifier(rawVersion);
					// Entries whose version is no longer in the Unity cache are dropped, so only
					// bundles present on disk are preloaded.
					if (mRawBundleMethods.IsVersionCached(url, version.Identifier))
					{
						mCachedVersions[bundleName] = new KeyValuePair<string, BundleVersion>(url, version);
					}
				},
				(bundleName, size) =>
				{
					// This bundle is present on disk but not in the remote bundle index; add it to the debugging list.
					var data = new BundleData(bundleName) { Size = size };
					// These come from the known-bundle section. An empty URL and a connection
					// check that always returns false keep them in the Failed state; they serve as
					// size records and as extra KnownBundles entries.
					mUncachedDownloads[bundleName] = new Download(data, string.Empty /*Can't just download this bundle, since we don't know its URL*/, this, ServerConfig.BundleLocation.URL, Monitor, () => { return false; }, DownloadState.Failed);
				});

			// If one or more item failed checking, then we invalidate everything.
			if (failure)
			{
				// Any read failure discards every preloaded entry, including ones added before the
				// error.
				mCachedVersions.Clear();
			}
		}

		/// <summary>
		/// preload cached version
		/// </summary>
		/// <param name="knownVersions">Already known version.</param>
		private void AddCachedVersions(IDictionary<string, BundleVersion> knownVersions)
		{
			foreach (var kvp in mCachedVersions)
			{
				string bundleName = kvp.Key;
				var item = kvp.Value;
				string url = item.Key;
				var version = item.Value;
				knownVersions.Add(bundleName, version);
				var data = new BundleData(bundleName) { Version = version };
				// A size recorded in the known-bundle section is reused, so the Download reports
				// the local file size.
				if (mUncachedDownloads.ContainsKey(bundleName))
				{
					// This bundle is in local cache and also in the remote bundle index; make the IDownload keep track of the local file size.
					data.Size = mUncachedDownloads[bundleName].TotalBytes;
				}
				mKnownDownloads[kvp.Key] = new Download(data, url, this, ServerConfig.BundleLocation.URL, Monitor, null, DownloadState.None);
			}
		}

		/// <summary>Walk over the cache version file, and invoke a method each time we read an entry.</summary>
		/// <param name="onFailure">Execute this when an error occured (typically I/O exception or version number mismatch).</param>
		/// <param name="onEntry">Execute this for each cache version entry, with bundle name, URL, and version index as arguments.</param>
		private void WalkCachedVersions(System.Action<string> onFailure, System.Action<string, string, int> onEntry, System.Action<string, long> onKnownVersion)
		{
			// Use platform specific version. (iOS const persistentDataPath is /var/mobile/Containers/Data/Application/{TID}/Library/Caches)
			string cachedVersionFile;
			// This path choice must match the one in RecordCachedVersion, or versions are written
			// to one file and read from another.
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				cachedVersionFile = Path.Combine(Application.persistentDataPath, CachedVersionsFile);
			}
			else
			{
				cachedVersionFile = Path.Combine(Application.temporaryCachePath, CachedVersionsFile);
			}

			if (!File.Exists(cachedVersionFile))
			{
				onFailure("Cache file not found");
				return;
			}

			using (var stream = File.OpenRead(cachedVersionFile))
			using (var reader = new BinaryReader(stream))
			{
				try
				{
					int version = reader.ReadInt32();
					// Accepted format IDs are 2 and 3; any other value fails the walk, and in
					// Start that failure leads to CleanCache.
					if (version > CachedVersionFormatID || /* The server configuration format is changing. */
					    version < 2        /* 'KnownVersions' is introduced by format ID 2. */)
					{
						onFailure("Invalid format ID");
						return;
					}

					// Parse server settings values.
					int count = reader.ReadInt32();
					// The stored count must equal the current settings count exactly, and then
					// every current setting must be present with the same value.
					if (count != mServerConfig.mSettings.Count)
					{
						onFailure("Settings keyword count mismatch");
						return;
					}

					var settings = new Dictionary<string, string>(count);
					for (int i = 0; i < count; ++i)
					{
						string keyword = reader.ReadString();
						string value   = reader.ReadString();
						settings[keyword] = value;
					}

					// Only invalidate if the important settings are different; allows adding new settings to the server configuration and also allows full control about which variables actually trigger a cache cleaning.
					foreach (var kvp in mServerConfig.mSettings)
					{
						if (!settings.ContainsKey(kvp.Key) || settings[kvp.Key] != kvp.Value)
						{
							onFailure("Settings mismatch");
							return;
						}
					}
					
					// Parse known bundle versions in next step.
					if (version > 2)
					{
						int knownVersionCount = reader.ReadInt32();
						for (int i = 0; i < knownVersionCount; ++i)
						{
							string bundleName = reader.ReadString();
							long size = reader.ReadInt64();
							onKnownVersion(bundleName, size);
						}
					}
					
					// Parse version info.
					int entryCount = reader.ReadInt32();
					for (int i = 0; i < entryCount; ++i)
					{
						string bundleName = reader.ReadString();
						string url = reader.ReadString();
						int rawVersion = reader.ReadInt32();
						onEntry(bundleName, url, rawVersion);
					}
				}
				catch (Exception e)
				{
					onFailure(e.Message);
				}
			}
		}

		/// <summary>
		/// Record the version of bundle we just cached, so that it can be listed when we create the DownloadStrategy instance.
		/// </summary>
		private void RecordCachedVersion(Download download)
		{
			// Only bundles from the URL location are recorded; bundles from other locations never
			// reach the cache file.
			if (download.mBundleLocation != ServerConfig.BundleLocation.URL)
			{
				return;
			}
			
			// Use platform specific version. (iOS const persistentDataPath is /var/mobile/Containers/Data/Application/{TID}/Library/Caches)
			string cachedVersionFile = string.Empty;
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				cachedVersionFile = Path.Combine(Application.persistentDataPath, CachedVersionsFile);
			}
			else
			{
				cachedVersionFile = Path.Combine(Application.temporaryCachePath, CachedVersionsFile);
			}
			
			// The lock pairs with WriteCachedVersionFile, which may read mCachedVersions on a
			// thread-pool thread.
			lock (mCachedVersions)
			{
				// We immediately update the version info so that it's saved next time we call this method.
				mCachedVersions[download.ID] = new KeyValuePair<string, BundleVersion>(download.Url, download.Version);
			}
			// Copied here on the main thread, which changes the known bundles.
			var knownVersions = KnownBundles;
			// KnownBundles was copied above on the calling thread, so the writer does not iterate
			// mKnownDownloads while it changes. On iOS the file is written synchronously.
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// Not sure why, but we cannot write to the file from a background thread, so file a request on the main thread.
				WriteCachedVersionFile(cachedVersionFile, knownVersions);
			}
			else
			{
				// Write version info change in a background thread, since this doesn't have to be completed by the time the bundle is mounted.
				ThreadPool.QueueUserWorkItem(state => WriteCachedVersionFile(cachedVersionFile, knownVersions));
			}
		}

		/// <summary>Write the cached version info to a file.</summary>
		/// <param name="cachedVersionFile">File path for file to write to.</param>
		/// <param name="knownVersions">Known bundles, copied on the main thread.</param>
		private void WriteCachedVersionFile(string cachedVersionFile, IDictionary<string, IDownload> knownVersions)
		{
			lock (mCachedVersions)
			{
				// The layout written here must match the order WalkCachedVersions reads: format
				// ID, settings count and key/value pairs, known-bundle count with name and
				// TotalBytes per bundle, then cached-entry count with name, URL and version
				// identifier. Holding the lock keeps the mCachedVersions iteration and concurrent
				// background writes serialized.
				using (var stream = File.OpenWrite(cachedVersionFile))
				using (var writer = new BinaryWriter(stream))
				{
					writer.Write(CachedVersionFormatID);

					writer.Write(mServerConfig.mSettings.Count);
					foreach (var kvp in mServerConfig.mSettings)
					{
						writer.Write(kvp.Key);
						writer.Write(kvp.Value);
					}

					writer.Write(knownVersions.Count);
					foreach (var kvp in knownVersions)
					{
						writer.Write(kvp.Key);
						writer.Write(kvp.Value.TotalBytes);
					}
					
					writer.Write(mCachedVersions.Count);
					foreach (var kvp in mCachedVersions)
					{
						writer.Write(kvp.Key);
						writer.Write(kvp.Value.Key);
						writer.Write(kvp.Value.Value.Identifier);
					}
				}
			}
		}

		/// <summary>
		/// Notify changes in cache status
		/// </summary>
		private void MonitorCacheRefresh()
		{
			// Monitor change of unity bundle cache
			foreach (var entry in mKnownDownloads)
			{
				var download = entry.Value as Download;

				// Check if cache status has changed since last remembered
				bool wasCached = mCachedDownloads.Contains(download);
				bool isCached = download.IsInUnityCache;
				// Only state changes are reported; mCachedDownloads holds the cached state seen at
				// the previous call.
				if (wasCached == isCached)
				{
					continue;
				}

				download.RefreshState();
				if (isCached)
				{
					mCachedDownloads.Add(download);
					Monitor.OnBundleCached(download);
				}
				else
				{
					mCachedDownloads.Remove(download);
					Monitor.OnBundleUncached(download);
				}
			}
		}

#region Server connection


		private class DownloadSource
		{
			public DownloadSource(DownloadStrategy owner, ServerConfig.LocationInfo location)
			{
				this.mBundleLocation = location.mLocation;
				BasePath = location.mPath;
				Parent = owner;
				BundleDatas = new Dictionary<string, BundleData>();
				KnownDownloads = new Dictionary<string, IDownload>();
				VersionPrecision = location.mPrecision;
				// Bundles from URL locations start in the None state; bundles from other locations
				// are treated as already cached.
				mUncachedBundleState = location.mLocation == ServerConfig.BundleLocation.URL ? DownloadState.None : DownloadState.Cached;
			}

			public bool Done { get; private set; }
			public bool Success { get; private set; }
			/// <summary>
			/// A configured value of 0 or less becomes 1; for example, a DownloadRetryTime of 0
			/// gives one attempt.
			/// </summary>
			public int MaximumAttempt { get { return Mathf.Max(mBundlesConfig.DownloadRetryTime, 1); } }
			public int MaximumSimultaniousThread { get { return Mathf.Max(mBundlesConfig.DownloadThreadCount, 1); } }
			public BundleVersion.Precision VersionPrecision { get; private set; }

			public IEnumerator Load()
			{
				Success = false;
				Done = false;

				// Both files are requested in parallel. The config result is checked first, and an
				// error in either request disposes both and finishes with Success false.
				var configCoroutine = Parent.StartCoroutine<WWW>(LoadTextFromURL(BundlesConfig));
				var dataCoroutine = Parent.StartCoroutine<WWW>(LoadTextFromURL(BundlesDataLocation));

				yield return configCoroutine.mCoroutine;
				yield return dataCoroutine.mCoroutine;
				while (configCoroutine.Value == null || dataCoroutine.Value == null)
				{
					yield return null;
				}
				
				while (!configCoroutine.Value.isDone && string.IsNullOrEmpty(configCoroutine.Value.error))
				{
					yield return null;
				}
				
				if (!string.IsNullOrEmpty(configCoroutine.Value.error))
				{
					Success = false;
					Done = true;
					configCoroutine.Value.Dispose();
					dataCoroutine.Value.Dispose();
					yield break;
				}

				while (!dataCoroutine.Value.isDone && string.IsNullOrEmpty(dataCoroutine.Value.error))
				{
					yield return null;
				}
				
				if (!string.IsNullOrEmpty(dataCoroutine.Value.error))
				{
					Success = false;
					Done = true;
					configCoroutine.Value.Dispose();
					dataCoroutine.Value.Dispose();
					yield break;
				}
				
				mBundlesConfig = BMConfiguration.LoadFromContent(configCoroutine.Value.text);
				BundleDatas = CoreEngine.BundleManager.BundleData.LoadFromContent(dataCoroutine.Value.text);
				
				foreach (var entry in BundleDatas)
				{
					// Prepare the IDownload objects for each known bundle.
					string url = GetBundleUrl(entry.Value);
					KnownDownloads[entry.Key] = new Download(entry.Value, url, Parent, mBundleLocation, Parent.Monitor, Parent.HasConnection, mUncachedBundleState);
				}
				
				Success = true;
				Done = true;
			}

			public IDictionary<string, BundleData> BundleDatas { get; private set; }
			public Dictionary<string, IDownload> KnownDownloads { get; private set; }
			private readonly string BasePath;
			private readonly DownloadStrategy Parent;
			private BMConfiguration mBundlesConfig = new BMConfiguration();
			private DownloadState mUncachedBundleState;
			private ServerConfig.BundleLocation mBundleLocation;
			private string BundlesConfig { get { return BasePath + BMConfigurationFileName;} }
			private string BundlesDataLocation { get { return BasePath + BundleDataFileName; } }

			private static IEnumerator LoadTextFromURL(string fileUrl)
			{
				var headers = new Dictionary<string, string>();
				// max-age=0 asks HTTP caches to revalidate, so a stale config file or bundle index
				// is not served.
				headers.Add("cache-control", "max-age=0");
				WWW file = new WWW (fileUrl, null, headers);
				while(!file.isDone && string.IsNullOrEmpty(file.error))
				{
					yield return null;
				}
				if(file.error != null)
				{
					Debug.LogError(string.Format("{0} - {1}", file.error, fileUrl));
				}
				// The WWW is yielded as the last value whether or not the request failed; Load
				// checks its error.
				yield return file;
			}
			
			private string GetBundleUrl(BundleData bundle)
			{
				// Example: BasePath "base/", resource type "ui", bundle "menu" and suffix "bnd"
				// give "base/ui/menu.bnd". BasePath is concatenated without a separator, so it
				// must end with "/".
				return string.Format("{0}{1}.{2}", GetFolderByResourceType(bundle.ResourceType), bundle.Name, mBundlesConfig.BundleSuffix);
			}
			
			private string GetFolderByResourceType(string resourceType)
			{
				return BasePath + resourceType + "/";
			}
			
			private BundleData GetBundle(string bundleName)
			{
				return BundleDatas.ContainsKey(bundleName) ? BundleDatas[bundleName] : null;
			}
		}
#endregion
	}
}
