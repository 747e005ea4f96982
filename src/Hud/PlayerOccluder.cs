/*
 * Draw marks the renderers of one PlayerOverlap view that PlayerOverlap.IsDrawn accepts. _twins
 * keeps one twin per skinned original: twins are created on first use, synced on each Draw, and
 * destroyed once their original leaves the view. Hide turns twins off but keeps them; Dispose
 * destroys them all. Marking materials are cached per stencil bit in a static dictionary that all
 * instances share, and the static Materials list is a scratch buffer that is emptied after each
 * use.
 */
using System.Collections.Generic;
using SBGVR.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

namespace SBGVR.Hud
{
    // One player's body drawn into the stencil buffer only (no colour) with the given bit.
    // Skinned renderers get a twin renderer that shares the original's mesh and bones;
    // plain mesh renderers are drawn directly with Graphics.RenderMesh.
    internal sealed class PlayerOccluder
    {
        internal void Draw(PlayerOverlap.PlayerView view, int stencilBit)
        {
            Material material = MarkingMaterial(stencilBit);
            foreach (Renderer original in view.Renderers)
            {
                // A renderer that is not drawn still has its twin turned off below, so it stops
                // marking.
                var draw = PlayerOverlap.IsDrawn(original);
                if (original is SkinnedMeshRenderer skinned)
                {
                    SkinnedMeshRenderer twin = Twin(skinned);
                    // A null twin means the original has no mesh; nothing is marked for it.
                    if (twin == null) continue;
                    twin.enabled = draw;
                    if (draw) Sync(skinned, twin, material);
                }
                else if (draw && original is MeshRenderer still)
                {
                    DrawMesh(still, material);
                }
            }
            // Twins whose original is gone or no longer in the view are destroyed.
            foreach (KeyValuePair<Renderer, SkinnedMeshRenderer> entry in _twins)
                if (entry.Key == null || !view.Renderers.Contains(entry.Key)) _gone.Add(entry.Key);
            // Removal happens in this second loop because a dictionary cannot be changed while it
            // is being enumerated.
            foreach (Renderer original in _gone)
            {
                if (_twins.TryGetValue(original, out SkinnedMeshRenderer twin) && twin != null)
                    UnityEngine.Object.Destroy(twin.gameObject);
                _twins.Remove(original);
            }
            _gone.Clear();
        }

        /// <summary>
        /// Twins stay in _twins so a later Draw can turn them back on without rebuilding them.
        /// </summary>
        internal void Hide()
        {
            foreach (SkinnedMeshRenderer twin in _twins.Values)
                if (twin != null && twin.enabled) twin.enabled = false;
        }

        internal void Dispose()
        {
            foreach (SkinnedMeshRenderer twin in _twins.Values)
                if (twin != null) UnityEngine.Object.Destroy(twin.gameObject);
            _twins.Clear();
        }

        // One material per stencil bit: no colour, depth-tested, always replaces the bit.
        private static Material MarkingMaterial(int stencilBit)
        {
            // A cached material that has since been destroyed is rebuilt.
            if (MarkingMaterials.TryGetValue(stencilBit, out Material material) && material != null) return material;
            material = new Material(Canvas.GetDefaultCanvasMaterial())
            {
                name = $"SBGVR player marking ({stencilBit})",
                renderQueue = MarkingRenderQueue,
            };
            // Writes no colour. The z-test lets only visible parts of the body mark. Reference and
            // write mask are both the bit, so only that bit changes: with bit 4, a stencil value
            // of 1 becomes 5, and other players' bits are kept.
            material.SetInt("_ColorMask", 0);
            material.SetInt(GuiZTest.Id, (int)CompareFunction.LessEqual);
            material.SetInt("_Stencil", stencilBit);
            material.SetInt("_StencilComp", (int)CompareFunction.Always);
            material.SetInt("_StencilOp", (int)StencilOp.Replace);
            material.SetInt("_StencilWriteMask", stencilBit);
            material.SetInt("_StencilReadMask", 0xFF);
            MarkingMaterials[stencilBit] = material;
            return material;
        }

        private static readonly Dictionary<int, Material> MarkingMaterials = new Dictionary<int, Material>();

        private const int MarkingRenderQueue = 2999;   // just before RenderQueue.Transparent (3000)

        private readonly Dictionary<Renderer, SkinnedMeshRenderer> _twins = new Dictionary<Renderer, SkinnedMeshRenderer>();
        private readonly List<Renderer> _gone = new List<Renderer>();
        /// <summary>
        /// One root shared by all instances, kept across scene loads.
        /// </summary>
        private static Transform _root;
        private static readonly List<Material> Materials = new List<Material>();

        // The twin shares the original's mesh, bones and bounds, so it is skinned to the
        // same pose. All twins live under one root kept across scene loads.
        private SkinnedMeshRenderer Twin(SkinnedMeshRenderer original)
        {
            if (_twins.TryGetValue(original, out SkinnedMeshRenderer twin) && twin != null) return twin;
            if (original.sharedMesh == null) return null;
            if (_root == null)
            {
                var rootObject = new GameObject("SBGVR player marking") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(rootObject);
                _root = rootObject.transform;
            }
            var twinObject = new GameObject($"Marking ({original.name})") { hideFlags = HideFlags.HideAndDontSave };
            twinObject.transform.SetParent(_root, false);
            twin = twinObject.AddComponent<SkinnedMeshRenderer>();
            twin.sharedMesh = original.sharedMesh;
            twin.bones = original.bones;
            twin.rootBone = original.rootBone;
            twin.localBounds = original.localBounds;
            twin.quality = original.quality;
            twin.updateWhenOffscreen = original.updateWhenOffscreen;
            // The twin draws only stencil marks, so shadows, probes and motion vectors are all
            // turned off.
            twin.skinnedMotionVectors = false;
            twin.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            twin.shadowCastingMode = ShadowCastingMode.Off;
            twin.receiveShadows = false;
            twin.lightProbeUsage = LightProbeUsage.Off;
            twin.reflectionProbeUsage = ReflectionProbeUsage.Off;
            twin.allowOcclusionWhenDynamic = false;
            // The twin starts off; Draw enables it only while its original is drawn.
            twin.enabled = false;
            _twins[original] = twin;
            return twin;
        }

        private static void Sync(SkinnedMeshRenderer original, SkinnedMeshRenderer twin, Material material)
        {
            // The layer is copied so cameras cull the twin like its original.
            twin.gameObject.layer = original.gameObject.layer;
            // A changed mesh needs its bones, root bone and bounds bound again.
            if (twin.sharedMesh != original.sharedMesh)
            {
                twin.sharedMesh = original.sharedMesh;
                twin.bones = original.bones;
                twin.rootBone = original.rootBone;
                twin.localBounds = original.localBounds;
            }
            Mesh mesh = original.sharedMesh;
            var subMeshes = mesh != null ? mesh.subMeshCount : 0;
            twin.GetSharedMaterials(Materials);
            // The twin needs one marking material per submesh. Materials are reassigned only when
            // the count or any entry differs, so no array is allocated on most calls; for example,
            // two materials for a three-submesh mesh is stale.
            var stale = Materials.Count != subMeshes;
            for (var m = 0; !stale && m < subMeshes; m++) stale = Materials[m] != material;
            Materials.Clear();
            if (stale)
            {
                var materials = new Material[subMeshes];
                for (var m = 0; m < subMeshes; m++) materials[m] = material;
                twin.sharedMaterials = materials;
            }
            // Copying blend-shape weights keeps the twin's shape matching the original's.
            for (var i = 0; mesh != null && i < mesh.blendShapeCount; i++)
                twin.SetBlendShapeWeight(i, original.GetBlendShapeWeight(i));
        }

        private static void DrawMesh(MeshRenderer original, Material material)
        {
            MeshFilter filter = original.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null) return;
            original.GetSharedMaterials(Materials);
            // Only submeshes that have a material are drawn: a mesh with 3 submeshes and 2
            // materials draws 2.
            var subMeshes = Mathf.Min(mesh.subMeshCount, Materials.Count);
            Materials.Clear();
            var parameters = new RenderParams(material)
            {
                layer = original.gameObject.layer,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                motionVectorMode = MotionVectorGenerationMode.ForceNoMotion,
                worldBounds = original.bounds,
            };
            Matrix4x4 matrix = original.localToWorldMatrix;
            // Graphics.RenderMesh submits a draw for the current frame only, so a still mesh is
            // marked only on frames when Draw runs.
            for (var m = 0; m < subMeshes; m++) Graphics.RenderMesh(in parameters, mesh, m, matrix);
        }
    }
}
