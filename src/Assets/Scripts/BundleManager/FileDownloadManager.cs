using System;
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace CoreEngine.BundleManager
{
    /// <summary>
    /// The File Download Strategy responsible for allowing above layers to download files from
    /// bundle locations.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public class FileDownloadManager : MonoBehaviour, IFileDownloadStrategy
    {
        [SerializeField]
        private ServerConfig mServerConfig;

        /// <summary>
        /// Order matters: GetFileUrl returns the first source that lists a file. Sources are added
        /// in the order of CurrentBundleLocations.
        /// </summary>
        internal IList<FileSource> Sources = new List<FileSource>();
        /// <summary>
        /// Both maps are keyed by the exact file name passed to LoadAsync. Each entry fires once
        /// and is then removed.
        /// </summary>
        private IDictionary<string, Action<string>> mOnFinishedCallbacks = new Dictionary<string, Action<string>>();
        private IDictionary<string, Action<FileDownload>> mOnBeginCallbacks = new Dictionary<string, Action<FileDownload>>();

        /// <summary>
        /// A structure which holds the file information to properly download the file in the File Source
        /// </summary>
        public class RemoteFile
        {
            public RemoteFile(string name, string path, long totalBytes)
            {
                Name = name;
                Path = path;
                TotalBytes = totalBytes;
            }
            public string Name { get; private set; }
            public string Path { get; private set; }
            public long TotalBytes { get; private set; }
        }

    	/// <summary>
    	/// Reads the list of known files from a bundle location
    	/// </summary>
    	internal class FileSource
    	{
    		/// <summary>
    		/// Each line has the form "name=path;size". For example, "a.bundle=dir/a.bundle;1024"
    		/// yields name "a.bundle", path "dir/a.bundle" and 1024 bytes.
    		/// </summary>
    		private const string FileData = "FileData.txt";

    		public string BasePath { get; set; }
    		public IDictionary<string, RemoteFile> KnownFiles = new Dictionary<string, RemoteFile>();

            /// <summary>
            /// This is a coroutine. KnownFiles stays at its previous contents until the request
            /// finishes, so lookups made before then miss this source.
            /// </summary>
            public System.Collections.IEnumerator Initialize()
            {
                var request = new WWW(Path.Combine(BasePath, FileData));
                yield return request;

                if (request != null && string.IsNullOrEmpty(request.error))
                {
                    // The list is cleared only after a successful fetch, so a failed refresh keeps
                    // the last known list.
                    KnownFiles.Clear();
                    using (var reader = new StringReader(request.text))
                    {
                        string line = string.Empty;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var configs = line.Split('=');
                            // Lines without '=' (blank lines included) are skipped.
                            if (configs.Length < 2)
                            {
                                continue;
                            }
                            var infos = configs[1].Split(';');
                            string name = configs[0].Trim();
                            long size = 0;
                            // A missing or unparsable size becomes 0.
                            if (infos.Length > 1 && !long.TryParse(infos[1], out size))
                            {
                                size = 0;
                            }
                            var file = new RemoteFile(name, infos[0].Trim(), size);
                            // Names must be unique in the file, because Add throws on a repeated
                            // name.
                            KnownFiles.Add(name, file);
                        }
                    }
                }
                else if (request != null)
                {
                    Debug.LogWarning(Path.Combine(BasePath, FileData) + " : " + request.error);
                }
            }
    	}

        public void Start()
        {
            // This throws if no platform or profile matches, and then no source is created.
            var locations = mServerConfig.CurrentBundleLocations;
            foreach (var location in locations)
            {
                var source = new FileSource();
                source.BasePath = location.mPath;
                // Sources are added right away, before their lists load, so early GetFileUrl calls
                // can return null.
                StartCoroutine(source.Initialize());
                Sources.Add(source);
            }
            DownloadManager.RegisterFileDownloadStrategy(this);
        }

        /// <summary>
        /// This reloads every source, not only those whose list failed to load.
        /// </summary>
        public void RefreshMissingSources()
        {
            foreach (var source in Sources)
            {
                StartCoroutine(source.Initialize());
            }
        }

        public void OnDestroy()
        {
            DownloadManager.UnregisterFileDownloadStrategy(this);
        }

        #region IFileDownloadStrategy Implementation
        /// <summary>
        /// Loads the file async, must be used in a component attached to a gameobject in the scene
        /// </summary>
        /// <param name="fileName"> Name of the file to download, be sure that this is the exact name, including extension!</param>
        /// <param name="destinationSubFolder">Sub folder to be created so that the synced file will be here</param>
        public void LoadAsync(string fileName, string destinationSubFolder = "")
        {
            var downloadHandler = new FileDownload(this);
            // Begin callbacks run before the download coroutine starts, so callers can attach to
            // the handler first.
            if (mOnBeginCallbacks.ContainsKey(fileName))
            {
                mOnBeginCallbacks[fileName](downloadHandler);
                mOnBeginCallbacks.Remove(fileName);
            }
            StartCoroutine(downloadHandler.Download(fileName, destinationSubFolder));
        }

        /// <summary>
        /// Registers a callback function to be called after you requested a file to be synced after it begins this works just once per request
        /// </summary>
        /// <param name="fileName">Name of the file just as you used on Load Async</param>
        /// <param name="callback">The action!</param>
        public void RegisterOnDownloadBegin(string fileName, Action<FileDownload> callback)
        {
            Action<FileDownload> registered;
            mOnBeginCallbacks.TryGetValue(fileName, out registered);
            // Combining with a null delegate gives just the callback, so the first registration
            // needs no special case.
            mOnBeginCallbacks[fileName] = registered + callback;
        }

        /// <summary>
        /// Registers a callback function to be called after you requested a file to be synced after it finishes this works just once per request
        /// </summary>
        /// <param name="fileName">Name of the file just as you used on Load Async</param>
        /// <param name="callback">The action!</param>
        public void RegisterOnDownloadCompleted(string fileName, Action<string> callback)
        {
            Action<string> registered;
            mOnFinishedCallbacks.TryGetValue(fileName, out registered);
            mOnFinishedCallbacks[fileName] = registered + callback;
        }

        /// <summary>
        /// Notifies a callback that was registered before for convenience
        /// </summary>
        public void NotifyDownloadCompleted(string fileName, string destination)
        {
            if (mOnFinishedCallbacks.ContainsKey(fileName))
            {
                mOnFinishedCallbacks[fileName](destination);
                mOnFinishedCallbacks.Remove(fileName);
            }
        }

        /// <summary>
        /// Finds the file url based on the current configuration and the files that have been loaded
        /// </summary>
        /// <returns>Url pointing to the closer spot with that file (local or remote)</returns>
        public string GetFileUrl(string fileName)
        {
            foreach (var source in Sources)
            {
                // Returns BasePath joined with the listed path, or null when no source lists the
                // file.
                if (source.KnownFiles.ContainsKey(fileName))
                {
                    return Path.Combine(source.BasePath, source.KnownFiles[fileName].Path);
                }
            }
            return null;
        }
        #endregion
    }
}
