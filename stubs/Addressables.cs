// Stand-in for the engine's Addressables and Resource Management packages. Every asset is read from
// the JSON files in the content folder, one file per asset type named after the type, which is also
// the label of its assets. A field that holds another asset holds that asset's name and is resolved
// to the same loaded instance.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public System.Threading.Tasks.Task<T> Task { get; }

        public AsyncOperationHandle(T result)
        {
            Task = System.Threading.Tasks.Task.FromResult(result);
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static Dictionary<string, List<Object>> assetsByLabel;

        public static AsyncOperationHandle<IList<T>> LoadAssetsAsync<T>(object key, Action<T> callback)
        {
            // A label with no JSON file throws a KeyNotFoundException here, at once, instead of
            // failing the returned operation as the real package does.
            List<T> assets = Assets()[(string)key].Cast<T>().ToList();
            if (callback != null)
            {
                assets.ForEach(callback);
            }
            return new AsyncOperationHandle<IList<T>>(assets);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // An address that matches no asset gives an already finished task with a null result
            // in this stub, while the real package fails the operation with an invalid-key error;
            // the key is also matched against asset names rather than against addresses.
            return new AsyncOperationHandle<T>(Find(typeof(T), (string)key) as T);
        }

        private static Object Find(Type type, string address)
        {
            return Assets().Values.SelectMany(assets => assets)
                .FirstOrDefault(asset => type.IsInstanceOfType(asset) && asset.name == address);
        }

        private static Dictionary<string, List<Object>> Assets()
        {
            if (assetsByLabel != null)
            {
                return assetsByLabel;
            }

            // Make every asset first, so that references between them resolve in any order
            assetsByLabel = new Dictionary<string, List<Object>>();
            var pending = new List<KeyValuePair<JToken, Object>>();
            foreach (string file in Directory.GetFiles(Application.dataPath, "*.json"))
            {
                string label = Path.GetFileNameWithoutExtension(file);
                Type type = typeof(Addressables).Assembly.GetTypes().First(t => t.Name == label);
                assetsByLabel[label] = new List<Object>();
                foreach (JToken item in JArray.Parse(File.ReadAllText(file)))
                {
                    var asset = (Object)Activator.CreateInstance(type);
                    asset.name = (string)item["name"];
                    assetsByLabel[label].Add(asset);
                    pending.Add(new KeyValuePair<JToken, Object>(item, asset));
                }
            }

            // Then fill them in
            var serializer = new JsonSerializer();
            serializer.Converters.Add(new AssetReferenceConverter());
            foreach (KeyValuePair<JToken, Object> item in pending)
            {
                serializer.Populate(item.Key.CreateReader(), item.Value);
            }
            return assetsByLabel;
        }

        private class AssetReferenceConverter : JsonConverter
        {
            public override bool CanWrite
            {
                get { return false; }
            }

            public override bool CanConvert(Type objectType)
            {
                return typeof(Object).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                JsonSerializer serializer)
            {
                return reader.Value == null ? null : Find(objectType, (string)reader.Value);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
