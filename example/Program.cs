// The start: plays the host's part. It makes a scene with a main camera, a headset and its display, loads UUVR
// and SBGVR through the chainloader, starts the display (VR starts), runs about three seconds of frames with the
// head turning, stops the display (VR stops) and exits. The console shows the BepInEx log.
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.XR;

var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
camera.transform.position = new Vector3(0f, 1.7f, -4f);

InputDevice headset = InputDevices.Connect("Example Headset", "Example", InputDeviceCharacteristics.HeadMounted | InputDeviceCharacteristics.TrackedDevice);
XRDisplaySubsystem display = new XRDisplaySubsystemDescriptor("Example Display").Create();

Chainloader.LoadPlugins(typeof(Uuvr.UuvrPlugin).Assembly, typeof(SBGVR.Plugin).Assembly);
EngineLoop.RunFrames(10);

display.Start();
for (int frame = 0; frame < 270; frame++)
{
    // The head looks around: up to 30 degrees to each side, 1.6 m above the floor.
    headset.SetFeatureValue(CommonUsages.centerEyePosition, new Vector3(0f, 1.6f, 0f));
    headset.SetFeatureValue(CommonUsages.centerEyeRotation, Quaternion.Euler(0f, 30f * Mathf.Sin(frame / 45f), 0f));
    EngineLoop.RunFrame();
}

display.Stop();
EngineLoop.RunFrames(10);
