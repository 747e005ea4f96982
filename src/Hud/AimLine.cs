/*
 * Draws a two-point world-space line from the local player's right-hand equipment to
 * WorldReticles.AimPoint, and hides it whenever VR isn't running, the AimLine setting is off, no
 * aim reticle is showing, there is no local player, or there is no view camera. Awake builds the
 * renderer on a hidden, persistent object and registers itself with AfterGameLayout, which then
 * calls Draw. LateUpdate calls Draw only while that registration isn't in place. OnDestroy
 * unregisters and frees what Awake made.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SBGVR.Hud
{
    /// <summary>
    /// The aim line: a line from the gun's muzzle to where it's pointed, drawn every frame while a
    /// crosshair that depends on aiming is up.
    /// </summary>
    [DefaultExecutionOrder(30001)]
    internal sealed class AimLine : MonoBehaviour
    {
        /// <summary>
        /// The line's width, in metres, per metre from the eye: at a metre from the eye it's 1.8 mm wide.
        /// </summary>
        private const float WidthPerMetre = 0.0018f;

        private LineRenderer _line;

        private void Awake()
        {
            var go = new GameObject("SBGVR Aim Line")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            DontDestroyOnLoad(go);
            _line = go.AddComponent<LineRenderer>();

            _line.useWorldSpace = true;
            _line.positionCount = 2;
            // View alignment turns the strip's width toward the camera, so it reads as a flat
            // stroke from any angle.
            _line.alignment = LineAlignment.View;
            _line.numCapVertices = 2;
            _line.shadowCastingMode = ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.lightProbeUsage = LightProbeUsage.Off;
            _line.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _line.allowOcclusionWhenDynamic = false;
            _line.startColor = Color.white;
            _line.endColor = Color.white;
            var material = new Material(Canvas.GetDefaultCanvasMaterial())
            {
                name = "SBGVR aim line",
                color = Color.white,
                renderQueue = (int)RenderQueue.Transparent,
            };
            // Sets the canvas material's depth comparison to LessEqual, so the line is
            // depth-tested against the scene rather than drawn over it.
            material.SetInt(Rendering.GuiZTest.Id, (int)CompareFunction.LessEqual);
            _line.sharedMaterial = material;
            // Stays hidden until Draw finds everything it needs.
            _line.enabled = false;
            AfterGameLayout.Line = this;
        }

        private void OnDestroy()
        {
            // Clears the registration only if it still points here, so a newer instance stays
            // registered.
            if (AfterGameLayout.Line == this)
            {
                AfterGameLayout.Line = null;
            }

            if (_line != null)
            {
                Destroy(_line.sharedMaterial);
                Destroy(_line.gameObject);
            }
        }

        // AfterGameLayout calls Draw after the game's own layout pass; LateUpdate is the fallback for when that
        // couldn't be wired up.
        private void LateUpdate()
        {
            if (!AfterGameLayout.Registered)
            {
                Draw();
            }
        }

        internal void Draw()
        {
            Vector3 start = Vector3.zero;
            // TryGetStart runs only when the other conditions hold; otherwise start stays zero and
            // goes unused.
            bool shown = VrState.IsRunning && Settings.AimLine.Value && WorldReticles.AimShowing
                && TryGetStart(out start);
            Camera eye = shown ? VrState.ViewCamera() : null;
            if (eye == null)
            {
                _line.enabled = false;
                return;
            }

            Vector3 end = WorldReticles.AimPoint;
            Vector3 eyePosition = eye.transform.position;
            _line.SetPosition(0, start);
            _line.SetPosition(1, end);
            // Width grows with distance from the eye, so the line keeps a steady apparent width.
            // With HudScale 1, a start 0.5 m away gets 0.9 mm and an end 20 m away gets 36 mm.
            float widthPerDistance = WidthPerMetre * View.RailgunScopeZoom.HudScale;
            _line.startWidth = widthPerDistance * Vector3.Distance(eyePosition, start);
            _line.endWidth = widthPerDistance * Vector3.Distance(eyePosition, end);
            _line.enabled = true;
        }

        private static bool TryGetStart(out Vector3 start)
        {
            start = default;
            PlayerInfo player = GameManager.LocalPlayerInfo;
            if (player == null)
            {
                return false;
            }

            EquipmentSwitcher hand = player.RightHandEquipmentSwitcher;
            // Without right-hand equipment, the line starts one metre above the player's origin.
            start = hand != null ? hand.transform.position : player.transform.position + Vector3.up;
            return true;
        }
    }
}
