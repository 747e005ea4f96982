using System;
using System.Collections.Generic;
using TMPro;
using Uuvr;
using Uuvr.VrUi;
using SBGVR.Rendering;
using SBGVR.View;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SBGVR.Hud;

/// <summary>
/// Marks that a HUD element can be moved into the world - placed, in real 3D space, over the player it concerns.
/// </summary>
internal sealed class WorldMarker : MonoBehaviour
{
    /// <summary>How far below UUVR's UI render queue markers drawn on top are queued.</summary>
    private const int QueuesBeforeFloatingScreen = 10;

    private static Material _onTopMaterial;

    internal static void Initialize()
    {
        // The default canvas material is copied, so the shared default is never changed.
        _onTopMaterial = new Material(Canvas.GetDefaultCanvasMaterial()) { name = "SBGVR marker (on top)" };
        // Depth test Always lets markers draw over scene geometry.
        _onTopMaterial.SetInt(GuiZTest.Id, (int)CompareFunction.Always);
    }

    /// <summary>Whether markers may be moved into the world at all.</summary>
    internal static bool Enabled =>
        VrState.IsRunning && Settings.WorldSpaceMarkers.Value && _onTopMaterial != null;

    internal static readonly List<WorldMarker> InWorld = [];

    /// <summary>The on-top UI materials, one per render queue, shared by all markers.</summary>
    private static readonly Dictionary<int, Material> UiMaterials = [];
    private static readonly Dictionary<(Material material, int renderQueue), Material> FontMaterials = [];

    /// <summary>
    /// The copies of the materials the marker's graphics draw with, one per source material, render queue and
    /// covering mask.
    /// </summary>
    private static readonly Dictionary<(Material source, int renderQueue, int coveringMask), Material> DrawnCopies = [];

    /// <summary>The source material for each copy, so a graphic left on a copy still resolves to its own source.</summary>
    private static readonly Dictionary<Material, Material> DrawnCopySources = [];

    /// <summary>The shader names already diagnosed, so a shader that appears on every graphic logs once.</summary>
    private static readonly HashSet<string> LoggedShaders = [];

    /// <summary>Scratch list for the marker's graphics while its materials are swapped.</summary>
    private static readonly List<Graphic> AllGraphics = [];

    private static bool _loggedMaterialError;

    /// <summary>The player this marker refers to; <c>null</c> for markers that only mean one thing, like the reticle.</summary>
    internal PlayerInfo Owner { get; private set; }

    /// <summary>The point the marker is placed at: where the thing it is about is.</summary>
    internal Vector3 Position =>
        _anchor != null ? _anchor.transform.position : transform.position;

    /// <summary>Whether the marker draws on top regardless of <see cref="Settings.MarkersOnTop"/>.</summary>
    internal bool AlwaysOnTop => _alwaysOnTop;

    /// <summary>Whether the marker is placed in the world and visible - true only while it's drawn on top.</summary>
    internal bool DrawnOnTop =>
        _inWorld && _materialsSwapped && _canvas != null && _canvas.enabled && _canvasGroup.alpha > 0f;

    /// <summary>The stencil bits of the nearer markers covering this one.</summary>
    /// <seealso cref="SetCoveringMask"/>
    private int _coveringMask;

    /// <summary>Whether this is the player's aim point - a single screen-space sprite rather than a per-player marker.</summary>
    private bool _isReticle;

    /// <summary>Whether the marker draws on top whatever the setting says.</summary>
    private bool _alwaysOnTop;

    /// <summary>The last frame the marker was (re)placed - used to notice when it stops being placed.</summary>
    private int _lastPlacedFrame;

    /// <summary>The HUD canvas the marker's own was rooted on when it was brought into the world.</summary>
    private Canvas _hudCanvas;

    private Transform _rect;
    private GameObject _anchor;
    private Canvas _canvas;
    private CanvasGroup _canvasGroup;
    private Transform _hudParent;
    private int _hudSiblingIndex;
    private Vector3 _hudLocalPosition;
    private bool _hadHudParent;
    private bool _inWorld;
    private bool _materialsSwapped;
    private int _graphicCount;

    /// <summary>
    /// Makes the marker visible at <paramref name="worldPosition"/>, or puts it back where it was when
    /// <paramref name="inWorld"/> is false.
    /// </summary>
    internal static void Place(
        Component marker,
        Vector3 worldPosition,
        bool inWorld,
        PlayerInfo? owner = null,
        bool reticle = false,
        bool alwaysOnTop = false)
    {
        if (marker == null)
        {
            return;
        }

        WorldMarker? placed = marker.GetComponent<WorldMarker>();
        if (placed == null)
        {
            // A marker that was never in the world has nothing to put back, so no component is
            // added for it.
            if (!inWorld)
            {
                return;
            }

            placed = marker.gameObject.AddComponent<WorldMarker>();
        }

        placed.Owner = owner;
        placed._isReticle = reticle;
        // The reticle always draws on top.
        placed._alwaysOnTop = reticle || alwaysOnTop;
        placed.PlaceInternal(worldPosition, inWorld);
    }

    private void OnDestroy()
    {
        InWorld.Remove(this);
        if (_anchor != null)
        {
            Destroy(_anchor);
        }
    }

    /// <summary>
    /// Runs when the marker is reparented: if something other than this class moved it out of its anchor, it is
    /// no longer in the world.
    /// </summary>
    private void OnTransformParentChanged()
    {
        if (_rect == null)
        {
            return;
        }

        // MoveToWorld reparents before setting _inWorld, and MoveToHud clears _inWorld before
        // reparenting. This class's own moves therefore return here, and only outside reparenting
        // is handled.
        if (!_inWorld || (_anchor != null && _rect.parent == _anchor.transform))
        {
            return;
        }

        // Materials go back first, so a graphic taken out by something else doesn't keep drawing
        // over scene geometry.
        RestoreMaterials();
        _inWorld = false;
        InWorld.Remove(this);
    }

    private void LateUpdate()
    {
        // The HUD parent it came from is gone, so there is nowhere to put it back.
        if (_rect != null && _inWorld && _hadHudParent && _hudParent == null && _anchor != null
            && _rect.parent == _anchor.transform)
        {
            // Destroying the marker also destroys its anchor through OnDestroy.
            Destroy(gameObject);
            return;
        }

        // No call has refreshed this marker since the last frame, so put it back where it was.
        if (_inWorld && Time.frameCount - _lastPlacedFrame > 1)
        {
            MoveToHud();
        }
    }

    private void PlaceInternal(Vector3 worldPosition, bool inWorld)
    {
        if (_rect == null)
        {
            _rect = transform;
        }

        // The frame is recorded even when the marker goes back to the HUD, so LateUpdate doesn't
        // move it back a second time.
        _lastPlacedFrame = Time.frameCount;

        Camera? camera = Enabled ? VrState.ViewCamera() : null;
        if (!inWorld || camera == null)
        {
            if (_inWorld)
            {
                MoveToHud();
            }

            return;
        }

        if (!_inWorld || _rect.parent != _anchor.transform)
        {
            MoveToWorld();
        }

        // UpdateMaterials runs before PlaceAnchor because ApplySorting, called from PlaceAnchor,
        // reads _materialsSwapped.
        UpdateMaterials();
        MirrorHudVisibility();
        PlaceAnchor(camera, worldPosition);
    }

    internal void SetCoveringMask(int mask)
    {
        _coveringMask = mask;
    }

    /// <summary>
    /// Puts the visible graphics' renderers on the drawn copies of their materials for the marker's render queue
    /// and covering mask.
    /// </summary>
    internal void EnforceDrawnMaterials()
    {
        // A negative queue means the materials aren't swapped, so there is no copy to enforce.
        if (!_inWorld || !_materialsSwapped || _renderQueue < 0)
        {
            return;
        }

        GetComponentsInChildren(false, _visibleGraphics);
        foreach (Graphic graphic in _visibleGraphics)
        {
            CanvasRenderer renderer = graphic.canvasRenderer;
            if (renderer == null)
            {
                continue;
            }

            for (int index = 0; index < renderer.materialCount; index++)
            {
                Material material = renderer.GetMaterial(index);
                if (material == null)
                {
                    continue;
                }

                // The renderer's material is set only when it differs, so a renderer already on
                // the right copy is left alone.
                Material copy = DrawnCopy(material, _renderQueue, _coveringMask);
                if (copy != material)
                {
                    renderer.SetMaterial(copy, index);
                }
            }
        }

        _visibleGraphics.Clear();
    }

    private static Material DrawnCopy(Material drawn, int renderQueue, int coveringMask)
    {
        // A renderer may still hold a copy from an earlier call. Resolving it to its source keeps
        // copies from being made of copies.
        Material source = DrawnCopySources.TryGetValue(drawn, out Material known) && known != null ? known : drawn;
        if (DrawnCopies.TryGetValue((source, renderQueue, coveringMask), out Material copy) && copy != null)
        {
            return copy;
        }

        copy = new Material(source)
        {
            name = string.Format("{0} (SBGVR marker {1}/{2})", source.name, renderQueue, coveringMask)
        };
        LogDrawnCopy(source, copy);
        copy.SetInt(GuiZTest.Id, (int)CompareFunction.Always);
        // The stencil pass runs only when nearer markers cover this one and the shader has stencil
        // properties. Otherwise the copy keeps the source's stencil settings.
        if (coveringMask != 0 && copy.HasProperty("_StencilComp"))
        {
            copy.SetInt("_Stencil", 0);
            // Comparing reference 0 under the covering mask draws a pixel only where none of the
            // covering markers' bits are set. Keep with write mask 0 leaves the stencil as it was
            // for later markers.
            copy.SetInt("_StencilComp", (int)CompareFunction.Equal);
            copy.SetInt("_StencilReadMask", coveringMask);
            copy.SetInt("_StencilOp", (int)StencilOp.Keep);
            copy.SetInt("_StencilWriteMask", 0);
        }

        copy.renderQueue = renderQueue;
        DrawnCopies[(source, renderQueue, coveringMask)] = copy;
        DrawnCopySources[copy] = source;
        return copy;
    }

    private static void LogDrawnCopy(Material source, Material copy)
    {
        // Add returns false for a shader already logged. Short-circuiting means shaders are
        // recorded only while diagnostics are on.
        if (!Settings.DiagnosticsEnabled.Value || source.shader == null || !LoggedShaders.Add(source.shader.name))
        {
            return;
        }

        Plugin.Log.LogInfo("[diag] Markers on top: '" + source.shader.name + "' (" +
                           (copy.HasProperty(GuiZTest.Id) ? "declares" : "doesn't declare") + " " +
                           string.Format("{0}; depth test {1} on '{2}', ", GuiZTest.Name,
                               (CompareFunction)source.GetInt(GuiZTest.Id), source.name) +
                           string.Format("{0} on its copy before SBGVR sets it to Always).",
                               (CompareFunction)copy.GetInt(GuiZTest.Id)));
    }

    private void ApplyRenderQueue()
    {
        Material uiMaterial = UiMaterial(_renderQueue);
        foreach (KeyValuePair<Graphic, Material> pair in _originalMaterials)
        {
            if (pair.Key != null)
            {
                pair.Key.material = uiMaterial;
            }
        }

        foreach (KeyValuePair<TMP_Text, Material> pair in _originalFontMaterials)
        {
            if (pair.Key != null)
            {
                pair.Key.fontSharedMaterial = FontMaterial(pair.Value, _renderQueue);
            }
        }
    }

    private static Material UiMaterial(int renderQueue)
    {
        // A cached material that has since been destroyed is made again.
        if (UiMaterials.TryGetValue(renderQueue, out Material material) && material != null)
        {
            return material;
        }

        material = new Material(_onTopMaterial)
        {
            name = string.Format("SBGVR marker ({0})", renderQueue),
            renderQueue = renderQueue
        };
        UiMaterials[renderQueue] = material;
        return material;
    }

    private static Material FontMaterial(Material original, int renderQueue)
    {
        if (FontMaterials.TryGetValue((original, renderQueue), out Material material) && material != null)
        {
            return material;
        }

        material = new Material(original)
        {
            name = string.Format("{0} (SBGVR marker {1})", original.name, renderQueue)
        };
        // The font copy keeps the original's shader and properties. Only its depth test and queue
        // change.
        material.SetInt(GuiZTest.Id, (int)CompareFunction.Always);
        material.renderQueue = renderQueue;
        FontMaterials[(original, renderQueue)] = material;
        return material;
    }

    /// <summary>
    /// Fills <see cref="_corners"/> with the world corners of what the graphic draws - the text's bounds for a
    /// TextMeshPro text, the rect otherwise. False for a text that draws nothing.
    /// </summary>
    private bool GetDrawnCorners(Graphic graphic)
    {
        RectTransform rectTransform = graphic.rectTransform;
        if (graphic is not TMP_Text text)
        {
            rectTransform.GetWorldCorners(_corners);
            return true;
        }

        Bounds bounds = text.textBounds;
        // An empty text draws nothing, so it adds no area.
        if (bounds.size.x <= 0f || bounds.size.y <= 0f)
        {
            return false;
        }

        Vector3 min = bounds.min;
        Vector3 max = bounds.max;
        // TMP text bounds are in the rect's local space. Z is flattened to the rect's plane before
        // transforming.
        _corners[0] = rectTransform.TransformPoint(new Vector3(min.x, min.y, 0f));
        _corners[1] = rectTransform.TransformPoint(new Vector3(min.x, max.y, 0f));
        _corners[2] = rectTransform.TransformPoint(new Vector3(max.x, max.y, 0f));
        _corners[3] = rectTransform.TransformPoint(new Vector3(max.x, min.y, 0f));
        return true;
    }

    /// <summary>The region on the screen the marker's visible graphics cover, as seen from <paramref name="cameraTransform"/>.</summary>
    internal bool TryGetArea(Transform cameraTransform, out Rect area)
    {
        area = default;
        bool empty = true;
        GetComponentsInChildren(false, _visibleGraphics);
        foreach (Graphic graphic in _visibleGraphics)
        {
            if (!graphic.enabled || graphic.color.a <= 0f || !GetDrawnCorners(graphic))
            {
                continue;
            }

            foreach (Vector3 corner in _corners)
            {
                // If one corner can't be taken in, the whole area fails.
                if (!PlayerOverlap.Encapsulate(cameraTransform, corner, ref area, ref empty))
                {
                    // The scratch list is cleared on every exit so it doesn't hold graphics
                    // between calls.
                    _visibleGraphics.Clear();
                    return false;
                }
            }
        }

        _visibleGraphics.Clear();
        return !empty;
    }

    /// <summary>
    /// Moves the marker into the world - under its own anchor - and records where it came from so it can be restored.
    /// </summary>
    private void MoveToWorld()
    {
        if (_anchor == null)
        {
            CreateAnchor();
        }

        // The HUD parent is recorded only when the marker comes from outside its anchor. Otherwise
        // the anchor would be recorded as its own HUD parent.
        if (_rect.parent != _anchor.transform)
        {
            _hudParent = _rect.parent;
            _hudSiblingIndex = _rect.GetSiblingIndex();
            _hudLocalPosition = _rect.localPosition;
            _hadHudParent = _hudParent != null;
            Canvas? hudCanvas = _hudParent != null ? _hudParent.GetComponentInParent<Canvas>(true) : null;
            _hudCanvas = hudCanvas != null ? hudCanvas.rootCanvas : null;
        }

        // The anchor follows the HUD parent's scene.
        if (_hudParent != null && _anchor.scene != _hudParent.gameObject.scene)
        {
            // Unity's persistent scene is entered through DontDestroyOnLoad rather than
            // MoveGameObjectToScene.
            if (_hudParent.gameObject.scene.name == "DontDestroyOnLoad")
            {
                DontDestroyOnLoad(_anchor);
            }
            else
            {
                SceneManager.MoveGameObjectToScene(_anchor, _hudParent.gameObject.scene);
            }
        }

        _rect.SetParent(_anchor.transform, false);
        _inWorld = true;
        if (!InWorld.Contains(this))
        {
            InWorld.Add(this);
        }
    }

    /// <summary>Takes the marker out of the world and puts it back under the HUD, where it came from.</summary>
    private void MoveToHud()
    {
        RestoreMaterials();
        _inWorld = false;
        InWorld.Remove(this);
        // When the marker is no longer under its anchor, only its state is reset and it isn't
        // reparented.
        if (_anchor == null || _rect.parent != _anchor.transform)
        {
            return;
        }

        // Reparenting without keeping world values leaves the anchor's distance-based scale out of
        // the marker's own scale. The marker goes back to the position it had on the HUD.
        _rect.SetParent(_hudParent, false);
        if (_hudParent != null)
        {
            // The HUD parent may have fewer children now, so the index is clamped to the last
            // slot.
            _rect.SetSiblingIndex(Mathf.Min(_hudSiblingIndex, _hudParent.childCount - 1));
        }

        _rect.localPosition = _hudLocalPosition;
        _rect.localRotation = Quaternion.identity;
    }

    private void CreateAnchor()
    {
        // DontSave keeps the anchor out of saved scenes.
        _anchor = new GameObject("SBGVR marker (" + name + ")", typeof(RectTransform))
        {
            hideFlags = HideFlags.DontSave
        };

        _canvas = _anchor.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.WorldSpace;
        _canvas.sortingOrder = 0;

        _canvasGroup = _anchor.AddComponent<CanvasGroup>();
        // World markers don't take pointer input.
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;

        ((RectTransform)_anchor.transform).sizeDelta = Vector2.zero;
    }

    /// <summary>
    /// Sorts the anchor's canvas in front of everything while the marker draws on top, and back to the default
    /// otherwise.
    /// </summary>
    private void ApplySorting()
    {
        int sortingLayer = 0;
        int order = 0;
        if (_alwaysOnTop || _materialsSwapped)
        {
            sortingLayer = UiSorting.LastLayerId;
            // Markers drawn on top sort on the last layer near the top of the order range.
            order = 32764;
        }

        if (_canvas.sortingLayerID != sortingLayer)
        {
            _canvas.sortingLayerID = sortingLayer;
        }

        if (_canvas.sortingOrder != order)
        {
            _canvas.sortingOrder = order;
        }
    }

    /// <summary>
    /// Mirrors the HUD's visibility onto the anchor - its own canvas, and the HUD's groups along the way (a
    /// <c>CanvasGroup</c> with <c>ignoreParentGroups</c> ends the walk).
    /// </summary>
    private void MirrorHudVisibility()
    {
        bool visible = _hudParent != null && _hudParent.gameObject.activeInHierarchy;
        float alpha = 1f;
        if (visible)
        {
            // The walk continues past nested canvases. Any disabled canvas on the way hides the
            // marker, and group alphas multiply: 0.5 and 0.4 give 0.2.
            for (Transform t = _hudParent; t != null; t = t.parent)
            {
                Canvas? ancestorCanvas = t.GetComponent<Canvas>();
                if (ancestorCanvas != null && !ancestorCanvas.enabled)
                {
                    visible = false;
                    break;
                }

                CanvasGroup? group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled)
                {
                    continue;
                }

                alpha *= group.alpha;
                if (group.ignoreParentGroups)
                {
                    break;
                }
            }
        }

        // With no HUD parent the marker is hidden.
        _canvas!.enabled = visible;
        _canvasGroup!.alpha = alpha;
    }

    /// <summary>
    /// Puts the anchor at <paramref name="worldPosition"/>, facing the camera, and works out the marker's scale
    /// and size so the canvas's projection reproduces the HUD's screen rectangles.
    /// </summary>
    /// <seealso cref="Settings.MarkerScale"/>
    private void PlaceAnchor(Camera camera, Vector3 worldPosition)
    {
        Transform cameraTransform = camera.transform;
        Vector3 toTarget = worldPosition - cameraTransform.position;
        float distance = toTarget.magnitude;
        // A target at the camera has no direction to face, so the anchor is left where it is.
        if (distance < 0.0001f)
        {
            return;
        }

        Vector3 direction = toTarget / distance;
        // Clamping only the distance keeps the direction, so the marker stays on the same line of
        // sight. It also stays between the clip planes: with a near plane of 0.01 it is never
        // closer than 0.02.
        distance = Mathf.Clamp(distance, camera!.nearClipPlane * 2f, camera.farClipPlane * 0.9f);

        _anchor!.layer = LayerHelper.GetVrUiLayer();
        ApplySorting();
        _anchor.transform.SetPositionAndRotation(
            cameraTransform.position + direction * distance,
            Quaternion.LookRotation(direction, cameraTransform.up));
        float metresPerHudUnit = MetresPerHudUnitAtOneMetre();
        // Scale grows linearly with distance, so the marker keeps the same angular size. With
        // 0.0009375 m per unit and HudScale 1, at 10 m the scale is 0.009375, and a 100-unit icon
        // spans 0.94 m, the same angle as 0.094 m at 1 m.
        _anchor.transform.localScale = Vector3.one * (metresPerHudUnit * distance * RailgunScopeZoom.HudScale);
        ((RectTransform)_anchor.transform).sizeDelta = _isReticle && _hudCanvas != null
            ? ((RectTransform)_hudCanvas.transform).rect.size
            : Vector2.zero;
        // The marker sits on the anchor's origin. For the reticle, the anchor takes the HUD
        // canvas's size so the reticle keeps its own layout.
        _rect!.localPosition = Vector3.zero;
        _rect.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// How many metres one unit of the HUD's canvases is from one metre away, as the canvas camera sees it.
    /// </summary>
    private float MetresPerHudUnitAtOneMetre()
    {
        ModConfiguration cfg = ModConfiguration.Instance;
        // The projection's height at one metre.
        float height = 1.8f * cfg.VrUiScale.Value;
        // The UI's z offset may be negative or zero, so its magnitude is used, floored at 0.1.
        float distance = Mathf.Max(0.1f, Mathf.Abs(cfg.VrUiPosition.Value.z));
        Canvas? hudCanvas = _hudCanvas != null ? _hudCanvas : GameplayScreenspaceUiCanvas.Canvas;
        float canvasScale = hudCanvas != null ? hudCanvas.scaleFactor : 1f;
        // The reticle keeps its own layout's size.
        float userScale = _isReticle ? 1f : Settings.MarkerScale.Value;
        // Worked example: VrUiScale 1, UI distance 1, canvas scaleFactor 1, a 1920-pixel-wide
        // screen and MarkerScale 1 give 1.8 / 1920 = 0.0009375 m per HUD unit. Max(1, …) keeps a
        // zero screen width from dividing by zero.
        return canvasScale * height / Mathf.Max(1, Screen.width) / distance * userScale;
    }

    /// <summary>
    /// Swaps the marker's graphics onto the on-top materials when <see cref="Settings.MarkersOnTop"/> is on or the
    /// marker always draws on top, and restores them otherwise.
    /// </summary>
    private void UpdateMaterials()
    {
        if (!Settings.MarkersOnTop.Value && !_alwaysOnTop)
        {
            RestoreMaterials();
            return;
        }

        GetComponentsInChildren(true, AllGraphics);
        // Only the count is compared. An unchanged count keeps the current swap.
        if (_materialsSwapped && AllGraphics.Count == _graphicCount)
        {
            AllGraphics.Clear();
            return;
        }

        // Either the first frame, or the graphic set changed: put the originals back and swap again.
        RestoreMaterials();

        _graphicCount = AllGraphics.Count;

        foreach (Graphic graphic in AllGraphics)
        {
            // A submesh's material is the parent text's.
            if (graphic is TMP_SubMeshUI)
            {
                continue;
            }

            try
            {
                if (graphic is TMP_Text text)
                {
                    Material original = text.fontSharedMaterial;
                    if (original != null)
                    {
                        _originalFontMaterials.Add(new KeyValuePair<TMP_Text, Material>(text, original));
                    }

                    continue;
                }

                Material material = graphic.material;
                // Graphics whose material uses another shader keep their own material. Only the
                // default canvas shader is replaced.
                if (material != null && material.shader != _onTopMaterial.shader)
                {
                    continue;
                }

                _originalMaterials.Add(new KeyValuePair<Graphic, Material>(graphic, material));
            }
            catch (Exception e)
            {
                // The flag is static, so one warning covers all markers for the whole session.
                if (_loggedMaterialError)
                {
                    continue;
                }

                _loggedMaterialError = true;
                Plugin.Log.LogWarning("World-space markers: left '" + graphic.name + "' (" + graphic.GetType().Name +
                                      ") on its own material: " + e.GetBaseException().Message +
                                      " (logged once).");
            }
        }

        AllGraphics.Clear();
        _materialsSwapped = true;

        // The queue is set only after the swap, so ApplyRenderQueue sees the new originals.
        // TopRenderQueue never goes below 3001, so 5000 gives 4990 and 3005 gives 3001.
        _renderQueue = TopRenderQueue;
        ApplyRenderQueue();
    }

    /// <summary>The render queue markers drawn on top use, just below UUVR's UI render queue.</summary>
    internal static int TopRenderQueue =>
        Mathf.Max(
            3001,
            ModConfiguration.Instance.VrUiRenderQueue.Value - QueuesBeforeFloatingScreen);

    private void RestoreMaterials()
    {
        foreach (KeyValuePair<Graphic, Material> pair in _originalMaterials)
        {
            if (pair.Key != null)
            {
                pair.Key.material = pair.Value;
            }
        }

        foreach (KeyValuePair<TMP_Text, Material> pair in _originalFontMaterials)
        {
            if (pair.Key != null)
            {
                pair.Key.fontSharedMaterial = pair.Value;
            }
        }

        // The lists are emptied so the next swap records fresh originals.
        _originalMaterials.Clear();
        _originalFontMaterials.Clear();
        _materialsSwapped = false;
        // Forces a fresh swap next time UpdateMaterials runs.
        _graphicCount = 0;
        // -1 marks the materials as not swapped.
        _renderQueue = -1;
    }

    /// <summary>
    /// The queue the marker draws in while its materials are swapped, or -1 when they aren't.
    /// </summary>
    private int _renderQueue = -1;

    /// <summary>The graphics' original UI materials, put back when the marker leaves the world.</summary>
    private readonly List<KeyValuePair<Graphic, Material>> _originalMaterials = [];

    /// <summary>Same, for TMP texts, whose font materials are swapped instead.</summary>
    private readonly List<KeyValuePair<TMP_Text, Material>> _originalFontMaterials = [];

    private readonly List<Graphic> _visibleGraphics = [];
    private readonly Vector3[] _corners = new Vector3[4];
}
