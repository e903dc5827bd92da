// Stand-in for Unity Addressables: a key -> asset registry filled by the game stand-in, tests or runs
// (Addressables.Register); loads look the key up at once and complete in the same frame.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public string AssetGUID { get; }
        public AssetReference() : this(string.Empty) { }
        public AssetReference(string guid) { AssetGUID = guid ?? string.Empty; }
        public virtual object RuntimeKey => AssetGUID;
        // Any non-empty key counts (Unity wants a GUID; registry keys here are free-form).
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : UnityEngine.Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    public static class Addressables
    {
        sealed class Locator : IResourceLocator
        {
            public IEnumerable<object> Keys { get { foreach (var k in assets.Keys) yield return k; } }
        }

        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        static readonly IResourceLocator[] locators = { new Locator() };

        public static IEnumerable<IResourceLocator> ResourceLocators => locators;

        public static void Register(string key, Object asset) => assets[key] = asset;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (key is AssetReference reference) key = reference.RuntimeKey;
            var op = new AsyncOperation<TObject>();
            // An unregistered key, a wrong asset type or a non-string key fails the handle
            // silently. Unity's Addressables also logs the InvalidKeyException through its default
            // exception handler.
            if (key is string s && assets.TryGetValue(s, out var asset) && asset != null && asset is TObject result) op.Succeed(result);
            else op.Fail(new InvalidKeyException(key, typeof(TObject)));
            return new AsyncOperationHandle<TObject>(op);
        }
    }

    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type) : base($"No asset of type {type} under key '{key}'") { Key = key; Type = type; }
    }
}
namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class AsyncOperation<TObject>
    {
        public TObject Result;
        public AsyncOperationStatus Status;
        public Exception OperationException;
        public event Action<AsyncOperationHandle<TObject>> Completed;
        public void Succeed(TObject result) { Result = result; Status = AsyncOperationStatus.Succeeded; Completed?.Invoke(new AsyncOperationHandle<TObject>(this)); }
        public void Fail(Exception e) { OperationException = e; Status = AsyncOperationStatus.Failed; Completed?.Invoke(new AsyncOperationHandle<TObject>(this)); }
        public bool IsDone => Status != AsyncOperationStatus.None;
        public void AddCompleted(Action<AsyncOperationHandle<TObject>> callback)
        {
            if (IsDone) callback?.Invoke(new AsyncOperationHandle<TObject>(this));
            else Completed += callback;
        }
    }

    // Usable as a coroutine yield: MoveNext keeps the coroutine waiting until the load is done.
    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        readonly AsyncOperation<TObject> op;
        internal AsyncOperationHandle(AsyncOperation<TObject> op) { this.op = op; }
        public bool IsValid() => op != null;
        public bool IsDone => op != null && op.IsDone;
        public AsyncOperationStatus Status => op?.Status ?? AsyncOperationStatus.None;
        public TObject Result => op != null ? op.Result : default;
        public Exception OperationException => op?.OperationException;
        public event Action<AsyncOperationHandle<TObject>> Completed { add => op?.AddCompleted(value); remove { if (op != null) op.Completed -= value; } }
        /// <summary>
        /// This returns Result at once without waiting. Unity blocks here until the load finishes,
        /// but loads in this stub are already complete when LoadAssetAsync returns.
        /// </summary>
        public TObject WaitForCompletion() => Result;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
        public bool Equals(AsyncOperationHandle<TObject> other) => op == other.op;
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => op?.GetHashCode() ?? 0;
    }
}
