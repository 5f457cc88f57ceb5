// Stand-in for the engine's asset loading: AssetBundle and Addressables. The bundle is a blank
// placeholder for the missing art, a text file that lists one asset path a line; each listed asset
// is made, empty, the first time it is asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly string[] paths;
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        private AssetBundle(string[] paths)
        {
            this.paths = paths;
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                return new AssetBundle(reader.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray());
            }
        }

        // A listed asset is found by its path or its file name, with either slash, in any case.
        public T LoadAsset<T>(string name) where T : Object
        {
            string wanted = name.Replace('\\', '/');
            string path = paths.FirstOrDefault(p => string.Equals(p, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(p), wanted, StringComparison.OrdinalIgnoreCase));
            if (path == null)
            {
                return null;
            }
            if (!assets.TryGetValue(path, out Object asset))
            {
                asset = MakeAsset(path);
                assets[path] = asset;
            }
            return asset as T;
        }

        private static Object MakeAsset(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".prefab":
                    return new GameObject(name);
                case ".mat":
                    return new Material { name = name };
                case ".png":
                    return new Sprite { name = name };
                case ".mesh":
                    return new Mesh { name = name };
                default:
                    return null;
            }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // One asset per key, named after the key's file name, the same object each time.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            if (!assets.TryGetValue(key, out Object asset))
            {
                asset = new T { name = Path.GetFileNameWithoutExtension(key.ToString()) };
                assets[key] = asset;
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }
}
