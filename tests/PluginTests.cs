/*
 * Tests a plug-in that swaps item materials, adds optimizer components to item prefabs, widens
 * rendering layer masks, and moves the level's weather quads and LED behaviour onto the camcorder,
 * all in one loaded world. The static constructor loads the plug-ins and then the level, and keeps
 * their console output in LoadLog so tests can look for logged counts and warnings. Helpers fetch
 * prefabs and renderer materials by name and strip instance suffixes before names are compared.
 * Many tests spawn a camcorder, step frames with Engine.Frame, and then read back light, camera
 * and colour state.
 */
using System;
using System.IO;
using System.Linq;
using Evaisa.PeakThings;
using Evaisa.PeakThings.MonoBehaviours;
using PeakThingsCameraMaterialPatch.Behaviour;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakThingsCameraMaterialPatch.Tests;

/* One world, loaded once: the plug-in keeps its state in statics */
public class PluginTests
{
    /// <summary>
    /// Property IDs shared by the tests that read or write colours and textures on materials.
    /// </summary>
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int BaseTexture = Shader.PropertyToID("_BaseTexture");
    /// <summary>
    /// Console output from plug-in and level loading, searched by several tests.
    /// </summary>
    private static readonly string LoadLog;

    static PluginTests()
    {
        // The level load runs inside the capture too, so messages logged while the plug-in waits
        // for the level also reach LoadLog.
        LoadLog = Capture(() =>
        {
            Host.LoadPlugins();
            Host.LoadLevel();
        });
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter while the action runs, then puts the previous writer
    /// back and returns the text written.
    /// </summary>
    private static string Capture(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        action();
        Console.SetOut(console);
        return log.ToString();
    }

    private static GameObject Prefab(string name) => PeakThings.Instance.prefabs[name];

    /// <summary>
    /// Searches inactive children as well and takes the first renderer named exactly as the part;
    /// First throws if no renderer has that name. Renderer.materials hands back instanced copies,
    /// so their names carry " (Instance)" marks.
    /// </summary>
    private static Material[] Materials(GameObject item, string part) =>
        item.GetComponentsInChildren<Renderer>(true).First(rend => rend.name == part).materials;

    /// <summary>
    /// Strips clone and instance marks so the names can be compared with the bundle's material
    /// names.
    /// </summary>
    private static string[] Names(Material[] materials) => materials.Select(mat => Plugin.CleanedName(mat.name)).ToArray();

    /// <summary>
    /// Expected brightening: one plus how far the RGB length falls below 1, clamped at zero. For
    /// (0.3, 0.4, 0) the length is 0.5, giving 1.5; for white the length is about 1.73, giving 1.
    /// </summary>
    private static float Factor(Color color) => 1f + Math.Max(1f - new Vector3(color.r, color.g, color.b).magnitude, 0f);

    [Fact]
    public void LoadsTheBundleMaterialsWithTheGamesShaders()
    {
        Assert.Contains("Loaded 17 materials.", LoadLog);
        Assert.Equal("NewCameraViewfinder", Plugin.GetScreenMaterial.name);
        Assert.Same(Shader.Find("W/Peak_Unlit"), Plugin.GetScreenMaterial.shader);
    }

    [Fact]
    public void ReplacesTheCamcorderMaterialsAndKeepsAnUnknownOneWithAWarning()
    {
        var camcorder = Prefab("CamcorderItem");
        // Takes each part's first material name; Hand keeps HandSkin because there is no
        // replacement for it, and the warning below is logged.
        Assert.Equal(new[] { "NewCameraBody", "NewCameraViewfinder", "HandSkin" }, new[] { "Body", "Display", "Hand" }.Select(part => Names(Materials(camcorder, part))[0]));
        Assert.Contains("[Warning:PeakThingsCameraMaterialPatch] Can't find material 'HandSkin' in camera materials list. Skipping...", LoadLog);
        var camera = camcorder.GetComponent<VideoCamera>().m_camera;
        // The camcorder camera's volume trigger is expected to be its own parent transform.
        Assert.Same(camera.transform.parent, camera.GetComponent<UniversalAdditionalCameraData>().volumeTrigger);
    }

    [Fact]
    public void ReplacesTheTvMaterialsKeepingTheirTexture()
    {
        var body = Materials(Prefab("TVSet"), "Body")[0];
        Assert.Equal("NewTVBody", Plugin.CleanedName(body.name));
        Assert.NotNull(body.GetTexture(BaseTexture));
    }

    [Fact]
    public void ReplacesTheTapeMaterialsMovingTheBaseMapToTheBaseTexture()
    {
        var tape = Prefab("TapeRecording");
        var decal = Materials(tape, "Decal")[0];
        Assert.Equal("NewTapeDecal", Plugin.CleanedName(decal.name));
        Assert.NotNull(decal.GetTexture(BaseTexture));
        // This decal ends up with no base texture at all.
        Assert.False(Materials(tape, "HamisDecal")[0].HasTexture(BaseTexture));
        // The Tape renderer has two material slots, and both are replaced.
        Assert.Equal(new[] { "NewTape", "NewTape" }, Names(Materials(tape, "Tape")));
    }

    [Fact]
    public void OptimizesEveryItem()
    {
        foreach (var prefab in PeakThings.Instance.prefabs.Values)
        {
            Assert.NotNull(prefab.GetComponent<Peak.PhotonCleanupHelper>());
            Assert.Same(prefab.GetComponent<Item>(), prefab.GetComponent<ItemOptimizer>().item);
        }

        // Sorted so the check does not depend on the order of the renderers.
        var renderers = Prefab("CamcorderItem").GetComponent<Item>().addtlRenderers.Select(rend => rend.name).OrderBy(name => name);
        Assert.Equal(new[] { "Bezel", "Flash", "Frame", "Lens" }, renderers);
    }

    [Fact]
    public void EverySceneLoadAddsTheCameraLayersAndHidesPlayerGizmosFromTheMainCamera()
    {
        // Every mask is expected to gain layers 26 and 28 after the scene load, e.g. opaque 1
        // becomes 1 | 1<<26 | 1<<28. The main camera starts at -1 (all layers) and is expected to
        // lose only layer 26.
        var rendererData = new UniversalRendererData { opaqueLayerMask = 1, transparentLayerMask = 2, prepassLayerMask = 4 | 1 << 26 };
        MainCamera.instance.cam.cullingMask = -1;
        SceneManager.LoadScene("Level_1");
        Assert.Equal((1 | 1 << 26 | 1 << 28, 2 | 1 << 26 | 1 << 28, 4 | 1 << 26 | 1 << 28, ~(1 << 26)),
            (rendererData.opaqueLayerMask, rendererData.transparentLayerMask, rendererData.prepassLayerMask, MainCamera.instance.cam.cullingMask));
    }

    [Fact]
    public void WaitsForTheLevelThenPutsItsWeatherQuadsUnderTheCamcordersCamera()
    {
        // At plug-in load no fog quad existed yet, so the plug-in logged that it was waiting for
        // the level.
        Assert.Contains("Can't find any fog quad. Waiting", LoadLog);
        var camera = Prefab("CamcorderItem").GetComponent<VideoCamera>().m_camera;
        var quads = camera.GetComponentsInChildren<VideoCameraQuad>(true);
        Assert.Equal(new[] { "FogQuad(Clone)", "FogSphere(Clone)", "WindQuad(Clone)", "RainQuad(Clone)" }, quads.Select(quad => quad.name));
        // Each quad is expected on layer 26, pointed at the camcorder's camera, with its
        // CameraQuad removed.
        Assert.All(quads, quad => Assert.Equal((26, camera, null), (quad.gameObject.layer, quad.cam, quad.GetComponent<CameraQuad>())));
        // Index 1 is the fog sphere copy: its FogSphere is removed, and a cloner points at the
        // live sphere instead.
        Assert.Null(quads[1].GetComponent<FogSphere>());
        Assert.Same(OrbFogHandler.Instance.sphere, quads[1].GetComponent<FogSphereCloner>().toClone);
        Assert.NotEqual(0, camera.cullingMask & 1 << 26);
    }

    [Fact]
    public void ASpawnedCamcordersCameraTakesTheMainCamerasRenderSettings()
    {
        var camera = Host.SpawnCamcorder().GetComponent<VideoCamera>().m_camera;
        var main = MainCamera.instance.cam.GetComponent<UniversalAdditionalCameraData>();
        var data = camera.GetComponent<UniversalAdditionalCameraData>();
        Assert.Equal((main.volumeLayerMask, main.volumeStack, main.requiresColorOption, main.requiresColorTexture, main.requiresDepthOption, main.requiresDepthTexture),
            (data.volumeLayerMask, data.volumeStack, data.requiresColorOption, data.requiresColorTexture, data.requiresDepthOption, data.requiresDepthTexture));
        Assert.False(camera.useOcclusionCulling);
    }

    [Fact]
    public void TheFindMeLightBlinksWithASoundOnTheGroundAndStaysOffWhenHeld()
    {
        var camcorder = Host.SpawnCamcorder();
        // The unusual position makes the sound's log line identifiable as this camcorder's.
        camcorder.transform.localPosition = new Vector3(9f, 0f, 0f);
        var light = camcorder.GetComponent<VideoCamera>().findMeLight;
        (bool, bool) Frame(float deltaTime) => (Capture(() => Engine.Frame(deltaTime)).Contains("played at (9.00, 0.00, 0.00)"), light.enabled);

        // Frames run in sequence on the same camcorder: sound and light, then light without sound,
        // then dark, then sound and light again.
        Assert.Equal(new[] { (true, true), (false, true), (false, false), (true, true) }, new[] { Frame(0.1f), Frame(0.5f), Frame(0.6f), Frame(1f) });
        // Once held, a long frame gives neither sound nor light.
        camcorder.GetComponent<Item>().itemState = ItemState.Held;
        Assert.Equal((false, false), Frame(3f));
    }

    [Fact]
    public void TheLedsBrightenByTheirColoursFactorAndGoBack()
    {
        var camcorder = Host.SpawnCamcorder();
        var record = camcorder.GetComponentsInChildren<CameraBlipsController>(true).First(blip => blip.transform.parent.name == "RecLed");
        var led = record.RendererToLightUp.material;
        var original = led.GetColor(BaseColor);
        record.gameObject.SetActive(true);
        // Turning the record blip on multiplies its colour by Factor, and turning it off restores
        // the original.
        Assert.Equal(original * Factor(original), led.GetColor(BaseColor));
        record.gameObject.SetActive(false);
        Assert.Equal(original, led.GetColor(BaseColor));

        var item = camcorder.GetComponent<Item>();
        var lamp = camcorder.GetComponentInChildren<FindMeBlipsController>().RendererToLightUp.material;
        // A held frame gives the lamp's resting colour; a grounded frame then brightens it.
        item.itemState = ItemState.Held;
        Engine.Frame(0f);
        var lampOriginal = lamp.GetColor(BaseColor);
        item.itemState = ItemState.Ground;
        Engine.Frame(0f);
        Assert.Equal(lampOriginal * Factor(lampOriginal), lamp.GetColor(BaseColor));
    }

    [Fact]
    public void TheCamcordersCameraRendersOnlyWhileHeld()
    {
        var camcorder = Host.SpawnCamcorder();
        var camera = camcorder.GetComponent<VideoCamera>().m_camera;
        bool Renders(ItemState state)
        {
            camcorder.GetComponent<Item>().itemState = state;
            Engine.Frame(0f);
            return camera.enabled;
        }

        // The states are applied in order to one camcorder, so the camera switches off, on and off
        // again.
        Assert.Equal(new[] { false, true, false }, new[] { Renders(ItemState.Ground), Renders(ItemState.Held), Renders(ItemState.InBackpack) });
    }

    [Fact]
    public void TheQuadsFollowTheCamcordersCameraAndTheFogCopyFollowsTheLiveFog()
    {
        var camcorder = Host.SpawnCamcorder();
        camcorder.transform.localPosition = new Vector3(0f, 5f, 0f);
        var fog = OrbFogHandler.Instance.sphere.GetComponent<Renderer>().material;
        fog.SetColor(BaseColor, new Color(0.3f, 0.2f, 0.1f, 1f));
        Engine.Frame(0f);
        var camera = camcorder.GetComponent<VideoCamera>().m_camera;
        var quads = camera.GetComponentsInChildren<VideoCameraQuad>(true);
        Assert.Equal(4, quads.Length);
        // Each quad sits its own distance along world z from the camera.
        Assert.All(quads, quad => Assert.Equal(camera.transform.position + new Vector3(0f, 0f, quad.distance), quad.transform.position));
        // After one frame the copy's material colour matches the colour just set on the live fog.
        Assert.Equal(fog.GetColor(BaseColor), camcorder.GetComponentInChildren<FogSphereCloner>().rend.material.GetColor(BaseColor));
    }

    [Fact]
    public void CleanedNameStripsCloneAndInstanceMarks()
    {
        // Surrounding spaces and the "(Clone)", "(Instance)" and "(Instanced)" marks are removed,
        // while the ".2" stays.
        Assert.Equal("Mat.2", Plugin.CleanedName(" Mat.2(Clone) (Instance)(Instanced) "));
    }
}
