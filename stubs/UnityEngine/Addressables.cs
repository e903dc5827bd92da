namespace UnityEngine.AddressableAssets
{
    public class AssetReference { }
    public class AssetReferenceT<TObject> : AssetReference where TObject : UnityEngine.Object { }
}
namespace UnityEngine.AddressableAssets
{
    public static class Addressables { }
}
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject> { }
}
