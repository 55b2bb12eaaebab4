/*
 * Routes asset loads, instantiations and async load requests through a list of handlers held by
 * the singleton instance. The handlers are kept in descending Priority order. Each request asks
 * them in turn through DoAction until one reports success, then returns that handler's result. If
 * no handler succeeds, it returns the default value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CoreEngine.BundleManager
{
    public interface IAssetLoaderHandler
    {
        int Priority { get; }
        bool TryLoadAsset<T>(string assetName, out T asset) where T : Object;
        bool TryInstantiateAsset<T>(string assetName, out T asset) where T : Object;
        bool TryLoadAssetAsync<T>(string assetName, out AsyncResourceRequest assetRequest) where T : Object;
    }

    public class AssetLoader : PersistentRAIISingleton<AssetLoader>
    {
        private readonly List<IAssetLoaderHandler> mAssetLoaderHandlers = new List<IAssetLoaderHandler>();

        public static void RegisterAssetLoaderHandler(IAssetLoaderHandler handler)
        {
            Instance.mAssetLoaderHandlers.Add(handler);
            // The list is re-sorted after every add so that higher Priority is tried first:
            // priorities 1, 5 and 3 become 5, 3, 1. List.Sort is not stable, so handlers with
            // equal priority have no guaranteed order.
            Instance.mAssetLoaderHandlers.Sort((a,b) => b.Priority.CompareTo(a.Priority));
        }

        public static void UnregisterAssetLoaderHandler(IAssetLoaderHandler handler)
        {
            // Removal only touches the list when HasInstance is true, while registration goes
            // straight to Instance.
            if (HasInstance)
            {
                Instance.mAssetLoaderHandlers.Remove(handler);
            }
        }

        public static T LoadAsset<T>(string assetName) where T : Object
        {
            return DoAction<T, T>((IAssetLoaderHandler handler, out T asset) => handler.TryLoadAsset(assetName, out asset));
        }

        public static T Instantiate<T>(string assetName) where T : Object
        {
            return DoAction<T, T>((IAssetLoaderHandler handler, out T asset) => handler.TryInstantiateAsset(assetName, out asset));
        }

        public static AsyncResourceRequest LoadAssetAsync<T>(string assetName) where T : Object
        {
            return DoAction<T, AsyncResourceRequest>((IAssetLoaderHandler handler, out AsyncResourceRequest assetRequest) => handler.TryLoadAssetAsync<T>(assetName, out assetRequest));
        }

        private delegate bool DoActionFn<T>(IAssetLoaderHandler handler, out T outVal);

        /// <summary>
        /// The first handler whose fn returns true wins, and later handlers are not called. With an
        /// empty list, or when every handler fails, the result is default(TOut), which is null for
        /// the asset and request types used here.
        /// </summary>
        private static TOut DoAction<TIn, TOut>(DoActionFn<TOut> fn) where TIn : Object
        {
            foreach (var handler in Instance.mAssetLoaderHandlers)
            {
                TOut outVal;
                if (fn(handler, out outVal))
                {
                    return outVal;
                }
            }
            return default(TOut);
        }
    }
}
