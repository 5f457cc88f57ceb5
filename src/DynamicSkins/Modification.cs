using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    // One extra part of a skin: a bundled prefab that goes under a bone of the body's model.
    public class Modification
    {
        public GameObject prefab;
        public string parentName;
        public int boneIndex;
        public bool affectsBaseModel;
        public DynamicBoneData dynamicBoneData;

        // The body and the skin token name the part's owner; the manager files the part under
        // the token it is given with AddModification.
        public Modification(string prefabPath, string parentName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
            this.parentName = parentName;
            this.boneIndex = boneIndex;
            this.affectsBaseModel = affectsBaseModel;
        }
    }
}
