// Stand-in for the Unity engine: a bundle is a zip archive whose entries are its assets, each a TextAsset named
// by the entry's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> mAssets = new Dictionary<string, Object>();

        internal static AssetBundle FromBytes(byte[] bytes)
        {
            var bundle = new AssetBundle();
            using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    using (var content = new MemoryStream())
                    {
                        using (var stream = entry.Open())
                        {
                            stream.CopyTo(content);
                        }
                        bundle.mAssets[entry.FullName] = new TextAsset(content.ToArray()) { name = entry.FullName };
                    }
                }
            }
            return bundle;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? FromBytes(File.ReadAllBytes(path)) : null;
        }

        public bool Contains(string name)
        {
            return mAssets.ContainsKey(name);
        }

        public Object LoadAsset(string name, Type type)
        {
            Object asset;
            return mAssets.TryGetValue(name, out asset) && type.IsInstanceOfType(asset) ? asset : null;
        }

        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            return new AssetBundleRequest(LoadAsset(name, type));
        }

        /// <summary>
        /// This ignores unloadAllLoadedObjects and only forgets the entries, so assets already
        /// handed out stay usable, whereas Unity with true destroys them.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            mAssets.Clear();
        }
    }

    public class AssetBundleRequest
    {
        internal AssetBundleRequest(Object asset)
        {
            this.asset = asset;
        }

        public Object asset { get; private set; }
        /// <summary>
        /// Done at once with progress 1, unlike Unity, where an asynchronous load can span several
        /// frames.
        /// </summary>
        public bool isDone { get { return true; } }
        public float progress { get { return 1f; } }
        public int priority { get; set; }
    }

    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; private set; }
        public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }
    }
}
