/*
 * Loads replacement materials from a bundle and applies them to PeakThings prefabs (camcorder, TV
 * set, tape). It also gives the camcorder's video camera its own copies of the scene's fog,
 * fog-sphere, wind and rain screen quads. Awake registers LoadCameraFixMaterials as the bundle
 * callback. That callback fills the shared material dictionary, then runs PatchPeakThingsItems at
 * once or on each later bundle load. Each scene load runs UpdateLayers: it adds layers 28 and 26
 * to every URP renderer data, retries the patch and quad setup, and keeps layer 26 off the main
 * camera. Static flags make the work one-shot: _initialized gates material replacement, and four
 * flags gate quad cloning, so later calls become no-ops.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using PEAKLib.Core;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;
using System.Linq;
using Evaisa.PeakThings.MonoBehaviours;
using Evaisa.PeakThings;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Peak;
using pworld.Scripts.Extensions;
using PeakThingsCameraMaterialPatch.Behaviour;
using PeakThingsCameraMaterialPatch.Patchers;

namespace PeakThingsCameraMaterialPatch;

[BepInDependency("com.github.PEAKModding.PEAKLib.Core", DependencyFlags.HardDependency)]
[BepInDependency("evaisa.PeakThings", DependencyFlags.HardDependency)]
[BepInAutoPlugin]
public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned from the instance Logger in Awake; until then it is null, so the static members
    /// that log depend on Awake having run first.
    /// </summary>
    internal new static ManualLogSource Log { get; private set; } = null!;

    /// <summary>
    /// Keys are prefab material names as returned by CleanedName; values are bundle templates that
    /// are instantiated per renderer slot rather than shared. It is filled by
    /// LoadCameraFixMaterials with Dictionary.Add, which throws on a key that is already present.
    /// </summary>
    private static Dictionary<string, Material> _newCameraMaterialList = new();

    /// <summary>
    /// Set only at the end of ReplaceCameraMaterials, so PatchPeakThingsItems does its work once
    /// even though it runs on every scene load and every later bundle load.
    /// </summary>
    private static bool _initialized = false;

    /// <summary>
    /// Shader property names are hashed to IDs once, so the Get/Set calls below avoid string
    /// lookups.
    /// </summary>
    private static readonly int BaseTexture = Shader.PropertyToID("_BaseTexture");
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int Tint = Shader.PropertyToID("_Tint");
    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");

    /// <summary>
    /// Each flag becomes true only after its quad has been cloned onto the camcorder prefab's
    /// camera; until then the matching Initialize method retries on every call.
    /// </summary>
    private static bool _fogQuadInitialized = false;
    private static bool _windStormInitialized = false;
    private static bool _rainStormInitialized = false;
    private static bool _fogSphereInitialized = false;

    /// <summary>
    /// Returns the shared template, not an instance; throws KeyNotFoundException if read before the
    /// bundle callback has filled the dictionary.
    /// </summary>
    public static Material GetScreenMaterial => _newCameraMaterialList["_ScreenMat"];

    private void Awake()
    {
        Log = Logger;

        // Everything that reads _newCameraMaterialList relies on LoadCameraFixMaterials having run
        // as this callback.
        BundleLoader.LoadBundleWithName(this, "camerafix.peakbundle", LoadCameraFixMaterials);

        var harmony = new HarmonyLib.Harmony(Id);
        // Only the patches declared on CameraPatcher are applied, not every patch class in the
        // assembly.
        harmony.PatchAll(typeof(CameraPatcher));

        // Stays subscribed for the plugin's lifetime; the load mode is ignored, so additive loads
        // trigger the same work.
        SceneManager.sceneLoaded += UpdateLayers;
        Log.LogInfo($"Plugin {Name} is loaded!");
    }

    /// <summary>
    /// Runs on every scene load. It makes URP draw layers 28 and 26, retries the one-shot setup
    /// steps, and hides layer 26 from the main camera.
    /// </summary>
    private void UpdateLayers(Scene scene, LoadSceneMode mode)
    {
        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene, so renderer
        // data assets themselves get their masks changed.
        var all = Resources.FindObjectsOfTypeAll<UniversalRendererData>();
        foreach (var urd in all)
        {
            // All three masks (opaque, transparent, prepass) get bit 28 so objects on that layer
            // appear in every pass, including depth prepass; the checks just skip the write when
            // the bit is already set.
            if ((urd.opaqueLayerMask & /* CAMERAS */ 1 << 28) == 0)
            {
                urd.opaqueLayerMask |= 1 << 28;
            }

            if ((urd.transparentLayerMask & /* CAMERAS */ 1 << 28) == 0)
            {
                urd.transparentLayerMask |= 1 << 28;
            }

            if ((urd.prepassLayerMask & /* CAMERAS */ 1 << 28) == 0)
            {
                urd.prepassLayerMask |= 1 << 28;
            }

            // Same treatment for bit 26, the layer UpgradeCameraQuad puts cloned quads on.
            if ((urd.opaqueLayerMask & /* PLAYER GIZMOS */ 1 << 26) == 0)
            {
                urd.opaqueLayerMask |= 1 << 26;
            }

            if ((urd.transparentLayerMask & /* PLAYER GIZMOS */ 1 << 26) == 0)
            {
                urd.transparentLayerMask |= 1 << 26;
            }

            if ((urd.prepassLayerMask & /* PLAYER GIZMOS */ 1 << 26) == 0)
            {
                urd.prepassLayerMask |= 1 << 26;
            }
        }

        // Retried per scene because the prefab, fog or storm objects may not exist yet; each call
        // returns early once its own flag is set.
        PatchPeakThingsItems();
        InitializeFogQuad();
        InitializeFogSphere();
        InitializeWindStorm();
        InitializeRainStorm();

        /* DO NOT render player gizmo cameras on the main camera */
        if ((MainCamera.instance?.cam?.cullingMask & /* PLAYER GIZMOS */ 1 << 26) !=
            0)
        {
            // If MainCamera.instance or its cam is null, the masked value above is null and the
            // comparison is false, so this block is skipped. Clearing bit 26 keeps the cloned
            // quads out of the main view while video cameras still render them.
            var mainCam = MainCamera.instance?.cam;
            if (mainCam != null)
            {
                mainCam.cullingMask &= ~(1 << 26);
            }
        }
    }

    #region Logic

    /// <summary>
    /// Needs the CamcorderItem prefab; TV and tape are optional. It runs TV, tape, camera, then
    /// optimization, and only while _initialized is false. Because the flag is set at the end of
    /// ReplaceCameraMaterials, an exception there leaves it false and the whole sequence reruns on
    /// the next trigger.
    /// </summary>
    private void PatchPeakThingsItems()
    {
        if (!_initialized &&
            Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue("CamcorderItem", out var camera) &&
            camera is not null)
        {
            Log.LogInfo("Replacing the prefab's material.");

            if (Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue("TVSet", out var tvSet) && tvSet is not null)
            {
                Log.LogInfo("Replacing TV materials.");

                ReplaceTVMaterials(tvSet);
            }

            if (Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue("TapeRecording", out var tape) &&
                tape is not null)
            {
                Log.LogInfo("Replacing tape materials.");

                ReplaceTapeMaterials(tape);
            }

            ReplaceCameraMaterials(camera);

            OptimizePeakThingsItems();
        }
    }

    /// <summary>
    /// Each key must equal a prefab material name after CleanedName for that slot to be replaced.
    /// Once the dictionary is full, the patch runs now if the camcorder prefab exists, otherwise on
    /// each later bundle load.
    /// </summary>
    private void LoadCameraFixMaterials(PeakBundle bundle)
    {
        /* Camera materials */
        _newCameraMaterialList.Add("Mat.3", LoadMaterial(bundle, "NewCameraBody.mat"));
        _newCameraMaterialList.Add("Mat.2", LoadMaterial(bundle, "NewCameraFrame.mat"));
        _newCameraMaterialList.Add("Mat.5", LoadMaterial(bundle, "NewCameraRecord.mat"));
        _newCameraMaterialList.Add("Mat", LoadMaterial(bundle, "NewCameraLens.mat"));
        _newCameraMaterialList.Add("Mat.4", LoadMaterial(bundle, "NewCameraFlash.mat"));
        _newCameraMaterialList.Add("FindMeLight", LoadMaterial(bundle, "NewCameraFindMe.mat"));
        /* Camera screen */
        _newCameraMaterialList.Add("_ScreenMat", LoadMaterial(bundle, "NewCameraViewfinder.mat"));
        /* TV materials */
        _newCameraMaterialList.Add("TV_Body", LoadMaterial(bundle, "NewTVBody.mat"));
        /* Pillow materials */
        _newCameraMaterialList.Add("Pillow1", LoadMaterial(bundle, "NewPillow1.mat"));
        _newCameraMaterialList.Add("Pillow2", LoadMaterial(bundle, "NewPillow2.mat"));
        _newCameraMaterialList.Add("Pillow3", LoadMaterial(bundle, "NewPillow3.mat"));
        _newCameraMaterialList.Add("Pillow4", LoadMaterial(bundle, "NewPillow4.mat"));
        /* Sherbert box materials */
        _newCameraMaterialList.Add("Box", LoadMaterial(bundle, "NewBox.mat"));
        /* Tape replacement for decal fix */
        _newCameraMaterialList.Add("Tape", LoadMaterial(bundle, "NewTape.mat"));
        // Two differently named source materials map to the same replacement asset.
        _newCameraMaterialList.Add("Material.001", LoadMaterial(bundle, "NewTape.mat"));
        _newCameraMaterialList.Add("decal", LoadMaterial(bundle, "NewTapeDecal.mat"));
        _newCameraMaterialList.Add("hamisdecal", LoadMaterial(bundle, "NewTapeHamisDecal.mat"));

        Log.LogInfo($"Loaded {_newCameraMaterialList.Count} materials.");

        if (Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue("CamcorderItem", out var camera) &&
            camera is not null)
        {
            PatchPeakThingsItems();
        }
        else
        {
            Log.LogInfo("Waiting for the prefab to load...");

            // The handler is never removed; after _initialized is set, each call only checks the
            // flag and the prefab.
            BundleLoader.OnBundleLoaded += loadedBundle => { PatchPeakThingsItems(); };
        }
    }

    /// <summary>
    /// Strips Unity's copy suffixes so names match dictionary keys; e.g. "Body(Clone) (Instance)"
    /// becomes "Body " and then "Body". "(Instanced)" is removed before "(Instance)" so no stray
    /// "d" remains.
    /// </summary>
    public static string CleanedName(string dirtyString)
    {
        return dirtyString
            .Replace("(Clone)", "")
            .Replace("(Instanced)", "")
            .Replace("(Instance)", "")
            .Trim();
    }

    /// <summary>
    /// Replaces matching material slots on all renderers, including inactive children, while
    /// keeping each slot's own _BaseTexture on the new material. Unmatched slots keep their
    /// material and log a warning.
    /// </summary>
    private void ReplaceTVMaterials(GameObject tvSet)
    {
        foreach (var rend in tvSet.GetComponentsInChildren<Renderer>(true))
        {
            var matList = rend.materials;
            for (int i = 0, count = matList.Length; i < count; i++)
            {
                var mat = matList[i];
                var curMatName = CleanedName(mat.name);
                if (_newCameraMaterialList.TryGetValue(curMatName, out var newMat))
                {
                    // Read before the slot is overwritten; this copies the TV's texture onto the
                    // instantiated template.
                    var baseTexture = matList[i].GetTexture(BaseTexture);
                    matList[i] = Instantiate(newMat);
                    matList[i].SetTexture(BaseTexture, baseTexture);
                }
                else
                {
                    Log.LogWarning($"Can't find material '{curMatName}' in TV materials list. Skipping...");
                }
            }

            // Renderer.materials returns an array, so changes only take effect once it is written
            // back here.
            rend.SetMaterials(new List<Material>(matList));
        }
    }

    /// <summary>
    /// Like ReplaceTVMaterials, but the source texture may sit under _BaseTexture or _BaseMap.
    /// Either way it is written to the new material's _BaseTexture; if neither exists, the
    /// template's own texture stays.
    /// </summary>
    private void ReplaceTapeMaterials(GameObject tape)
    {
        foreach (var rend in tape.GetComponentsInChildren<Renderer>(true))
        {
            var matList = rend.materials;
            for (int i = 0, count = matList.Length; i < count; i++)
            {
                var mat = matList[i];
                var curMatName = CleanedName(mat.name);
                if (_newCameraMaterialList.TryGetValue(curMatName, out var newMat))
                {
                    Texture? tex = null;
                    if (matList[i].HasTexture(BaseTexture))
                    {
                        tex = matList[i].GetTexture(BaseTexture);
                    }
                    else if (matList[i].HasTexture(BaseMap))
                    {
                        tex = matList[i].GetTexture(BaseMap);
                    }


                    matList[i] = Instantiate(newMat);
                    // Unity's bool conversion is false for a null or destroyed texture, so the
                    // template texture is not overwritten with nothing.
                    if (tex)
                    {
                        matList[i].SetTexture(BaseTexture, tex);
                    }
                }
                else
                {
                    Log.LogWarning($"Can't find material '{curMatName}' in Tape materials list. Skipping...");
                }
            }

            rend.SetMaterials(new List<Material>(matList));
        }
    }

    /// <summary>
    /// For every PeakThings prefab with an Item component, adds PhotonCleanupHelper and
    /// ItemOptimizer (reusing existing ones) and points the optimizer at the Item. It then replaces
    /// addtlRenderers with the Mesh/Skinned renderers other than mainRenderer and any named "Hand"
    /// whose material has _Tint.
    /// </summary>
    private void OptimizePeakThingsItems()
    {
        foreach (var prefab in Evaisa.PeakThings.PeakThings.Instance.prefabs)
        {
            if (Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue(prefab.Key, out var item) && item is not null &&
                item.TryGetComponent<Item>(out var itemComponent) && itemComponent is not null)
            {
                item.GetOrAddComponent<PhotonCleanupHelper>();
                var optimizer = item.GetOrAddComponent<ItemOptimizer>();
                optimizer.item = itemComponent;
                // A HashSet keeps each renderer at most once before conversion to the array.
                HashSet<Renderer> renderersToAdd = new();
                foreach (var rend in item.GetComponentsInChildren<Renderer>(true))
                {
                    if (itemComponent.mainRenderer != rend && rend.name != "Hand" &&
                        (rend is MeshRenderer || rend is SkinnedMeshRenderer) && rend.material.HasColor(Tint)
                    )
                    {
                        renderersToAdd.Add(rend);
                    }
                }

                itemComponent.addtlRenderers = renderersToAdd.ToArray();
                Log.LogInfo($"Optimized {itemComponent.name}");
            }
        }
    }

    /// <summary>
    /// Copies the main camera's occlusion culling and URP volume and color/depth settings onto a
    /// video camera. It also clones any quads whose flag is still false, passing vidc so that
    /// camera gets its own copy alongside the prefab's. MainCamera.instance is dereferenced
    /// directly, so it must exist.
    /// </summary>
    public static void SetupCamera(VideoCamera vidc)
    {
        var mainCam = MainCamera.instance.cam;
        if (mainCam is not null)
        {
            if (mainCam.TryGetComponent<UniversalAdditionalCameraData>(out var mainUacd) &&
                vidc.m_camera.TryGetComponent<UniversalAdditionalCameraData>(out var videoUacd))
            {
                vidc.m_camera.useOcclusionCulling = mainCam.useOcclusionCulling;

                videoUacd.volumeLayerMask = mainUacd.volumeLayerMask;
                videoUacd.volumeStack = mainUacd.volumeStack;
                videoUacd.requiresColorOption = mainUacd.requiresColorOption;
                videoUacd.requiresColorTexture = mainUacd.requiresColorTexture;
                videoUacd.requiresDepthOption = mainUacd.requiresDepthOption;
                videoUacd.requiresDepthTexture = mainUacd.requiresDepthTexture;
                // Once a flag is true these calls are skipped, so this path adds no per-camera
                // quads after the first success.
                if (!_fogQuadInitialized)
                {
                    InitializeFogQuad(vidc);
                }

                if (!_fogSphereInitialized)
                {
                    InitializeFogSphere(vidc);
                }

                if (!_windStormInitialized)
                {
                    InitializeWindStorm(vidc);
                }

                if (!_rainStormInitialized)
                {
                    InitializeRainStorm(vidc);
                }
            }
        }
    }

    /// <summary>
    /// Swaps the FogSphere copied onto the quad for a FogSphereCloner that drives the quad's
    /// renderer from the handler's live sphere. Destroy takes effect at the end of the frame, not
    /// immediately.
    /// </summary>
    private static void InitFogSphereCloner(VideoCameraQuad vidq, OrbFogHandler inst)
    {
        var originalSphere = vidq.GetComponent<FogSphere>();
        var sphere = inst.sphere;

        var fogCloner = vidq.gameObject.GetOrAddComponent<FogSphereCloner>();
        fogCloner.rend = vidq.GetComponent<Renderer>();
        fogCloner.toClone = sphere;

        Destroy(originalSphere);
    }

    /// <summary>
    /// Afterwards bit 26 is off on the main camera and on for the video camera, so layer-26 quads
    /// show only in the video camera.
    /// </summary>
    private static void UpdateCullingMasks(VideoCamera vcam)
    {
        /* DO NOT render player gizmo cameras on the main camera */
        if ((MainCamera.instance.cam.cullingMask & /* PLAYER GIZMOS */ 1 << 26) != 0)
        {
            MainCamera.instance.cam.cullingMask &= ~(1 << 26);
        }

        /* RENDER player gizmo cameras on the video camera */
        if ((vcam.m_camera.cullingMask & /* PLAYER GIZMOS */ 1 << 26) == 0)
        {
            vcam.m_camera.cullingMask |= /* PLAYER GIZMOS */ 1 << 26;
        }
    }

    /// <summary>
    /// Expects a CameraQuad on the holder. It copies its distance into a VideoCameraQuad and
    /// parents the holder under the video camera. worldPositionStays is false, so the local
    /// transform is kept relative to the new parent. It then moves the whole hierarchy to layer 26
    /// and removes the old CameraQuad.
    /// </summary>
    private static VideoCameraQuad UpgradeCameraQuad(GameObject quadHolder, VideoCamera vcam)
    {
        var stdCamQuad = quadHolder.GetComponent<CameraQuad>();
        var vidQuad = quadHolder.GetOrAddComponent<VideoCameraQuad>();
        vidQuad.distance = stdCamQuad.distance;
        vidQuad.vcam = vcam;
        vidQuad.transform.SetParent(vcam.m_camera.transform, false);
        vidQuad.cam = vcam.m_camera;
        vidQuad.gameObject.SetLayerRecursivly(/* PLAYER GIZMOS */ 26);

        Destroy(stdCamQuad);

        return vidQuad;
    }

    /// <summary>
    /// Clones the orb fog sphere's quad for the prefab's camera, plus a second copy for
    /// initialCamera if given. If the handler, sphere, quad or prefab is missing, it logs and
    /// leaves the flag false so the next call retries.
    /// </summary>
    private static void InitializeFogSphere(VideoCamera? initialCamera = null)
    {
        if (!_fogSphereInitialized)
        {
            if (OrbFogHandler.Instance is { } orbFogHandler)
            {
                var fogSphere = orbFogHandler.sphere ?? orbFogHandler.GetComponentInChildren<FogSphere>();
                if (fogSphere is not null && fogSphere.TryGetComponent<CameraQuad>(out var cq) &&
                    Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue("CamcorderItem", out var camera) &&
                    camera is not null && camera.TryGetComponent<VideoCamera>(out var vidc) && vidc is not null)
                {
                    // The copy also carries the FogSphere component, which InitFogSphereCloner
                    // then removes from the copy.
                    var duplicatedQuad = Instantiate(cq.gameObject);
                    var vidQuad = UpgradeCameraQuad(duplicatedQuad, vidc);

                    UpdateCullingMasks(vidc);

                    InitFogSphereCloner(vidQuad, orbFogHandler);

                    if (initialCamera != null)
                    {
                        var duplicatedQuad2 = Instantiate(cq.gameObject);
                        var vidQuad2 = UpgradeCameraQuad(duplicatedQuad2, initialCamera);

                        UpdateCullingMasks(initialCamera);
                        InitFogSphereCloner(vidQuad2, orbFogHandler);
                    }


                    _fogSphereInitialized = true;
                    return;
                }
            }

            Log.LogInfo("Can't find any fog spheres. Waiting for any spheres to exists before instantiating...");
        }
    }

    /// <summary>
    /// Same pattern as InitializeFogSphere, but the source is whatever FogShaderParams object
    /// FindAnyObjectByType returns first among loaded objects.
    /// </summary>
    private static void InitializeFogQuad(VideoCamera? initialCamera = null)
    {
        if (!_fogQuadInitialized)
        {
            if (Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue("CamcorderItem", out var camera) &&
                camera is not null && camera.TryGetComponent<VideoCamera>(out var vidc) && vidc is not null)
            {
                var fogQuadParams = FindAnyObjectByType<FogShaderParams>();
                if (fogQuadParams is not null)
                {
                    // Instantiated without a parent; UpgradeCameraQuad reparents it under the
                    // video camera.
                    var duplicatedFogQuad = Instantiate(fogQuadParams.gameObject);

                    UpgradeCameraQuad(duplicatedFogQuad, vidc);
                    UpdateCullingMasks(vidc);

                    if (initialCamera != null)
                    {
                        var duplicatedFogQuad2 = Instantiate(fogQuadParams.gameObject);

                        UpgradeCameraQuad(duplicatedFogQuad2, initialCamera);
                        UpdateCullingMasks(initialCamera);
                    }

                    _fogQuadInitialized = true;
                    return;
                }
            }

            Log.LogInfo("Can't find any fog quad. Waiting for any quads to exists before instantiating...");
        }
    }

    /// <summary>
    /// Same pattern, with the source quad found under RootsWind.instance.
    /// </summary>
    private static void InitializeWindStorm(VideoCamera? initialCamera = null)
    {
        if (!_windStormInitialized)
        {
            if (RootsWind.instance is { } rootsWind)
            {
                var quad = rootsWind.GetComponentInChildren<CameraQuad>();
                if (quad is not null && Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue("CamcorderItem",
                        out var camera) && camera is not null &&
                    camera.TryGetComponent<VideoCamera>(out var vidc) && vidc is not null)
                {
                    var duplicatedQuad = Instantiate(quad.gameObject);

                    UpgradeCameraQuad(duplicatedQuad, vidc);
                    UpdateCullingMasks(vidc);

                    if (initialCamera != null)
                    {
                        var duplicatedQuad2 = Instantiate(quad.gameObject);

                        UpgradeCameraQuad(duplicatedQuad2, initialCamera);
                        UpdateCullingMasks(initialCamera);
                    }

                    _windStormInitialized = true;
                    return;
                }
            }

            Log.LogInfo("Can't find any Wind quad. Waiting for any quads to exists before instantiating...");
        }
    }

    /// <summary>
    /// Only a WindChillZone instance named exactly "RainStorm" qualifies; any other zone leaves the
    /// flag false and logs.
    /// </summary>
    private static void InitializeRainStorm(VideoCamera? initialCamera = null)
    {
        if (!_rainStormInitialized)
        {
            if (WindChillZone.instance is { } windChillZone && windChillZone.name == "RainStorm")
            {
                var quad = windChillZone.GetComponentInChildren<CameraQuad>();
                if (quad is not null && Evaisa.PeakThings.PeakThings.Instance.prefabs.TryGetValue("CamcorderItem",
                        out var camera) && camera is not null &&
                    camera.TryGetComponent<VideoCamera>(out var vidc) && vidc is not null)
                {
                    var duplicatedQuad = Instantiate(quad.gameObject);

                    UpgradeCameraQuad(duplicatedQuad, vidc);
                    UpdateCullingMasks(vidc);

                    if (initialCamera != null)
                    {
                        var duplicatedQuad2 = Instantiate(quad.gameObject);

                        UpgradeCameraQuad(duplicatedQuad2, initialCamera);
                        UpdateCullingMasks(initialCamera);
                    }

                    _rainStormInitialized = true;
                    return;
                }
            }

            Log.LogInfo("Can't find any rain quad. Waiting for any quads to exists before instantiating...");
        }
    }

    /// <summary>
    /// Replaces camcorder materials without copying textures, unlike the TV and tape paths. It then
    /// fixes post-processing, retries quad cloning and wires blink controllers. The child paths are
    /// fixed indices, so GetChild throws if the prefab hierarchy differs.
    /// </summary>
    private void ReplaceCameraMaterials(GameObject camera)
    {
        var item = camera.GetComponent<Item>();
        var videoCamera = camera.GetComponent<VideoCamera>();
        foreach (var rend in camera.GetComponentsInChildren<Renderer>(true))
        {
            var matList = rend.materials;
            for (int i = 0, count = matList.Length; i < count; i++)
            {
                var mat = matList[i];
                var curMatName = CleanedName(mat.name);
                if (_newCameraMaterialList.TryGetValue(curMatName, out var newMat))
                {
                    matList[i] = Instantiate(newMat);
                }
                else
                {
                    Log.LogWarning($"Can't find material '{curMatName}' in camera materials list. Skipping...");
                }
            }

            rend.SetMaterials(new List<Material>(matList));
        }

        /* Fix postprocessing */

        var data = videoCamera.m_camera.GetComponent<UniversalAdditionalCameraData>();
        // Volume blending for the video camera is evaluated from its parent transform instead of
        // the camera itself.
        data.volumeTrigger = videoCamera.m_camera.transform.parent;
        InitializeFogQuad();
        InitializeFogSphere();
        InitializeWindStorm();
        InitializeRainStorm();
        /* Fix blinking lights */
        var blipperController = camera.GetOrAddComponent<BlipperController>();
        blipperController.findMeLight = videoCamera.findMeLight;
        blipperController.findCameraSounds = videoCamera.findCameraSounds;
        blipperController.bleepInterval = videoCamera.bleepInterval;
        blipperController.dontBeepUntil = videoCamera.dontBeepUntil;
        blipperController.item = item;

        /* Replace camera screen */
        if (_newCameraMaterialList.TryGetValue("_ScreenMat", out var newScreenMat))
        {
            // The viewfinder renderer gets its own instance, so changes to it do not alter the
            // template.
            camera.transform
                .GetChild(3).GetChild(1).GetChild(4).GetChild(2)
                .GetComponent<Renderer>().material = Instantiate(newScreenMat);
        }

        // Added on a deep child; it lights up its parent's renderer, and that renderer's base
        // color sets the intensity multiplier.
        var cameraBlipsController = camera.transform
            .GetChild(3).GetChild(1).GetChild(4).GetChild(0).GetChild(0).GetChild(0).gameObject
            .GetOrAddComponent<CameraBlipsController>();
        cameraBlipsController.RendererToLightUp = cameraBlipsController.transform.parent.GetComponent<Renderer>();
        cameraBlipsController.intensityAdjustments = CalculateIntensityAdjustments(cameraBlipsController.RendererToLightUp.material);

        var findMeLightsController = camera.transform
            .GetChild(3).GetChild(1).GetChild(0).GetChild(0).GetChild(0).gameObject
            .GetOrAddComponent<CameraBlipsController>();
        findMeLightsController.RendererToLightUp = findMeLightsController.transform.parent.GetComponent<Renderer>();
        findMeLightsController.intensityAdjustments = CalculateIntensityAdjustments(findMeLightsController.RendererToLightUp.material);


        // Like the blip controllers above, but it also reads the Light on its own object.
        var findMeController = camera.transform
            .GetChild(3).GetChild(1).GetChild(0).GetChild(1).GetChild(0).GetChild(0).gameObject
            .GetOrAddComponent<FindMeBlipsController>();
        findMeController.RendererToLightUp = findMeController.transform.parent.GetComponent<Renderer>();
        findMeController.lightToCheck = findMeController.GetComponent<Light>();
        findMeController.intensityAdjustments = CalculateIntensityAdjustments(findMeLightsController.RendererToLightUp.material);


        // Set last, so any exception above leaves patching to run again on the next scene or
        // bundle load.
        _initialized = true;
    }

    /// <summary>
    /// Calculate the intensity multipliers based on the color's absolute value.
    /// Black color will result in a multiplier increase, value close to white will result in no increase.
    /// </summary>
    private float CalculateIntensityAdjustments(Material mat)
    {
        // Only RGB counts; alpha is dropped. E.g. (0.2, 0.2, 0.2) has magnitude about 0.346,
        // giving 1.654; black gives 2; white's magnitude 1.732 clamps to 0, giving 1. Results stay
        // within 1 to 2.
        var baseColor = mat.GetColor(BaseColor).PToVec4();
        var absoluteColor = new Vector3(baseColor.x, baseColor.y, baseColor.z).magnitude;
        var maxWhite = Mathf.Max(1f - absoluteColor, 0f);

        return 1f + maxWhite;
    }

    #endregion

    #region Loaders

    /// <summary>
    /// Loads a material asset from the bundle and logs its name.
    /// </summary>
    private Material LoadMaterial(PeakBundle bundle, string matName)
    {
        var mat = bundle.LoadAsset<Material>(matName);

        Log.LogInfo($"Loaded material {matName}.");
        // Rebinds to the running game's shader with the same name, in place of the shader
        // reference stored in the bundle.
        mat.shader = Shader.Find(mat.shader.name);

        return mat;
    }

    #endregion
}
