/*
 * An abstraction over a loaded bundle: it checks names, loads by type synchronously or
 * asynchronously, and unloads.
 */
using UnityEngine;

namespace CoreEngine.BundleManager
{
    public interface IAssetBundle
    {
        bool Contains(string name);
        Object Load(string name, System.Type type);
        AsyncResourceRequest LoadAsync(string name, System.Type type);
        void Unload(bool unloadAllLoadedObjects);
    }
}
