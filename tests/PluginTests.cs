/*
 * Tests the skin plugin by starting it once against a built railgunner body and checking what it
 * adds and changes. PluginHost registers the body in the catalog, creates the plugin component,
 * fires catalog availability and then records every entry the plugin logs. Tests share that one
 * host through the xUnit class fixture. Each test's constructor clears the log and reapplies the
 * first skin, so each test begins from the body's default look. Tests that swap the catalog
 * restore it before they end.
 */
using BepInEx.Logging;
using RoR2;
using SpectralClawsPardofelisSkin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// Starts the plugin once, as the host does: its Start may run only once a process.
public class PluginHost
{
    public readonly GameObject Body = RailgunnerBody.Build();
    public readonly List<LogEventArgs> Log = new List<LogEventArgs>();

    public PluginHost()
    {
        // The body must be in the catalog before availability fires, because adding the skin looks
        // it up there.
        BodyCatalog.SetBodyPrefabs(new[] { Body });
        new GameObject("BepInEx_Manager").AddComponent<SpectralClawsPardofelisSkinPlugin>();
        BodyCatalog.availability.MakeAvailable();
        // Entries logged from here on land in Log, which tests clear and then search for warnings
        // and errors.
        SpectralClawsPardofelisSkinPlugin.InstanceLogger.LogEvent += (sender, entry) => Log.Add(entry);
    }

    /// <summary>
    /// Resolved through the ModelLocator on each access, so it always reflects the body's current
    /// model.
    /// </summary>
    public GameObject Model => Body.GetComponent<ModelLocator>().modelTransform.gameObject;

    public SkinDef[] Skins => Model.GetComponent<ModelSkinController>().skins;

    public SkinnedMeshRenderer[] Renderers => Model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
}

public class PluginTests : IClassFixture<PluginHost>
{
    private readonly PluginHost host;

    public PluginTests(PluginHost host)
    {
        this.host = host;
        // xUnit builds a new PluginTests for each test, so this reset runs before every test.
        host.Log.Clear();
        host.Skins[0].Apply(host.Model);
    }

    [Fact]
    public void StartGivesTheBundledMaterialTheGameShader()
    {
        Shader shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        // The plugin's skin is appended after the body's own, so it is the last one.
        Material material = host.Skins.Last().rendererInfos[0].defaultMaterial;
        Assert.Equal("PardoMaterial 1", material.name);
        Assert.Same(shader, material.shader);
        // Every renderer info points at this one material instance, not at copies.
        Assert.All(host.Skins.Last().rendererInfos, info => Assert.Same(material, info.defaultMaterial));
    }

    [Fact]
    public void CatalogAvailabilityAddsTheSkinToRailgunnerBody()
    {
        SkinDef skin = host.Skins.Last();
        // The body's base skin plus the added skin.
        Assert.Equal(2, host.Skins.Length);
        // The catalog's skin array for this body is the same array the controller holds.
        Assert.Same(host.Skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(host.Body)]);
        Assert.Equal(("PardofelisDefinition", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", "PardofelisDefinitionIcon"), (skin.name, skin.nameToken, skin.icon.name));
        Assert.Same(host.Model, skin.rootObject);
        Assert.Equal(new[] { host.Skins[0] }, skin.baseSkins);
        Assert.Null(skin.unlockableDef);

        skin.Apply(host.Model);
        SkinnedMeshRenderer[] renderers = host.Renderers;
        // Only renderers 0, 2 and 4 take the skin's material, while 1 and 3 keep the game's.
        Assert.Equal(new[] { "PardoMaterial 1", "matRailGunner", "PardoMaterial 1", "matRailGunner", "PardoMaterial 1" }, renderers.Select(r => r.sharedMaterial.name));
        Assert.Equal(new[] { "mdlRailgunBackpackMesh", null, "Body", null, "mdlRailgunProto" }, renderers.Select(r => r.sharedMesh?.name));

        // The Awake hook is gone once the skin is built: a new skin takes its snapshot at once.
        SkinDef later = ScriptableObject.CreateInstance<SkinDef>();
        later.rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderers[1], defaultMaterial = new Material() } };
        later.Apply(host.Model);
        Assert.Equal("matRailGunner", renderers[1].sharedMaterial.name);
    }

    [Fact]
    public void EveryLoadStringsKeepsTheDisplayName()
    {
        Language language = new Language();
        language.LoadStrings();
        language.LoadStrings();
        Assert.Equal("Pardofelis Spectral Claws", language.GetLocalizedStringByToken("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME"));
    }

    [Fact]
    public void MissingBodyPartsAreWarnedAndNoSkinIsAdded()
    {
        // The private static method is called by reflection with no arguments, so each case reruns
        // skin addition against a swapped catalog.
        MethodInfo addSkin = typeof(SpectralClawsPardofelisSkinPlugin).GetMethod("AddRailgunnerBodyPardofelisDefinitionSkin", BindingFlags.NonPublic | BindingFlags.Static);
        GameObject noLocator = new GameObject("RailgunnerBody");
        GameObject noController = new GameObject("RailgunnerBody");
        noController.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlRailGunner").transform;
        GameObject noSkins = RailgunnerBody.Build();
        noSkins.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins = Array.Empty<SkinDef>();
        // Each case pairs catalog contents with a substring the warning must contain: no body, no
        // ModelLocator, no ModelSkinController, and an empty skins array with no base skin.
        var cases = new (GameObject[] bodies, string warning)[]
        {
            (Array.Empty<GameObject>(), "Failed to add \"PardofelisDefinition\" skin because \"RailgunnerBody\" doesn't exist"),
            (new[] { noLocator }, "because it doesn't have \"ModelLocator\" component"),
            (new[] { noController }, "because it doesn't have \"ModelSkinController\" component"),
            (new[] { noSkins }, "Field causing issue: Base Skins")
        };
        foreach ((GameObject[] bodies, string warning) in cases)
        {
            host.Log.Clear();
            BodyCatalog.SetBodyPrefabs(bodies);
            addSkin.Invoke(null, null);
            Assert.Contains(host.Log, entry => entry.Level == LogLevel.Warning && entry.Data.ToString().Contains(warning));
        }
        // A failed addition leaves the skins array untouched.
        Assert.Empty(noSkins.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins);
        // Puts the fixture body back so later tests still find it in the catalog.
        BodyCatalog.SetBodyPrefabs(new[] { host.Body });
    }

    [Fact]
    public void TheSkinAttachesItsPartsOnceAndAnotherSkinStripsThem()
    {
        Transform[] bonesBefore = host.Renderers[0].bones;
        SkinDef skin = host.Skins.Last();
        skin.Apply(host.Model);
        // Applied twice, so the count below shows that parts are attached once, not once per
        // apply.
        skin.Apply(host.Model);

        DynamicBone[] parts = host.Model.GetComponentsInChildren<DynamicBone>(true);
        Assert.Equal(13, parts.Length);
        // Each entry holds a part name, the name of its parent bone, and the bone index that every
        // renderer must point at that part; for example, in "Wb_0_1 pelvis 135" the part sits
        // under pelvis and each renderer's bones[135] is its transform.
        string[] expected = { "Hb_0_1 head 32", "Pardofelis_C1_Ears_R_01 head 37", "Pardofelis_C1_Ears_L_01 head 38", "Pardofelis_C1_Bangs_02 head 39",
            "Pardofelis_C1_Braid_L_01 head 41", "Pardofelis_C1_Hair_R_01 head 46", "Pardofelis_C1_Hair_L_01 head 50", "Pardofelis_C1_Braid_R_01 head 54",
            "BreastUpper2_L neck 59", "BreastUpper2_R neck 60", "Pardofelis_C1_Belt_SL_01 chest 87", "Pardofelis_C1_Belt_SR_01 chest 89", "Wb_0_1 pelvis 135" };
        foreach (string part in expected)
        {
            string[] fields = part.Split(' ');
            DynamicBone bone = parts.Single(p => p.name == fields[0]);
            Assert.Equal(fields[1], bone.transform.parent.name);
            Assert.Same(bone.transform, bone.m_Root);
            Assert.All(host.Renderers, r => Assert.Same(bone.transform, r.bones[int.Parse(fields[2])]));
        }
        Assert.Equal(new Vector3(0f, -0.002f, 0f), parts.Single(p => p.name == "Wb_0_1").m_Gravity);
        Assert.Equal(0.85f, parts.Single(p => p.name == "Pardofelis_C1_Belt_SL_01").m_Inert);

        // Applying the base skin removes every part and restores the bone arrays captured before
        // the skin was applied.
        host.Skins[0].Apply(host.Model);
        Assert.Empty(host.Model.GetComponentsInChildren<DynamicBone>(true));
        Assert.All(host.Renderers, r => Assert.Equal(bonesBefore, r.bones));
    }

    [Fact]
    public void TheManagerLeavesOtherSkinsAloneAndLogsWhatFails()
    {
        // A skin that shares only the name token attaches nothing, so a match on the token alone
        // is not enough.
        new SkinDef { nameToken = "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME" }.Apply(host.Model);
        Assert.Empty(host.Model.GetComponentsInChildren<DynamicBone>(true));

        // A model whose renderer has too few bones for the parts' numbers.
        GameObject bare = new GameObject("bare");
        // The renderer has no bones, so the parts' bone indexes fall outside its array. The test
        // expects Apply to return normally and the ArgumentOutOfRangeException to be logged as an
        // Error.
        bare.AddComponent<SkinnedMeshRenderer>();
        host.Skins.Last().Apply(bare);
        Assert.Contains(host.Log, entry => entry.Level == LogLevel.Error && entry.Data is ArgumentOutOfRangeException);
    }
}
