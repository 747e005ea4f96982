/*
 * Checks how HUD markers follow their targets while VR runs. Helpers build a screen-space HUD
 * canvas, UI children under it, simple player objects whose body mesh sits at Eye height, and
 * lock-on targets. Starting VR reparents markers onto world-space canvases, and the tests read
 * that through InWorld, through the WorldMarker component's Owner and Position, and through the
 * material the canvas renderer draws with (stencil, z-test, render queue). Stopping VR or losing
 * the target must put each marker back under its original parent. Tests stop VR in a finally, and
 * the one that changes the VR UI scale and position restores both.
 */
using System.Linq;
using Mirror;
using SBGVR.Hud;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.RenderMode;

namespace SBGVR.Tests;

/// <summary>
/// Runs serially with the other "Game" tests, which share the static Host and Settings.
/// </summary>
[Collection("Game")]
public class MarkerTests
{
    /// <summary>
    /// An eye 1.7 m above the origin and a point 10 m straight ahead of it along +Z; markers are
    /// placed relative to these two points.
    /// </summary>
    private static readonly Vector3 Eye = new Vector3(0f, 1.7f, 0f), Ahead = Eye + Vector3.forward * 10f;

    private static Canvas Hud(RenderMode mode = ScreenSpaceOverlay)
    {
        var canvas = new GameObject("HUD", typeof(RectTransform)).AddComponent<Canvas>();
        canvas.renderMode = mode;
        return canvas;
    }

    /// <summary>
    /// Makes a RectTransform child of parent and returns its T, reusing one already on the object;
    /// image adds an Image first so that Drawn can read the material the child renders with.
    /// </summary>
    private static T Ui<T>(Component parent, string name, bool image = false) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        if (image) go.AddComponent<Image>();
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>
    /// The manager creates the icon at the world position at; the Image is added so the icon's
    /// drawn material can be read.
    /// </summary>
    private static WorldspaceIconUi Icon(WorldspaceIconManager manager, Vector3 at, Transform parent = null)
    {
        WorldspaceIconUi icon = manager.AddIcon(parent, null, at);
        icon.gameObject.AddComponent<Image>();
        return icon;
    }

    /// <summary>
    /// A player at (x, 0, z) with a body child offset by Eye, so its 1 m mesh box is centred 1.7 m
    /// up. skinned picks a SkinnedMeshRenderer with explicit bounds; otherwise the body gets a
    /// MeshFilter and a MeshRenderer with a material.
    /// </summary>
    private static PlayerInfo Player(float x, float z, bool local = false, bool skinned = true)
    {
        var player = new GameObject("Player", typeof(NetworkIdentity), typeof(PlayerInfo));
        player.GetComponent<NetworkIdentity>().isLocalPlayer = local;
        player.transform.position = new Vector3(x, 0f, z);
        var body = new GameObject("Body");
        body.transform.SetParent(player.transform, false);
        body.transform.localPosition = Eye;
        var mesh = new Mesh { vertices = new[] { -Vector3.one * 0.5f, Vector3.one * 0.5f } };
        if (skinned)
        {
            var renderer = body.AddComponent<SkinnedMeshRenderer>();
            (renderer.sharedMesh, renderer.localBounds) = (mesh, mesh.bounds);
        }
        else
            (body.AddComponent<MeshFilter>().sharedMesh, body.AddComponent<MeshRenderer>().sharedMaterial) = (mesh, new Material(Shader.Find("Lit")));
        return player.GetComponent<PlayerInfo>();
    }

    /// <summary>
    /// The target keeps its world position at when it is parented, so parenting it under a player
    /// lets a test check the marker's owner without moving the target.
    /// </summary>
    private static LockOnTargetUi LockOn(Component hud, Transform parent, Vector3 at)
    {
        var lockOn = Ui<LockOnTargetUi>(hud, "LockOn");
        lockOn.Container.gameObject.AddComponent<Image>();
        var target = new GameObject("Target", typeof(LockOnTarget));
        target.transform.position = at;
        target.transform.SetParent(parent, true);
        lockOn.SetTarget(target.GetComponent<LockOnTarget>());
        return lockOn;
    }

    /// <summary>
    /// True only when the component's direct parent carries a world-space canvas; a parent with no
    /// canvas gives null, which compares false.
    /// </summary>
    private static bool InWorld(Component c) => c.transform.parent.GetComponent<Canvas>()?.renderMode == WorldSpace;

    private static WorldMarker Marker(Component c) => c.GetComponent<WorldMarker>();

    /// <summary>
    /// Reads the material the canvas renderer actually draws with, rather than the Image's own
    /// material property.
    /// </summary>
    private static Material Drawn(Component c) => c.GetComponent<Image>().canvasRenderer.GetMaterial(0);

    /// <summary>
    /// A material that compares the stencil for equality is masked by the bits in its read mask;
    /// any other comparison counts as 0, meaning no masking.
    /// </summary>
    private static int StencilMask(Component c)
    {
        Material drawn = Drawn(c);
        return drawn.GetInt("_StencilComp") == (int)CompareFunction.Equal ? drawn.GetInt("_StencilReadMask") : 0;
    }

    [Fact]
    public void IconHangsAtItsTargetAndGoesBackWhenNoLongerLaidOut()
    {
        Host.Start();
        Canvas hud = Hud();
        hud.scaleFactor = 2f;
        Settings.MarkerScale.Value = 2f;
        var manager = Ui<WorldspaceIconManager>(hud, "Icons");
        // Eye + (6, 0, 8) is 10 m from the eye, which is the 10 m in the scale below.
        var target = Eye + new Vector3(6f, 0f, 8f);
        WorldspaceIconUi icon = Icon(manager, target);
        var ui = Uuvr.ModConfiguration.Instance;
        (ui.VrUiScale.Value, ui.VrUiPosition.Value) = (1.5f, new Vector3(0f, 0f, -2f));
        Host.StartVr();
        try
        {
            // In VR the icon hangs under an anchor that sits on its target and faces along the
            // line from the eye to it.
            Transform anchor = icon.transform.parent;
            Assert.True(InWorld(icon));
            Assert.True(Vector3.Distance(target, anchor.position) < 1e-4f);
            Assert.True(Vector3.Angle(anchor.forward, target - Eye) < 0.1f);
            // 2 (canvas scale) x 1.8 m x 1.5 (VrUiScale) / 1920 px / 2 m (|VrUiPosition.z|) x 2 (MarkerScale) x 10 m
            Assert.Equal(0.028125f, anchor.localScale.x, 5);
            // Depth testing is set to always and the render queue to 4990, so the icon is drawn
            // regardless of scenery depth.
            Assert.Equal((int)CompareFunction.Always, Drawn(icon).GetInt("unity_GUIZTestMode"));
            Assert.Equal(4990, Drawn(icon).renderQueue);

            // Disabling the icon takes it out of the layout; two frames later it is back under the
            // manager with the default canvas material.
            icon.enabled = false;
            EngineLoop.RunFrames(2);
            Assert.Same(manager.transform, icon.transform.parent);
            Assert.Same(Canvas.GetDefaultCanvasMaterial(), Drawn(icon));
        }
        finally
        {
            Host.StopVr();
            (ui.VrUiScale.Value, ui.VrUiPosition.Value) = (1f, Vector3.forward);
        }
    }

    [Fact]
    public void TeammateIconNameTagAndReticleHaveOwnersAndGoBackWhenVrStops()
    {
        Host.Start();
        Canvas hud = Hud();
        var manager = Ui<WorldspaceIconManager>(hud, "Icons");
        PlayerInfo mate = Player(0f, 10f);
        WorldspaceIconUi teammate = manager.AddTeammateIcon(mate), other = Icon(manager, default, mate.transform);
        var tag = Ui<NameTagUi>(hud, "Tag");
        tag.Initialize(null, mate, "Mate");
        // A tag near the player that doesn't name them.
        var sign = Ui<NameTagUi>(hud, "Sign");
        sign.Initialize(mate.transform, mate, "Sign");
        HarmonyLib.AccessTools.Field(typeof(NameTagUi), "nameTagIsPlayer").SetValue(sign, false);
        var reticle = Ui<TargetReticleUi>(hud, "Reticle");
        var thing = new GameObject("Thing").transform;
        thing.position = new Vector3(1f, 1f, 5f);
        reticle.SetInteractable(thing);
        // The reticle's visibility controller and its interact prompt move into the world
        // separately, and each marks the interactable's position.
        Component[] parts = { reticle.ReticleVisibilityController, reticle.InteractButtonPrompt };
        Host.StartVr();
        try
        {
            Assert.All(parts.Concat(new Component[] { teammate, other, tag }), c => Assert.True(InWorld(c), c.name));
            // The teammate icon and the name tag belong to the mate; the plain icon parented under
            // the mate and the sign tag have no owner.
            Assert.Equal(new[] { mate, null, mate, null }, new Component[] { teammate, other, tag, sign }.Select(c => Marker(c).Owner));
            // The teammate icon hangs 2.2 m above the mate's feet at (0, 0, 10).
            Assert.Equal(new Vector3(0f, 2.2f, 10f), Marker(teammate).Position);
            Assert.All(parts, c => Assert.Equal(thing.position, Marker(c).Position));

            // Stopping VR returns every marker to its old parent, with the icons back in the
            // manager's first two child slots in their original order.
            Host.StopVr();
            Assert.Equal(new[] { teammate.transform, other.transform }, Enumerable.Range(0, 2).Select(manager.transform.GetChild));
            Assert.Same(hud.transform, tag.transform.parent);
            Assert.All(parts, c => Assert.Same(reticle.transform, c.transform.parent));
        }
        finally { Host.StopVr(); }
    }

    [Fact]
    public void IconsAreDrawnInTheWorldUpToMarkerViewAngle()
    {
        Host.Start();
        var manager = Ui<WorldspaceIconManager>(Hud(), "Icons");
        // A point 10 m from the eye, turned the given degrees about the vertical from straight
        // ahead.
        Vector3 At(float degrees) => Eye + Quaternion.Euler(0f, degrees, 0f) * Vector3.forward * 10f;
        WorldspaceIconUi inside = Icon(manager, At(60f)), outside = Icon(manager, At(-80f));
        Host.StartVr();
        try
        {
            // At 60° off forward the icon is drawn in the world; at 80° it counts as offscreen and
            // stays on the HUD canvas, so the cut-off lies between the two.
            Assert.False(inside.IsOffscreen);
            Assert.True(InWorld(inside));
            Assert.True(outside.IsOffscreen);
            Assert.False(InWorld(outside));

            // Turning world-space markers off sends even the 60° icon back offscreen on the next
            // frame.
            Settings.WorldSpaceMarkers.Value = false;
            EngineLoop.RunFrames(1);
            Assert.True(inside.IsOffscreen);
            Assert.False(InWorld(inside));
        }
        finally { Host.StopVr(); }
    }

    [Fact]
    public void LockOnAirhornTimerAndPopupAreInTheWorldWhileTheyHaveATarget()
    {
        Host.Start();
        // With MarkersOnTop off, the airhorn keeps the default canvas material, yet the lock-on
        // container is still drawn in queue 4990.
        Settings.MarkersOnTop.Value = false;
        Canvas hud = Hud();
        PlayerInfo player = Player(0f, 10f);
        LockOnTargetUi lockOn = LockOn(hud, player.transform, player.transform.position);
        var airhorn = Ui<AirhornTargetIndicator>(hud, "Airhorn", image: true);
        airhorn.SetTarget(player.transform, Vector3.up);
        var timer = Ui<JumboBurgerGiantFormTimerUi>(hud, "Timer");
        timer.Initialize(player);
        var popup = Ui<TextPopupUi>(hud, "Popup");
        popup.Initialize(player.transform, Vector3.up, 10f);
        Component[] markers = { lockOn.Container, airhorn, timer, popup };
        Host.StartVr();
        try
        {
            // All four markers move into the world, owned by the player they point at.
            Assert.All(markers, m => Assert.True(InWorld(m) && Marker(m).Owner == player, m.name));
            // The airhorn sits at the player's position plus its Vector3.up offset, (0, 1, 10);
            // the timer sits at (0, 4, 10).
            Assert.Equal(new Vector3(0f, 1f, 10f), Marker(airhorn).Position);
            Assert.Equal(new Vector3(0f, 4f, 10f), Marker(timer).Position);
            Assert.Equal(4990, Drawn(lockOn.Container).renderQueue);
            Assert.Same(Canvas.GetDefaultCanvasMaterial(), Drawn(airhorn));

            player.GetComponentInChildren<LockOnTarget>().enabled = false; // still its target, no longer visible
            // Losing the target, whether through a disabled lock-on target or through a null
            // target for the other three, takes each marker out of the world within one frame, and
            // the lock-on container returns under the lock-on UI.
            airhorn.SetTarget(null, Vector3.zero);
            timer.Initialize(null);
            popup.Initialize(null, Vector3.zero, 10f);
            EngineLoop.RunFrames(1);
            Assert.All(markers, m => Assert.False(InWorld(m), m.name));
            Assert.Same(lockOn.transform, lockOn.Container.parent);
        }
        finally { Host.StopVr(); }
    }

    /// <summary>
    /// Finds the one other skinned renderer sharing the player's body mesh, searching all loaded
    /// objects including disabled ones; Single fails the test when there is none or more than one.
    /// </summary>
    private static SkinnedMeshRenderer Twin(PlayerInfo player)
    {
        var body = player.GetComponentInChildren<SkinnedMeshRenderer>();
        return Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>().Single(r => r != body && r.sharedMesh == body.sharedMesh);
    }

    [Fact]
    public void NearerPlayersCoverMarkersButNotTheirOwnNorThoseOnTop()
    {
        Host.Start();
        Settings.PlayersCoverMarkers.Value = true;
        Canvas hud = Hud();
        WorldspaceIconUi icon = Icon(Ui<WorldspaceIconManager>(hud, "Icons"), Ahead);
        // The local near player at z = 4 and the unskinned far player at (0.3, 6) stand between
        // the eye and the icon 10 m ahead. The player at z = 15 stands behind the icon, and the
        // one at (5, 6) is off to the side.
        PlayerInfo near = Player(0f, 4f, local: true), far = Player(0.3f, 6f, skinned: false);
        Player(0f, 15f);
        Player(5f, 6f);
        var tag = Ui<NameTagUi>(hud, "Tag", image: true);
        var post = new GameObject("Post").transform;
        // The name tag sits on a post 2.5 m below the icon's point and belongs to the near player.
        post.position = Ahead - new Vector3(0f, 2.5f, 0f);
        tag.Initialize(post, near, "Near");
        LockOnTargetUi lockOn = LockOn(hud, null, Ahead);
        Host.StartVr();
        try
        {
            // Stencil bit 1 comes from the near player's twin and bit 2 from the far player's
            // draw. The icon reads both (3), the tag leaves out its own owner's bit (2), and the
            // lock-on reads none.
            Assert.Equal(3, StencilMask(icon));
            Assert.Equal(2, StencilMask(tag));
            Assert.Equal(0, StencilMask(lockOn.Container));
            // The twin copies the near player's skinned body and writes stencil value 1 with a
            // colour mask of 0, so it marks the stencil without drawing any colour.
            SkinnedMeshRenderer twin = Twin(near);
            Assert.True(twin.enabled);
            Assert.Equal(1, twin.sharedMaterial.GetInt("_Stencil"));
            Assert.Equal(0, twin.sharedMaterial.GetInt("_ColorMask"));
            // The far player has no skinned renderer, so its mesh is drawn through one RenderMesh
            // call that writes stencil value 2; this is the only such call.
            Graphics.MeshDraw draw = Assert.Single(Graphics.renderMeshCalls);
            Assert.Same(far.GetComponentInChildren<MeshFilter>().sharedMesh, draw.mesh);
            Assert.Equal(2, draw.parameters.material.GetInt("_Stencil"));

            // With the setting off, the icon is unmasked and the twin is disabled on the next
            // frame.
            Settings.PlayersCoverMarkers.Value = false;
            EngineLoop.RunFrames(1);
            Assert.Equal(0, StencilMask(icon));
            Assert.False(twin.enabled);

            // Destroying the near player destroys its twin within two frames, and Unity's ==
            // reports a destroyed object as null.
            Object.Destroy(near.gameObject);
            EngineLoop.RunFrames(2);
            Assert.True(twin == null);
        }
        finally { Host.StopVr(); }
    }

    /// <summary>
    /// A list on a canvas of the given mode: a Mask with its own Image, hidden unless showGraphic,
    /// with one Image item under it. A null camera leaves a screen-space-camera canvas without a
    /// camera.
    /// </summary>
    private static Mask ListMask(RenderMode mode, bool showGraphic = false, Camera camera = null)
    {
        Canvas menu = Hud(mode);
        menu.worldCamera = camera;
        var mask = Ui<Mask>(menu, "List", image: true);
        mask.showMaskGraphic = showGraphic;
        Ui<Image>(mask, "Item");
        return mask;
    }

    [Fact]
    public void ClipOnlyMasksOnScreenSpaceMenusClipByRectangleWhileVrRuns()
    {
        Host.Start();
        // These masks are replaced while VR runs: the one on an overlay canvas and the one on a
        // camera canvas with no camera, both with the mask graphic hidden.
        Mask overlay = ListMask(ScreenSpaceOverlay), noCamera = ListMask(ScreenSpaceCamera);
        // These are kept: a world-space list, a list whose mask graphic shows, and a list on a
        // camera canvas that has a camera.
        Mask[] kept = { ListMask(WorldSpace), ListMask(ScreenSpaceOverlay, showGraphic: true), ListMask(ScreenSpaceCamera, camera: Host.Camera) };
        // Created inactive and switched on only after VR starts, to cover masks that appear later.
        Mask later = ListMask(ScreenSpaceOverlay);
        later.gameObject.SetActive(false);
        Host.StartVr();
        try
        {
            later.gameObject.SetActive(true);
            EngineLoop.RunFrames(1);
            foreach (Mask mask in new[] { overlay, noCamera, later })
            {
                Assert.False(mask.enabled);
                // Each replaced mask is switched off and its item is clipped by rectangle instead;
                // the kept masks stay on and get no RectMask2D.
                Assert.True(mask.transform.GetChild(0).GetComponent<Image>().canvasRenderer.hasRectClipping);
            }
            Assert.All(kept, m => Assert.True(m.enabled && m.GetComponent<RectMask2D>() == null));

            // later is switched on and then off by hand while VR runs. After VR stops it stays off
            // with no RectMask2D, while the other replaced masks are switched back on.
            later.enabled = true;
            later.enabled = false;
            Host.StopVr();
            Assert.All(new[] { overlay, noCamera }, m => Assert.True(m.enabled && m.GetComponent<RectMask2D>() == null));
            Assert.False(later.enabled);
            Assert.Null(later.GetComponent<RectMask2D>());
        }
        finally { Host.StopVr(); }
    }
}
