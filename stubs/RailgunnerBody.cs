// Stand-in for the game's RailgunnerBody prefab: a body whose model holds a ModelSkinController
// with one default skin, a skeleton that holds pelvis, chest, neck and head, and five skinned
// renderers on that skeleton. The example and the tests share it.
using UnityEngine;

namespace RoR2
{
    public static class RailgunnerBody
    {
        public const int BoneCount = 123;

        public static GameObject Build()
        {
            GameObject body = new GameObject("RailgunnerBody");
            GameObject model = new GameObject("mdlRailGunner");
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            // The four named bones form a chain; the others hang from the pelvis.
            string[] named = { "pelvis", "chest", "neck", "head" };
            Transform[] bones = new Transform[BoneCount];
            for (int i = 0; i < BoneCount; i++)
            {
                bones[i] = new GameObject(i < named.Length ? named[i] : "bone" + i).transform;
                bones[i].SetParent(i == 0 ? model.transform : bones[i < named.Length ? i - 1 : 0]);
            }

            Material material = new Material { name = "matRailGunner" };
            SkinDef defaultSkin = new SkinDef
            {
                name = "skinRailGunnerDefault",
                nameToken = "RAILGUNNER_DEFAULT_SKIN_NAME",
                rootObject = model,
                rendererInfos = new CharacterModel.RendererInfo[5],
                meshReplacements = new SkinDef.MeshReplacement[5]
            };
            for (int i = 0; i < 5; i++)
            {
                GameObject part = new GameObject("Renderer" + i);
                part.transform.SetParent(model.transform);
                SkinnedMeshRenderer renderer = part.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.sharedMesh = new Mesh { name = "mdlRailGunnerMesh" + i };
                renderer.bones = bones;
                defaultSkin.rendererInfos[i] = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material };
                defaultSkin.meshReplacements[i] = new SkinDef.MeshReplacement { renderer = renderer, mesh = renderer.sharedMesh };
            }
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return body;
        }
    }
}
