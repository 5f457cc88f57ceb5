// Plays the host: does what the game and BepInEx do to start the plugin, then applies the skins
// and prints what came back.
using RoR2;
using SpectralClawsPardofelisSkin;
using System;
using System.Linq;
using UnityEngine;

GameObject body = RailgunnerBody.Build();
BodyCatalog.SetBodyPrefabs(new[] { body });
// BepInEx adds each plugin to a GameObject of its own; the stand-in engine runs Start then.
new GameObject("BepInEx_Manager").AddComponent<SpectralClawsPardofelisSkinPlugin>();
BodyCatalog.availability.MakeAvailable();
Language language = new Language();
language.LoadStrings();

GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
SkinDef skin = skins.Last();
Console.WriteLine("RailgunnerBody skins: " + string.Join(", ", skins.Select(s => s.name)));
Console.WriteLine("Display name: " + language.GetLocalizedStringByToken(skin.nameToken));
Console.WriteLine("Material shader: " + skin.rendererInfos[0].defaultMaterial.shader.name);

skin.Apply(model);
Console.WriteLine("After applying " + skin.name + ":");
Print();
skins[0].Apply(model);
Console.WriteLine("After applying " + skins[0].name + ":");
Print();

void Print()
{
    SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
    foreach (SkinnedMeshRenderer renderer in renderers)
    {
        Console.WriteLine("  " + renderer.name + ": material " + renderer.sharedMaterial.name + ", mesh " + (renderer.sharedMesh ? renderer.sharedMesh.name : "none"));
    }
    DynamicBone[] parts = model.GetComponentsInChildren<DynamicBone>(true);
    Console.WriteLine("  parts: " + (parts.Length == 0 ? "none" : string.Join(", ", parts.Select(part => part.name + " under " + part.transform.parent.name))));
    Console.WriteLine("  base renderers' bones: " + renderers[0].bones.Length);
}
