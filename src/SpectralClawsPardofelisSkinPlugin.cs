/*
 * Adds a custom Railgunner skin to Risk of Rain 2 through BepInEx and attaches physics-driven bone
 * prefabs to it. Start sets Instance, then BeforeStart detours SkinDef.Apply into the dynamic skin
 * manager, which needs Instance.Logger. It then loads the embedded asset bundle, queues
 * BodyCatalogInit for when the body catalog is available, hooks Language.LoadStrings for the
 * skin's display name, swaps the bundled material's shader, and runs AfterStart. AfterStart builds
 * the bone modifications and must follow the bundle load, because each Modification receives
 * assetBundle. Later, BodyCatalogInit builds the SkinDef, appends it to the model's skin
 * controller and the catalog, and raises an event that passes it to the shared manager.
 */
using BepInEx;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using RuneFoxMods.DynamicSkins;
using static DynamicBone;
namespace SpectralClawsPardofelisSkin
{
    /// <summary>
    /// The first string is the GUID BepInEx uses to identify the plugin; changing it makes the
    /// loader treat this as a different plugin.
    /// </summary>
    [BepInPlugin("com.Minovel.SpectralClawsPardofelisSkin", "SpectralClawsPardofelisSkin", "1.0.0")]
    public class SpectralClawsPardofelisSkinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both fields are static so the nested extension's methods and the static body-catalog
        /// callbacks reach the same manager without holding a plugin reference.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();
        /// <summary>
        /// Assigned at the top of Start; before that, InstanceLogger yields null through the ?.
        /// operator.
        /// </summary>
        internal static SpectralClawsPardofelisSkinPlugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Holds the dynamic-bone setup; its four lifecycle methods are chained onto the plugin's
        /// static delegates and run at the matching points of Start and BodyCatalogInit.
        /// </summary>
        public class DynamicSkinExtension
        {
            /// <summary>
            /// One Modification per bundled prefab. InitializeModifications creates them and
            /// InitializeDynamicBones then assigns into them, so reversing that order would
            /// dereference null fields.
            /// </summary>
            Modification PardofelisDefinitionHb_0_1Modification;
            Modification PardofelisDefinitionPardofelis_C1_Bangs_02Modification;
            Modification PardofelisDefinitionPardofelis_C1_Belt_SL_01Modification;
            Modification PardofelisDefinitionPardofelis_C1_Belt_SR_01Modification;
            Modification PardofelisDefinitionPardofelis_C1_Braid_L_01Modification;
            Modification PardofelisDefinitionPardofelis_C1_Braid_R_01Modification;
            Modification PardofelisDefinitionPardofelis_C1_Ears_L_01Modification;
            Modification PardofelisDefinitionPardofelis_C1_Ears_R_01Modification;
            Modification PardofelisDefinitionPardofelis_C1_Hair_L_01Modification;
            Modification PardofelisDefinitionPardofelis_C1_Hair_R_01Modification;
            Modification PardofelisDefinitionWb_0_1Modification;
            Modification PardofelisDefinitionBreastUpper2_LModification;
            Modification PardofelisDefinitionBreastUpper2_RModification;
            /// <summary>
            /// Runs before the asset bundle is loaded and only needs Instance, which Start sets
            /// first.
            /// </summary>
            internal void BeforeStart()
            {
                _DynamicSkinManager.InstanceLogger = Instance.Logger;
                MethodInfo ApplyMethodInfo = typeof(SkinDef).GetMethod("Apply");
                // The hook delegate's first parameter is the original Apply, followed by the
                // SkinDef instance and Apply's GameObject argument, so SkinDefApply can choose
                // when to call through.
                Hook ApplyHook = new Hook(ApplyMethodInfo, new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(_DynamicSkinManager.SkinDefApply));
                // Activates the detour immediately; from here on, every SkinDef.Apply call passes
                // through the manager.
                ApplyHook.Apply();
            }
            /// <summary>
            /// The order is required: modifications must exist before bone data is attached to
            /// them, and both must be filled before they are handed to the manager.
            /// </summary>
            internal void AfterStart()
            {
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }
            internal void BeforeBodyCatalogInit()
            {
                // The skin-added event is invoked without a null check, so this subscription has
                // to be in place before AddRailgunnerBodyPardofelisDefinitionSkin raises it.
                RailgunnerBodyPardofelisDefinitionSkinAddedEvent += onSkinAdded;
            }
            internal void AfterBodyCatalogInit()
            {
            }

            /// <summary>
            /// Each Modification takes the prefab name in the bundle, the bone it attaches to, the
            /// body name, the skin's name token, an integer, a flag and the bundle. The integer
            /// must match the one passed to AddModification for the same prefab.
            /// </summary>
            private void InitializeModifications()
            {
                PardofelisDefinitionHb_0_1Modification = new Modification("Hb_0_1.prefab", "head", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 32, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Bangs_02Modification = new Modification("Pardofelis_C1_Bangs_02.prefab", "head", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 39, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Belt_SL_01Modification = new Modification("Pardofelis_C1_Belt_SL_01.prefab", "chest", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 87, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Belt_SR_01Modification = new Modification("Pardofelis_C1_Belt_SR_01.prefab", "chest", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 89, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Braid_L_01Modification = new Modification("Pardofelis_C1_Braid_L_01.prefab", "head", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 41, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Braid_R_01Modification = new Modification("Pardofelis_C1_Braid_R_01.prefab", "head", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 54, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Ears_L_01Modification = new Modification("Pardofelis_C1_Ears_L_01.prefab", "head", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 38, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Ears_R_01Modification = new Modification("Pardofelis_C1_Ears_R_01.prefab", "head", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 37, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Hair_L_01Modification = new Modification("Pardofelis_C1_Hair_L_01.prefab", "head", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 50, true, assetBundle);
                PardofelisDefinitionPardofelis_C1_Hair_R_01Modification = new Modification("Pardofelis_C1_Hair_R_01.prefab", "head", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 46, true, assetBundle);
                // Attachment bones are head for hair, bangs, braids, ears and Hb_0_1, chest for
                // the two belt pieces, pelvis for Wb_0_1 and neck for the two BreastUpper2 pieces.
                PardofelisDefinitionWb_0_1Modification = new Modification("Wb_0_1.prefab", "pelvis", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 135, true, assetBundle);
                PardofelisDefinitionBreastUpper2_LModification = new Modification("BreastUpper2_L.prefab", "neck", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 59, true, assetBundle);
                PardofelisDefinitionBreastUpper2_RModification = new Modification("BreastUpper2_R.prefab", "neck", "RailgunnerBody", "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 60, true, assetBundle);
            }

            /// <summary>
            /// Each DynamicBoneData repeats its prefab's name, then numeric values interleaved with
            /// null, three Vector3 values, an empty collider list, an empty string list and
            /// FreezeAxis.None. Hair, bangs, braids and Hb_0_1 share one value set, while the
            /// belts, ears and breast pieces each use their own shared set.
            /// </summary>
            private void InitializeDynamicBones()
            {
                PardofelisDefinitionHb_0_1Modification.dynamicBoneData = new DynamicBoneData("Hb_0_1", 0.2f, null, 0.05f, null, 0.6f, null, 0.0f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionPardofelis_C1_Bangs_02Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Bangs_02", 0.2f, null, 0.05f, null, 0.6f, null, 0.0f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                // The two belt pieces use values one tenth of the hair set in their first two
                // numbers, plus a nonzero fourth number.
                PardofelisDefinitionPardofelis_C1_Belt_SL_01Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Belt_SL_01", 0.02f, null, 0.005f, null, 0.55f, null, 0.85f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionPardofelis_C1_Belt_SR_01Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Belt_SR_01", 0.02f, null, 0.005f, null, 0.55f, null, 0.85f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionPardofelis_C1_Braid_L_01Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Braid_L_01", 0.2f, null, 0.05f, null, 0.6f, null, 0.0f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionPardofelis_C1_Braid_R_01Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Braid_R_01", 0.2f, null, 0.05f, null, 0.6f, null, 0.0f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionPardofelis_C1_Ears_L_01Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Ears_L_01", 0.2f, null, 0.05f, null, 0.2f, null, 0.5f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionPardofelis_C1_Ears_R_01Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Ears_R_01", 0.2f, null, 0.05f, null, 0.2f, null, 0.5f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionPardofelis_C1_Hair_L_01Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Hair_L_01", 0.2f, null, 0.05f, null, 0.6f, null, 0.0f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionPardofelis_C1_Hair_R_01Modification.dynamicBoneData = new DynamicBoneData("Pardofelis_C1_Hair_R_01", 0.2f, null, 0.05f, null, 0.6f, null, 0.0f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                // Wb_0_1 is the only entry with a nonzero fifth number and a nonzero vector, (0,
                // -0.002, 0) in the second Vector3.
                PardofelisDefinitionWb_0_1Modification.dynamicBoneData = new DynamicBoneData("Wb_0_1", 0.2f, null, 0.05f, null, 0.5f, null, 0.5f, null, 0.15f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, -0.002f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionBreastUpper2_LModification.dynamicBoneData = new DynamicBoneData("BreastUpper2_L", 0.2f, null, 0.05f, null, 0.1f, null, 0.7f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
                PardofelisDefinitionBreastUpper2_RModification.dynamicBoneData = new DynamicBoneData("BreastUpper2_R", 0.2f, null, 0.05f, null, 0.1f, null, 0.7f, null, 0.0f, null, 0.0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { }, new List<string> { }, FreezeAxis.None);
            }

            /// <summary>
            /// Registers every modification under the skin's name token with the same integer used
            /// when it was constructed, for example 135 for Wb_0_1 in both places.
            /// </summary>
            private void AddModificationsToList()
            {
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 32, PardofelisDefinitionHb_0_1Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 39, PardofelisDefinitionPardofelis_C1_Bangs_02Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 87, PardofelisDefinitionPardofelis_C1_Belt_SL_01Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 89, PardofelisDefinitionPardofelis_C1_Belt_SR_01Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 41, PardofelisDefinitionPardofelis_C1_Braid_L_01Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 54, PardofelisDefinitionPardofelis_C1_Braid_R_01Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 38, PardofelisDefinitionPardofelis_C1_Ears_L_01Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 37, PardofelisDefinitionPardofelis_C1_Ears_R_01Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 50, PardofelisDefinitionPardofelis_C1_Hair_L_01Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 46, PardofelisDefinitionPardofelis_C1_Hair_R_01Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 135, PardofelisDefinitionWb_0_1Modification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 59, PardofelisDefinitionBreastUpper2_LModification);
                _DynamicSkinManager.AddModification("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", 60, PardofelisDefinitionBreastUpper2_RModification);
            }

            /// <summary>
            /// Static so it can be attached to the static event; it forwards only the SkinDef and
            /// ignores the args' bodyPrefab.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }
        /// <summary>
        /// Immutable payload for the skin-added event, set once in the constructor.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }

            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }

        public delegate void VoidDelegate();

        /// <summary>
        /// Each wrapper method below adds the extension's handler and then invokes the delegate, so
        /// calling a wrapper a second time would subscribe the handler again and run it twice.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// Loaded once in Start, then read by the shader swap, the Modification constructors and
        /// the SkinDef construction.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Collects every bundled material whose shader LoadMaterialsWithReplacedShader replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Raised once the new SkinDef has been stored in both the skin controller and BodyCatalog.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> RailgunnerBodyPardofelisDefinitionSkinAddedEvent;
        /// <summary>
        /// The order matters: Instance must exist for BeforeStart's logger, and the bundle must be
        /// loaded before the shader swap and AfterStart read it.
        /// </summary>
        private void Start()
        {
            Instance = this;
            BeforeStart();
            // The resource name is the assembly's namespace followed by the embedded file name;
            // the using block disposes the stream once the bundle has been read from it.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SpectralClawsPardofelisSkin.frujospectralclawspardofelisskin"))
            {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Skin construction waits for the body catalog, because it looks up the Railgunner
            // prefab and writes to BodyCatalog.skins.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Detours Language.LoadStrings so LanguageLoadStrings can add the skin's display name
            // whenever strings are loaded.
            MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();

            AfterStart();
        }

        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;

            BeforeStartDelegate?.Invoke();
        }
        
        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;

            AfterStartDelegate?.Invoke();
        }

        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;

            BeforeBodyCatalogDelegate?.Invoke();
        }
        
        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;

            AfterBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// Gives the bundled material the game's HGStandard shader, loaded through Addressables by
        /// its path.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Resources/PardoMaterial 1.mat"
                );
        }

        /// <summary>
        /// Loads the shader once, then for each material path loads the material from the bundle,
        /// swaps its shader and records it.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until Addressables finishes loading, so the shader is ready
            // before any material is assigned.
            Shader newShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string path in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(path);

                material.shader = newShader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// The original runs first, so the token is added after the language's own strings have
        /// been loaded.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig.Invoke(self);

            self.SetStringByToken("MINOVEL_SKIN_PARDOFELISDEFINITION_NAME", "Pardofelis Spectral Claws");
        }

        /// <summary>
        /// Stands in for SkinDef.Awake and never calls orig, so Awake's body is skipped while this
        /// hook is attached.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }

        /// <summary>
        /// Subscribes the skin-added handler first, then builds the skin while SkinDef.Awake is
        /// suppressed, so CreateInstance does not run Awake on a SkinDef whose fields are still
        /// empty. The hook is removed afterwards.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            MethodInfo AwakeMethodInfo = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Add(AwakeMethodInfo, new Action<Action<SkinDef>, SkinDef>(Nothing));


            AddRailgunnerBodyPardofelisDefinitionSkin();

            // A new delegate for the same static method compares equal to the one added earlier,
            // so this detaches that hook.
            MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Remove(AwakeMethodInfo, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AfterBodyCatalogInit();
        }

        /// <summary>
        /// Raises the event with the plugin instance as sender.
        /// </summary>
        private static void RailgunnerBodyPardofelisDefinitionSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            RailgunnerBodyPardofelisDefinitionSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Builds and registers the skin. A missing prefab, ModelLocator or ModelSkinController
        /// logs a warning and returns before anything is changed. Any exception is logged instead
        /// of propagating to the catalog callback.
        /// </summary>
        private static void AddRailgunnerBodyPardofelisDefinitionSkin()
        {
            string body = "RailgunnerBody";
            string skinName = "PardofelisDefinition";

            try
            {
                SkinDef skin;
                ModelSkinController skinController;
                Renderer[] renderers;

                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(body);

                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + body + "\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                skinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive renderers. The indexes used below depend on the
                // order of renderers in the model's hierarchy, so a change to that hierarchy
                // shifts which renderer each index refers to.
                renderers = model.GetComponentsInChildren<Renderer>(true);

                skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each field is set through TryCatchThrow, so a failure reports the field's label
                // through FieldException instead of a bare exception.
                TryCatchThrow("Icon", delegate { skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\SpectralClawsPardofelisSkin\\Icons\\PardofelisDefinitionIcon.png"); });
                skin.name = skinName;
                skin.nameToken = "MINOVEL_SKIN_PARDOFELISDEFINITION_NAME";
                skin.rootObject = model;
                // Uses the controller's first existing skin as the base, so the controller must
                // already hold at least one skin; otherwise the failure is reported under "Base
                // Skins".
                TryCatchThrow("Base Skins", delegate { skin.baseSkins = new SkinDef[]
                    {
                        skinController.skins[0]
                    }; });
                // FirstOrDefault leaves unlockableDef null when no unlockable has that cached
                // name.
                TryCatchThrow("Unlockable Name", delegate { skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Pardofelis Spectral Claws"); });
                TryCatchThrow("Game Object Activations", delegate { skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>(); });
                // Renderers 2, 4 and 0 all receive the same bundled material with shadows on and
                // overlays allowed.
                TryCatchThrow("Renderer Infos", delegate { skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PardoMaterial 1.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[2]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PardoMaterial 1.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[4]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PardoMaterial 1.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        }
                    }; });
                // Renderers 2, 0 and 4 get meshes from the bundle, while renderers 3 and 1 are
                // given a null mesh.
                TryCatchThrow("Mesh Replacements", delegate { skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\SpectralClawsPardofelisSkin\\Meshes\\Body.mesh"),
                            renderer = renderers[2]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = null,
                            renderer = renderers[3]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\SpectralClawsPardofelisSkin\\Meshes\\mdlRailgunBackpackMesh.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\SpectralClawsPardofelisSkin\\Meshes\\mdlRailgunProto.mesh"),
                            renderer = renderers[4]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = null,
                            renderer = renderers[1]
                        }
                    }; });
                TryCatchThrow("Minion Skin Replacements", delegate { skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>(); });
                TryCatchThrow("Projectile Ghost Replacements", delegate { skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>(); });

                // Array.Resize allocates a new array and copies the existing skins into it. With 3
                // skins, the length becomes 4 and the new skin goes into index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Because Resize produced a new array, the catalog's entry for this body must be
                // pointed at it, or the catalog would keep listing only the old skins.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                // Raised only after both stores are updated, so the handler receives a skin that
                // is already registered.
                RailgunnerBodyPardofelisDefinitionSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // The FieldException message is the label passed to TryCatchThrow, and the inner
                // exception holds the actual error.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                // Catches failures outside the TryCatchThrow calls, such as the Array.Resize or
                // the catalog write.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + body + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// A null action is skipped through ?., and any exception from the action is rethrown
        /// wrapped with the given label.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }

        /// <summary>
        /// Private marker type that lets AddRailgunnerBodyPardofelisDefinitionSkin tell
        /// field-assignment failures apart from other errors.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
    }
}
