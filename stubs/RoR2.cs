// Stand-in for the game's own types (namespace RoR2), which can't run here: skins, the body
// catalog, language strings and the content manager, with the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        public SkinDef[] baseSkins;
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        private CharacterModel.RendererInfo[] takenRendererInfos;
        private MeshReplacement[] takenMeshReplacements;

        // As in the game, Awake takes the snapshot that Apply works from.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            TakeSnapshot();
        }

        private void TakeSnapshot()
        {
            takenRendererInfos = (rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>()).ToArray();
            takenMeshReplacements = (meshReplacements ?? Array.Empty<MeshReplacement>()).ToArray();
        }

        /// <summary>
        /// This Apply ignores modelObject and only sets the snapshot's materials and meshes on the
        /// renderers named in it; the game's Apply works on the given model and also handles the
        /// object activations and the other replacements.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
            if (takenRendererInfos == null)
            {
                TakeSnapshot();
            }
            foreach (CharacterModel.RendererInfo info in takenRendererInfos)
            {
                info.renderer.sharedMaterial = info.defaultMaterial;
            }
            foreach (MeshReplacement replacement in takenMeshReplacements)
            {
                ((SkinnedMeshRenderer)replacement.renderer).sharedMesh = replacement.mesh;
            }
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }

    public enum BodyIndex
    {
        None = -1
    }

    // Runs its callbacks once the resource becomes available, or at once if it already is.
    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
                return;
            }
            onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        // Each body's skins start as its model's ModelSkinController skins.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs.ToArray();
            skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
        }

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return bodyPrefabs.FirstOrDefault(body => body.name == bodyName);
        }

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
        {
            return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // The stand-in has no string files: loading leaves only what hooks set after it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            strings.Clear();
        }

        public void SetStringByToken(string token, string localizedString)
        {
            strings[token] = localizedString;
        }

        public string GetLocalizedStringByToken(string token)
        {
            return strings.TryGetValue(token, out string localizedString) ? localizedString : token;
        }
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        /// <summary>
        /// Always empty in this stub, unlike the game, where it lists the unlockables of the loaded
        /// content.
        /// </summary>
        public static UnlockableDef[] unlockableDefs { get; } = Array.Empty<UnlockableDef>();
    }
}
