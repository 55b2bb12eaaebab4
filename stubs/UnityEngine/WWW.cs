// Stand-in for the Unity engine: WWW reads file:// URLs from disk and http(s):// URLs through HttpClient, on a
// background task started at once; Caching keeps downloaded bundles in a folder under Application.temporaryCachePath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private static readonly HttpClient mClient = new HttpClient();
        private readonly Task<byte[]> mTask;
        private AssetBundle mAssetBundle;

        public WWW(string url) : this(url, null, null)
        {
        }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            mTask = Task.Run(() => Fetch(url, postData, headers));
        }

        private WWW(Func<byte[]> fetch)
        {
            mTask = Task.Run(fetch);
        }

        /// <summary>Answers from Caching when it holds that url at that version; else downloads and stores it there.</summary>
        public static WWW LoadFromCacheOrDownload(string url, int version)
        {
            return new WWW(() => Caching.IsVersionCached(url, version)
                ? File.ReadAllBytes(Caching.PathOf(url, version))
                : Caching.Store(url, version, Fetch(url, null, null)));
        }

        public override bool keepWaiting { get { return !isDone; } }
        public bool isDone { get { return mTask.IsCompleted; } }
        /// <summary>
        /// Only 0 or 1, unlike Unity, which reports the share received so far.
        /// </summary>
        public float progress { get { return isDone ? 1f : 0f; } }

        public string error
        {
            get { return mTask.IsFaulted ? mTask.Exception.GetBaseException().Message : null; }
        }

        public byte[] bytes
        {
            get { return mTask.IsCompletedSuccessfully ? mTask.Result : null; }
        }

        public string text
        {
            get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); }
        }

        public AssetBundle assetBundle
        {
            get
            {
                if (mAssetBundle == null && bytes != null)
                {
                    mAssetBundle = AssetBundle.FromBytes(bytes);
                }
                return mAssetBundle;
            }
        }

        /// <summary>
        /// This does nothing and the task still runs to its end, whereas Unity's Dispose aborts an
        /// unfinished request.
        /// </summary>
        public void Dispose()
        {
        }

        private static byte[] Fetch(string url, byte[] postData, Dictionary<string, string> headers)
        {
            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // file:///abs/path, or file:////abs/path as ServerConfig builds it for bundled sources.
                return File.ReadAllBytes("/" + Uri.UnescapeDataString(url.Substring("file://".Length)).TrimStart('/'));
            }

            using (var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url))
            {
                if (postData != null)
                {
                    request.Content = new ByteArrayContent(postData);
                }
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using (var response = mClient.Send(request))
                {
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync().Result;
                }
            }
        }
    }

    public static class Caching
    {
        /// <summary>
        /// Always true unless the host sets it, while Unity's turns true only once its cache system
        /// is ready.
        /// </summary>
        public static bool ready { get; set; } = true;

        private static string Folder
        {
            get { return Path.Combine(Application.temporaryCachePath, "UnityCache"); }
        }

        public static bool IsVersionCached(string url, int version)
        {
            return File.Exists(PathOf(url, version));
        }

        public static bool MarkAsUsed(string url, int version)
        {
            if (!IsVersionCached(url, version))
            {
                return false;
            }
            File.SetLastWriteTimeUtc(PathOf(url, version), DateTime.UtcNow);
            return true;
        }

        public static bool CleanCache()
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            return true;
        }

        internal static string PathOf(string url, int version)
        {
            return Path.Combine(Folder, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))) + "." + version);
        }

        internal static byte[] Store(string url, int version, byte[] bytes)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(PathOf(url, version), bytes);
            return bytes;
        }
    }
}
