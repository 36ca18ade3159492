// The host's part, as BepInEx and PEAK do it: load the plug-ins, load a level, spawn a camcorder, run frames.
using System;
using System.Linq;
using Evaisa.PeakThings;
using Evaisa.PeakThings.MonoBehaviours;
using PeakThingsCameraMaterialPatch;
using PeakThingsCameraMaterialPatch.Behaviour;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

Host.LoadPlugins();
Host.LoadLevel();

var rendererData = Resources.FindObjectsOfTypeAll<UniversalRendererData>()[0];
Console.WriteLine($"URP layer masks {rendererData.opaqueLayerMask:X8}/{rendererData.transparentLayerMask:X8}/{rendererData.prepassLayerMask:X8}, main camera culling mask {MainCamera.instance.cam.cullingMask:X8}");

var camcorder = Host.SpawnCamcorder();
camcorder.transform.localPosition = new Vector3(3f, 1f, 0f);
foreach (var rend in camcorder.GetComponentsInChildren<Renderer>(true))
{
    Console.WriteLine($"{camcorder.name} {rend.name}: {string.Join(", ", rend.materials.Select(m => Plugin.CleanedName(m.name)))}");
}

var cam = camcorder.GetComponent<VideoCamera>().m_camera;
var data = cam.GetComponent<UniversalAdditionalCameraData>();
Console.WriteLine($"Its camera: culling mask {cam.cullingMask:X8}, occlusion culling {cam.useOcclusionCulling}, volume mask {data.volumeLayerMask:X8}, color {data.requiresColorOption}/{data.requiresColorTexture}, depth {data.requiresDepthOption}/{data.requiresDepthTexture}, volume trigger {data.volumeTrigger.name}");
var findMeLight = camcorder.GetComponent<VideoCamera>().findMeLight;
var blips = camcorder.GetComponentsInChildren<CameraBlipsController>(true);
var baseColor = Shader.PropertyToID("_BaseColor");

void Frames(string state, int count)
{
    for (var i = 0; i < count; i++)
    {
        Engine.Frame(0.5f);
        Console.WriteLine($"{state}, t={Time.time:F1}: find-me light {(findMeLight.enabled ? "on" : "off")}, camera renders: {cam.enabled}, LEDs {string.Join(", ", blips.Select(b => $"{b.transform.parent.name} {b.RendererToLightUp.material.GetColor(baseColor)}"))}");
    }
}

Frames("On the ground", 5);
blips.First(b => b.transform.parent.name == "RecLed").gameObject.SetActive(true);
Frames("Recording", 1);
camcorder.GetComponent<Item>().itemState = ItemState.Held;
Frames("Held", 2);

var fog = OrbFogHandler.Instance.sphere.GetComponent<Renderer>().material;
fog.SetColor(baseColor, new Color(0.5f, 0.6f, 0.7f, 0.8f));
Engine.Frame(0f);
Console.WriteLine($"Live fog {fog.GetColor(baseColor)}, the camcorder's copy {camcorder.GetComponentInChildren<FogSphereCloner>().rend.material.GetColor(baseColor)}");
foreach (var quad in cam.GetComponentsInChildren<VideoCameraQuad>(true))
{
    Console.WriteLine($"{quad.name} on layer {quad.gameObject.layer} at {quad.transform.position}, {quad.distance} in front of its camera at {cam.transform.position}");
}

public static class Host
{
    public static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<PeakThings>();
        manager.AddComponent<Plugin>();
    }

    public static void LoadLevel()
    {
        var mainCamera = new GameObject("MainCamera");
        mainCamera.AddComponent<Camera>().useOcclusionCulling = false;
        var data = mainCamera.AddComponent<UniversalAdditionalCameraData>();
        data.volumeLayerMask = 1 << 7;
        data.volumeStack = new object();
        data.requiresColorOption = CameraOverrideOption.On;
        data.requiresColorTexture = true;
        data.requiresDepthOption = CameraOverrideOption.On;
        data.requiresDepthTexture = true;
        mainCamera.AddComponent<MainCamera>();
        new UniversalRendererData { opaqueLayerMask = 1, transparentLayerMask = 1, prepassLayerMask = 1 };

        Quad(mainCamera, "FogQuad", 0.5f).AddComponent<FogShaderParams>();
        var orbFog = new GameObject("OrbFogHandler");
        var sphere = Quad(orbFog, "FogSphere", 20f).AddComponent<FogSphere>();
        orbFog.AddComponent<OrbFogHandler>().sphere = sphere;
        var wind = new GameObject("RootsWind");
        Quad(wind, "WindQuad", 1f);
        wind.AddComponent<RootsWind>();
        var rain = new GameObject("RainStorm");
        Quad(rain, "RainQuad", 1.5f);
        rain.AddComponent<WindChillZone>();

        SceneManager.LoadScene("Level_0");
    }

    public static GameObject SpawnCamcorder() => UnityEngine.Object.Instantiate(PeakThings.Instance.prefabs["CamcorderItem"]);

    private static GameObject Quad(GameObject parent, string name, float distance)
    {
        var quad = new GameObject(name);
        quad.transform.SetParent(parent.transform, false);
        quad.AddComponent<CameraQuad>().distance = distance;
        quad.AddComponent<MeshRenderer>().material = new Material(Shader.Find("W/Fog")) { name = name };
        return quad;
    }
}
