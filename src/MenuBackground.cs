/*
 * While VR is running with the menu background set to Still, finds the main menu scenarios once
 * per active scene and, each frame, holds every active scenario camera at the midpoint of its two
 * markers. The list is emptied on each active scene change, so the next LateUpdate searches again.
 * LateUpdate runs after every Update in the frame.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace SBGVR
{
    internal enum MenuBackgroundMode
    {
        Moving,
        Still
    }
}

namespace SBGVR.Comfort
{
    /// <summary>
    /// The main menu camera slides back and forth between two marker transforms. Still
    /// holds it in the middle of the two markers while VR is running.
    /// </summary>
    internal sealed class MenuBackground : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<MainMenuScenario, Transform> PointA = AccessTools.FieldRefAccess<MainMenuScenario, Transform>("cameraPointA");
        private static readonly AccessTools.FieldRef<MainMenuScenario, Transform> PointB = AccessTools.FieldRefAccess<MainMenuScenario, Transform>("cameraPointB");
        private readonly List<MainMenuScenario> _scenarios = new List<MainMenuScenario>();
        /// <summary>
        /// Set even when the search finds nothing, so an empty result is not searched again every
        /// frame.
        /// </summary>
        private bool _searched;

        private void OnEnable() => SceneManager.activeSceneChanged += OnActiveSceneChanged;

        private void OnDisable() => SceneManager.activeSceneChanged -= OnActiveSceneChanged;

        // the scenarios are gone with their scene: search again in the next one
        private void OnActiveSceneChanged(Scene _, Scene next)
        {
            _scenarios.Clear();
            _searched = false;
        }

        private void LateUpdate()
        {
            if (!VrState.IsRunning || Settings.MenuBackground.Value != MenuBackgroundMode.Still)
            {
                return;
            }
            if (!_searched)
            {
                _searched = true;
                // Inactive scenarios are included; a camera not active in the hierarchy is skipped
                // below.
                _scenarios.AddRange(Object.FindObjectsByType<MainMenuScenario>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            }
            foreach (MainMenuScenario scenario in _scenarios)
            {
                // A destroyed scenario compares equal to null and is skipped.
                if (scenario == null)
                {
                    continue;
                }
                Transform camera = scenario.CameraTransform;
                Transform a = PointA(scenario);
                Transform b = PointB(scenario);
                if (camera == null || a == null || b == null || !camera.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // With a at (0,0,0) and b at (4,2,0), the camera sits at (2,1,0).
                camera.SetPositionAndRotation(Vector3.Lerp(a.position, b.position, 0.5f), Quaternion.Slerp(a.rotation, b.rotation, 0.5f));
            }
        }
    }
}
