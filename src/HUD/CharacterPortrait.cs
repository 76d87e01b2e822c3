/*
 * Renders a small head portrait of a player into a RenderTexture shown through a round masked
 * RawImage, and shows a separate rune graphic whenever no portrait is available. Tick runs every
 * frame but at most once a second computes an appearance signature from the player's visible
 * renderers, meshes, materials, hair and beard, and only a changed signature triggers Capture.
 * Capture copies the player's transform tree into a hidden studio object on a dedicated layer,
 * resets the copied bones to the prefab's pose, rebinds skinned meshes to the copied bones,
 * optionally rebuilds hair and beard from item prefabs, and renders once with its own camera and
 * lights before destroying the studio. An exception during capture sets a failed flag that nothing
 * in this class clears, so the rune is shown from then on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD
{
    internal sealed class CharacterPortrait : IDisposable
    {
        /// <summary>
        /// Layer given to every copied object; the studio camera and both lights use a culling mask
        /// of only this bit, so they draw and light the copies alone.
        /// </summary>
        const int PortraitLayer = 30;
        /// <summary>
        /// Harmony accessors for private VisEquipment fields: the spawned helmet, hair and beard
        /// instances, whose branches are left out of the copy, and the hair and beard item hashes,
        /// used in the signature and to load hair prefabs.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> Helmet =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> Hair =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_hairItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> Beard =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_beardItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, int> HairHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_hairItem");
        static readonly AccessTools.FieldRef<VisEquipment, int> BeardHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_beardItem");
        readonly RawImage image;
        readonly Graphic rune;
        readonly GameObject mask;
        RenderTexture texture;
        /// <summary>
        /// Instance IDs of meshes already reported as incompatible, so each mesh logs its warning
        /// at most once per portrait.
        /// </summary>
        readonly HashSet<int> warnedMeshes = new HashSet<int>();
        /// <summary>
        /// Unscaled time at which Tick may next recompute the signature.
        /// </summary>
        float nextCheck;
        /// <summary>
        /// Appearance value of the last successful capture; ready means the texture holds a valid
        /// image.
        /// </summary>
        int signature;
        bool ready;
        bool failed;

        /// <summary>
        /// Builds an 84 by 84 disc mask at offset (4, 4) under parent, with a RawImage child
        /// stretched to fill it; the disc graphic only clips and is not drawn. It starts inactive
        /// until a capture succeeds.
        /// </summary>
        internal CharacterPortrait(UI.Theme theme, Transform parent, Graphic rune)
        {
            this.rune = rune;
            var frame = UI.Ugui.At(UI.Ugui.Image(parent, "Portrait mask", theme.Disc, Color.white, false),
                4f, 4f, 84f, 84f);
            mask = frame.gameObject;
            mask.AddComponent<Mask>().showMaskGraphic = false;
            image = UI.Ugui.Stretch(UI.Ugui.Node(frame.transform, "Face").gameObject.AddComponent<RawImage>(),
                0f, 0f, 0f, 0f);
            image.raycastTarget = false;
            mask.SetActive(false);
        }

        internal void Tick(Player player, bool enabled, bool showHelmet)
        {
            // A disabled portrait, a missing player or a failed state falls back to the rune.
            if (!enabled || player == null || failed)
            {
                mask.SetActive(false);
                rune.enabled = true;
                return;
            }
            // The signature walks every child renderer, so it runs at most once per second of
            // unscaled time, which keeps advancing when timeScale is zero.
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 1f;
                var equipment = player.GetComponent<VisEquipment>();
                // Capture uses the body model and the helmet attachment point, which is the camera
                // focus; until both exist nothing is captured and the rune stays visible.
                if (equipment != null && equipment.m_bodyModel != null && equipment.m_helmet != null)
                {
                    int next = Appearance(player, equipment, showHelmet);
                    // Renders on the first pass or when any tracked input changed; toggling
                    // showHelmet, for example, changes the first hashed term and forces a new
                    // capture.
                    if (!ready || signature != next)
                    {
                        try
                        {
                            Capture(player, equipment, showHelmet);
                            signature = next;
                            ready = true;
                        }
                        catch (Exception error)
                        {
                            Debug.LogWarning("[Ironbound] Character portrait unavailable: " + error.Message);
                            // Because failed overrides ready below, the last good image is hidden
                            // as well.
                            failed = true;
                        }
                    }
                }
            }
            // Exactly one of the portrait and the rune is visible.
            mask.SetActive(ready && !failed);
            rune.enabled = !ready || failed;
        }

        /// <summary>
        /// Folds the inputs into one int by repeatedly multiplying by 397 and XORing the next
        /// value, with overflow wrapping silently. Renderers, meshes and materials contribute
        /// instance IDs, so swapping any of them changes the result, while moving them does not.
        /// </summary>
        static int Appearance(Player player, VisEquipment equipment, bool helmet)
        {
            // Multiplication binds tighter than XOR, so this is (id * 397) ^ hash.
            int result = player.GetInstanceID() * 397 ^ helmet.GetHashCode();
            result = result * 397 ^ player.GetHairColor().GetHashCode();
            result = result * 397 ^ HairHash(equipment);
            result = result * 397 ^ BeardHash(equipment);
            foreach (var renderer in equipment.GetComponentsInChildren<Renderer>())
            {
                // Counts only enabled, active mesh and skinned mesh renderers, the same kinds
                // CopyTree copies.
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                    !(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) continue;
                result = result * 397 ^ renderer.GetInstanceID();
                var skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null && skinned.sharedMesh != null)
                    result = result * 397 ^ skinned.sharedMesh.GetInstanceID();
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    result = result * 397 ^ material.GetInstanceID();
                    // Material skin colour is hashed so a tint change on the same material still
                    // triggers a new capture.
                    if (material.HasProperty("_SkinColor"))
                        result = result * 397 ^ material.GetColor("_SkinColor").GetHashCode();
                }
            }
            return result;
        }

        /// <summary>
        /// The outer finally destroys the studio even if a step throws, and the exception still
        /// reaches Tick, which marks the portrait failed.
        /// </summary>
        void Capture(Player player, VisEquipment equipment, bool showHelmet)
        {
            var studio = new GameObject("Ironbound Portrait Studio")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // An inactive studio is not drawn by scene cameras; it is switched on only around the
            // single Render call.
            studio.SetActive(false);
            studio.transform.position = new Vector3(0f, 10000f, 0f);
            try
            {
                var models = new Dictionary<Transform, Transform>();
                var renderers = new List<KeyValuePair<Renderer, Renderer>>();
                var helmet = Helmet(equipment);
                var hair = Hair(equipment);
                var beard = Beard(equipment);
                // With the helmet hidden, the helmet, hair and beard subtrees are skipped here and
                // hair and beard are rebuilt from their item prefabs by AddHair; with it shown,
                // everything is copied as is.
                CopyTree(player.transform, studio.transform, models, renderers,
                    showHelmet ? null : helmet, showHelmet ? null : hair, showHelmet ? null : beard);
                var copiedRoot = models[player.transform];
                // Zeroing the copied root puts the model at the studio origin whatever the
                // player's world position or facing.
                copiedRoot.localPosition = Vector3.zero;
                copiedRoot.localRotation = Quaternion.identity;
                // The prefab found by the player's object name, or else "Player", supplies neutral
                // local transforms that overwrite the copied, possibly animated, pose.
                var canonical = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(player.gameObject));
                if (canonical == null)
                    canonical = ZNetScene.instance.GetPrefab("Player");
                if (canonical == null)
                    throw new InvalidOperationException("The character's neutral model is not available.");
                copiedRoot.localScale = canonical.transform.localScale;
                RestorePose(canonical.transform, copiedRoot);
                // Binding needs the complete source-to-copy map, so it runs after the whole tree
                // has been copied.
                BindSkins(models, renderers);
                if (!showHelmet)
                {
                    AddHair(HairHash(equipment), player, equipment, models);
                    AddHair(BeardHash(equipment), player, equipment, models);
                }

                // The focus is the copied helmet attachment point dropped 0.05 units, so framing
                // follows the head of the posed copy.
                var focus = models[equipment.m_helmet].position + Vector3.down * 0.05f;
                var cameraObject = new GameObject("Portrait Camera");
                cameraObject.transform.SetParent(studio.transform, false);
                var camera = cameraObject.AddComponent<Camera>();
                camera.enabled = false;
                camera.orthographic = true;
                camera.orthographicSize = 0.39f;
                camera.nearClipPlane = 0.05f;
                camera.farClipPlane = 3f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = UI.Palette.Hex(0x182321);
                camera.cullingMask = 1 << PortraitLayer;
                camera.allowHDR = false;
                camera.allowMSAA = false;
                // The camera sits 1.2 units toward +Z, 0.32 toward +X and 0.16 up from the focus
                // and looks back at it; with orthographic size 0.39 the square view spans 0.78
                // units vertically.
                camera.transform.position = focus + new Vector3(0.32f, 0.16f, 1.2f);
                camera.transform.LookAt(focus, Vector3.up);
                AddLight(studio.transform, new Vector3(.5f, .6f, 1f), 1.3f, new Color(1f, .9f, .76f));
                AddLight(studio.transform, new Vector3(-.6f, .2f, 1f), .65f, new Color(.7f, .82f, 1f));
                // The texture is created once, reused by every later capture and released in
                // Dispose.
                if (texture == null)
                {
                    texture = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32)
                    {
                        name = "Ironbound Character Portrait",
                        hideFlags = HideFlags.HideAndDontSave,
                        antiAliasing = 1,
                        filterMode = FilterMode.Bilinear
                    };
                    texture.Create();
                    image.texture = texture;
                }
                camera.targetTexture = texture;
                // The active render texture is saved and restored in finally so the render leaves
                // global state as it found it.
                var activeTexture = RenderTexture.active;
                try
                {
                    studio.SetActive(true);
                    camera.Render();
                }
                finally
                {
                    studio.SetActive(false);
                    // Detaching the target before the studio is destroyed leaves the texture held
                    // only by this object.
                    camera.targetTexture = null;
                    RenderTexture.active = activeTexture;
                }
            }
            finally
            {
                // Object.Destroy is deferred to the end of the frame, so the studio is also
                // deactivated to keep it from being drawn in the meantime.
                studio.SetActive(false);
                UnityEngine.Object.Destroy(studio);
            }
        }
        /// <summary>
        /// Walks the template hierarchy and copies each child's local position, rotation and scale
        /// onto the same-named child of the copy, recursing in step. Children missing from the
        /// copy, such as skipped helmet or hair subtrees, are passed over.
        /// </summary>
        static void RestorePose(Transform template, Transform copy)
        {
            for (int i = 0; i < template.childCount; i++)
            {
                var sourceChild = template.GetChild(i);
                var copyChild = copy.Find(sourceChild.name);
                if (copyChild == null) continue;
                copyChild.localPosition = sourceChild.localPosition;
                copyChild.localRotation = sourceChild.localRotation;
                copyChild.localScale = sourceChild.localScale;
                RestorePose(sourceChild, copyChild);
            }
        }
        /// <summary>
        /// Recreates source and its descendants under parent as new GameObjects, recording each
        /// source-to-copy transform in copies and each copied renderer, paired with its original,
        /// in renderers. Any subtree rooted at helmet, hair or beard is skipped entirely. With
        /// prefab set, the activeInHierarchy test is skipped so renderers on prefab objects are
        /// copied.
        /// </summary>
        static void CopyTree(Transform source, Transform parent, IDictionary<Transform, Transform> copies,
            ICollection<KeyValuePair<Renderer, Renderer>> renderers,
            GameObject helmet = null, GameObject hair = null, GameObject beard = null, bool prefab = false)
        {
            if (source.gameObject == helmet || source.gameObject == hair || source.gameObject == beard) return;
            var copy = new GameObject(source.name) { layer = PortraitLayer };
            var copied = copy.transform;
            copied.SetParent(parent, false);
            copied.localPosition = source.localPosition;
            copied.localRotation = source.localRotation;
            copied.localScale = source.localScale;
            copies[source] = copied;
            foreach (var renderer in source.GetComponents<Renderer>())
            {
                // && binds tighter than ||, so inactivity only excludes a renderer when prefab is
                // false.
                if (!renderer.enabled || !prefab && !source.gameObject.activeInHierarchy) continue;
                Renderer renderCopy = null;
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    var copiedSkin = copy.AddComponent<SkinnedMeshRenderer>();
                    // Skinned copies get no mesh or bones here and stay disabled; BindSkin enables
                    // them only after every bone maps, so an unbound skin never renders.
                    copiedSkin.enabled = false;
                    copiedSkin.updateWhenOffscreen = true;
                    // updateWhenOffscreen recomputes bounds every frame, so the posed copy is not
                    // culled by stale bounds.
                    copiedSkin.localBounds = skinned.localBounds;
                    renderCopy = copiedSkin;
                }
                else if (renderer is MeshRenderer && source.TryGetComponent<MeshFilter>(out var filter))
                {
                    copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    renderCopy = copy.AddComponent<MeshRenderer>();
                }
                if (renderCopy == null) continue;
                renderCopy.enabled = !(renderCopy is SkinnedMeshRenderer);
                renderCopy.sharedMaterials = renderer.sharedMaterials;
                renderCopy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderCopy.receiveShadows = false;
                // Per-renderer overrides held in property blocks carry over to the copy.
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                renderCopy.SetPropertyBlock(block);
                renderers.Add(new KeyValuePair<Renderer, Renderer>(renderer, renderCopy));
            }
            for (int i = 0; i < source.childCount; i++)
                CopyTree(source.GetChild(i), copied, copies, renderers, helmet, hair, beard, prefab);
            // The copy is built while active, then takes the source's own activeSelf once its
            // children exist.
            copy.SetActive(source.gameObject.activeSelf);
        }
        /// <summary>
        /// Rebinds each skinned original/copy pair to the copied bones; non-skinned pairs are
        /// ignored.
        /// </summary>
        void BindSkins(IDictionary<Transform, Transform> copies, IEnumerable<KeyValuePair<Renderer, Renderer>> renderers)
        {
            foreach (var pair in renderers)
            {
                if (!(pair.Key is SkinnedMeshRenderer original) ||
                    !(pair.Value is SkinnedMeshRenderer copy))
                    continue;
                BindSkin(original, copy, original.bones, original.rootBone, copies);
            }
        }

        /// <summary>
        /// Maps sourceBones through copies onto the copied skeleton. The skin is bound only when
        /// the bone count equals the mesh's bind-pose count and every bone, plus the root if there
        /// is one, has a copy; otherwise the copy stays disabled. For example, 60 bones against 58
        /// bind poses fails before any lookup.
        /// </summary>
        void BindSkin(SkinnedMeshRenderer original, SkinnedMeshRenderer copy, Transform[] sourceBones,
            Transform sourceRoot, IDictionary<Transform, Transform> copies)
        {
            var mesh = original.sharedMesh;
            if (mesh == null) return;
            int bindPoses = mesh.bindposes.Length;
            var bones = new Transform[sourceBones.Length];
            bool compatible = bones.Length == bindPoses;
            for (int i = 0; i < sourceBones.Length && compatible; i++)
            {
                if (sourceBones[i] == null || !copies.TryGetValue(sourceBones[i], out var copiedBone))
                    compatible = false;
                else
                    bones[i] = copiedBone;
            }
            Transform copiedRoot = null;
            if (sourceRoot != null && !copies.TryGetValue(sourceRoot, out copiedRoot))
                compatible = false;
            if (!compatible)
            {
                // HashSet.Add returns false for a mesh already reported, which suppresses repeats.
                if (warnedMeshes.Add(mesh.GetInstanceID()))
                    Debug.LogWarning("[Ironbound] Portrait skipped incompatible mesh '" + mesh.name + "' on '" +
                        original.name + "': " + sourceBones.Length + " bones, " + bindPoses +
                        " bind poses; all bones must exist in the portrait skeleton.");
                return;
            }
            copy.rootBone = copiedRoot;
            copy.bones = bones;
            copy.sharedMesh = mesh;
            copy.localBounds = original.localBounds;
            // Current blend shape weights are copied so shaped faces match the live model.
            for (int blendShape = 0; blendShape < mesh.blendShapeCount; blendShape++)
                copy.SetBlendShapeWeight(blendShape, original.GetBlendShapeWeight(blendShape));
            copy.enabled = original.enabled;
        }

        /// <summary>
        /// Copies the "attach" child, or failing that "attach_skin", of a hair or beard item prefab
        /// into the studio. Plain attachments hang off the copied helmet point and keep their own
        /// bones; skin attachments hang off the copied parent of the body model and are bound to
        /// the copied body skeleton. A zero hash, no ObjectDB, or a missing prefab or attach child
        /// adds nothing.
        /// </summary>
        void AddHair(int hash, Player player, VisEquipment equipment, IDictionary<Transform, Transform> copies)
        {
            var prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab == null) return;
            var attach = prefab.transform.Find("attach") ?? prefab.transform.Find("attach_skin");
            if (attach == null) return;
            bool skinAttachment = attach.name == "attach_skin";
            var attachCopies = new Dictionary<Transform, Transform>();
            var attachRenderers = new List<KeyValuePair<Renderer, Renderer>>();
            var parent = copies[skinAttachment ? equipment.m_bodyModel.transform.parent : equipment.m_helmet];
            CopyTree(attach, parent, attachCopies, attachRenderers, prefab: true);
            var copiedAttachment = attachCopies[attach];
            // The copy is reset to its parent's origin and forced active regardless of its state
            // in the prefab.
            copiedAttachment.localPosition = Vector3.zero;
            copiedAttachment.localRotation = Quaternion.identity;
            copiedAttachment.gameObject.SetActive(true);
            // Vanilla equipoffset is a world-space offset applied to the
            // instantiated attachment itself. Forward it to the copied
            // attachment parent, not to every attachment renderer.
            var equipmentOffset = prefab.transform.Find("equipoffset");
            if (equipmentOffset != null)
            {
                copiedAttachment.localPosition += equipmentOffset.position;
                copiedAttachment.localRotation *= equipmentOffset.rotation;
            }
            foreach (var pair in attachRenderers)
            {
                var copy = pair.Value;
                // For skin attachments the body model's bones replace the hair mesh's own, so its
                // bind-pose count must equal the body's bone count or BindSkin skips it.
                if (copy is SkinnedMeshRenderer copiedSkin)
                    BindSkin(pair.Key as SkinnedMeshRenderer, copiedSkin,
                        skinAttachment ? equipment.m_bodyModel.bones : ((SkinnedMeshRenderer)pair.Key).bones,
                        skinAttachment ? equipment.m_bodyModel.rootBone : ((SkinnedMeshRenderer)pair.Key).rootBone,
                        skinAttachment ? copies : attachCopies);
                // An override hair material replaces every material slot on the copy.
                if (equipment.m_overrideHairMaterial != null)
                    copy.sharedMaterial = equipment.m_overrideHairMaterial;
                // Hair colour goes into _SkinColor with alpha 1, on top of the property block
                // copied from the prefab.
                var block = new MaterialPropertyBlock();
                copy.GetPropertyBlock(block);
                var hairColor = player.GetHairColor();
                block.SetColor(Shader.PropertyToID("_SkinColor"), new Color(hairColor.x, hairColor.y, hairColor.z));
                copy.SetPropertyBlock(block);
            }
        }
        /// <summary>
        /// The light travels along -direction, so direction names where it comes from; (.5, .6, 1)
        /// lights the model from the +Z side, above and toward +X.
        /// </summary>
        static void AddLight(Transform parent, Vector3 direction, float intensity, Color color)
        {
            var light = new GameObject("Portrait Light");
            light.transform.SetParent(parent, false);
            light.transform.rotation = Quaternion.LookRotation(-direction.normalized);
            var component = light.AddComponent<Light>();
            component.type = LightType.Directional;
            component.cullingMask = 1 << PortraitLayer;
            component.intensity = intensity;
            component.color = color;
            component.shadows = LightShadows.None;
        }

        /// <summary>
        /// Unhooks the texture from the image before releasing and destroying it, then destroys the
        /// mask together with its image child; texture is null if no capture ever ran.
        /// </summary>
        public void Dispose()
        {
            UI.UiLifetime.DetachTexture(image);
            if (texture != null)
            {
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
            texture = null;
            if (mask != null) UnityEngine.Object.Destroy(mask);
        }
    }
}
