/*
 * Runs as a hook around SkinDef.Apply: the original apply goes first, then the model's extra parts
 * are brought into line with the skin just applied. Skins are registered with AddSkinDef and parts
 * with AddModification before any apply; a skin gets parts only if it was registered and has parts
 * filed under its name token. Each model keeps one AppliedSkin record. Applying a different skin
 * strips the old parts in reverse order; applying a qualifying skin instantiates its parts under
 * named bones, splices their transforms into the base renderers' bone arrays and adds a
 * DynamicBone to each.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneFoxMods.DynamicSkins
{
    // Attaches a skin's extra parts to a model when that skin is applied, and strips them again
    // when another skin is applied to the same model.
    public class DynamicSkinManager
    {
        /// <summary>
        /// Must be set before any apply that fails, because the catch block logs through it.
        /// </summary>
        public ManualLogSource InstanceLogger;

        /// <summary>
        /// Keyed by skin name token, then by part number; the sorted inner map is what gives Attach
        /// its ascending order.
        /// </summary>
        private readonly Dictionary<string, SortedDictionary<int, Modification>> modificationsBySkin = new Dictionary<string, SortedDictionary<int, Modification>>();
        private readonly HashSet<SkinDef> skinDefs = new HashSet<SkinDef>();
        /// <summary>
        /// One record per model object, holding what must be undone when another skin is applied.
        /// </summary>
        private readonly Dictionary<GameObject, AppliedSkin> appliedSkins = new Dictionary<GameObject, AppliedSkin>();

        private class AppliedSkin
        {
            public SkinDef skinDef;
            public SkinnedMeshRenderer[] baseRenderers;
            /// <summary>
            /// boneCount is the number of transforms in the part instance, its root included, so
            /// Strip removes exactly the range that Attach inserted.
            /// </summary>
            public readonly List<(Modification modification, GameObject instance, int boneCount)> parts = new List<(Modification, GameObject, int)>();
        }

        /// <summary>
        /// Giving the same token and number again replaces the earlier part.
        /// </summary>
        public void AddModification(string skinNameToken, int number, Modification modification)
        {
            if (!modificationsBySkin.TryGetValue(skinNameToken, out SortedDictionary<int, Modification> modifications))
            {
                modifications = new SortedDictionary<int, Modification>();
                modificationsBySkin[skinNameToken] = modifications;
            }
            modifications[number] = modification;
        }

        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs.Add(skinDef);
        }

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            orig(self, modelObject);

            try
            {
                appliedSkins.TryGetValue(modelObject, out AppliedSkin applied);
                // The model already holds this skin's parts: each part is attached once.
                if (applied != null && applied.skinDef == self)
                {
                    return;
                }
                // The record is removed before stripping, so a throw inside Strip leaves no stale
                // record behind for the next apply.
                if (applied != null)
                {
                    appliedSkins.Remove(modelObject);
                    Strip(applied);
                }
                // A skin that fails either test leaves the model without a record, so applying it
                // twice in a row does nothing extra.
                if (skinDefs.Contains(self) && modificationsBySkin.TryGetValue(self.nameToken, out SortedDictionary<int, Modification> modifications))
                {
                    // The renderers are captured before any part exists, so renderers inside the
                    // parts are never edited by EditBones.
                    applied = new AppliedSkin { skinDef = self, baseRenderers = modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true) };
                    appliedSkins[modelObject] = applied;
                    Attach(applied, modelObject, modifications.Values);
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogError(e);
            }
        }

        // Parts go in ascending order of their number, so each one's bones land at its index.
        private static void Attach(AppliedSkin applied, GameObject modelObject, IEnumerable<Modification> modifications)
        {
            // Example: 123 base bones, part A at index 123 with 3 transforms gives 126, then part
            // B at index 126 with 2 transforms gives 128.
            foreach (Modification modification in modifications)
            {
                // An unknown parentName gives a null parent.
                GameObject instance = Object.Instantiate(modification.prefab, FindTransform(modelObject.transform, modification.parentName));
                // Named as the prefab, so the dynamic bone's root name finds it.
                instance.name = modification.prefab.name;
                Transform[] partBones = instance.GetComponentsInChildren<Transform>(true);
                if (modification.affectsBaseModel)
                {
                    // boneIndex must lie between 0 and the current bone count, or InsertRange
                    // throws into SkinDefApply's catch.
                    EditBones(applied.baseRenderers, bones => bones.InsertRange(modification.boneIndex, partBones));
                }
                applied.parts.Add((modification, instance, partBones.Length));
                AddDynamicBone(instance, modification.dynamicBoneData);
            }
        }

        // Reverse order, so each part's bones are still at its index when they are taken out.
        private static void Strip(AppliedSkin applied)
        {
            // Continuing the example: B's 2 bones come out at 126, giving 126, then A's 3 come out
            // at 123, giving 123. Going forward instead, B's bones would already have shifted down
            // to 123.
            for (int i = applied.parts.Count - 1; i >= 0; i--)
            {
                (Modification modification, GameObject instance, int boneCount) = applied.parts[i];
                if (modification.affectsBaseModel)
                {
                    EditBones(applied.baseRenderers, bones => bones.RemoveRange(modification.boneIndex, boneCount));
                }
                Object.Destroy(instance);
            }
        }

        /// <summary>
        /// The bones array is copied into a list, edited and assigned back, since Unity's bones
        /// getter hands out a copy of the array.
        /// </summary>
        private static void EditBones(SkinnedMeshRenderer[] renderers, Action<List<Transform>> edit)
        {
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                List<Transform> bones = renderer.bones.ToList();
                edit(bones);
                renderer.bones = bones.ToArray();
            }
        }

        private static void AddDynamicBone(GameObject instance, DynamicBoneData data)
        {
            DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
            dynamicBone.m_Root = FindTransform(instance.transform, data.rootName);
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_Exclusions = data.exclusions.Select(name => FindTransform(instance.transform, name)).ToList();
            dynamicBone.m_FreezeAxis = data.freezeAxis;
        }

        private static Transform FindTransform(Transform root, string name)
        {
            // Returns the first match in depth-first order, the root included, or null when
            // nothing has that name.
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(transform => transform.name == name);
        }
    }
}
