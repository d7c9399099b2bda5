// Stand-in for the engine's asset loading (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement.AsyncOperations).
using System;
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>The game's assets by key; the game fills it when it starts.</summary>
        public static readonly Dictionary<string, object> assets = new Dictionary<string, object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            assets.TryGetValue(key as string ?? "", out object asset);
            return new AsyncOperationHandle<T>(asset is T t ? t : default);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>Loads finish at once; Completed also fires for a handler added after that.</summary>
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; }

        public AsyncOperationHandle(T result) { Result = result; }

        public event Action<AsyncOperationHandle<T>> Completed
        {
            add => value(this);
            remove { }
        }

        public T WaitForCompletion() => Result;
    }
}
