using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace BeastBreaker.AssetManagement
{
    public enum BBAssetGroup
    {
        DialogueData,
    }

    public class BBAssetManager
    {
        public static readonly BBAssetManager I = new BBAssetManager();

        // Loads the asset at that address; the group tells what kind of asset it is, for the error
        public async Task<T> Load<T>(string key, BBAssetGroup group, string description) where T : Object
        {
            T asset = await Addressables.LoadAssetAsync<T>(key).Task;
            if (asset == null)
            {
                Debug.LogError(string.Format("Could not load {0} '{1}' from {2}.", description, key, group));
            }
            return asset;
        }
    }
}
