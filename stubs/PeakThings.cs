// Stand-in for Evaisa's PeakThings mod: its plug-in with blank placeholder prefabs of the camcorder, TV set and tape.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Evaisa.PeakThings.MonoBehaviours;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Evaisa.PeakThings.MonoBehaviours
{
    public class VideoCamera : MonoBehaviour
    {
        public Camera m_camera;
        public Light findMeLight;
        public SFX_Instance findCameraSounds;
        public float bleepInterval = 2f;
        public float dontBeepUntil;

        private void Start()
        {
        }
    }
}

namespace Evaisa.PeakThings
{
    public class PeakThings : BaseUnityPlugin
    {
        public static PeakThings Instance;
        public Dictionary<string, GameObject> prefabs = new();

        private void Awake()
        {
            Instance = this;
            var holder = new GameObject("PeakThingsPrefabs");
            holder.SetActive(false);

            var camcorder = Prefab(holder, "CamcorderItem", Part(null, "Body", "Mat.3"));
            var hand = Part(camcorder, "Hand");
            hand.AddComponent<SkinnedMeshRenderer>().material = Placeholder("HandSkin");
            var lens = Part(camcorder, "Camera");
            lens.AddComponent<UniversalAdditionalCameraData>();
            var rig = Part(camcorder, "Rig");
            Part(rig, "Frame", "Mat.2");
            var front = Part(rig, "Front");
            var findMe = Part(front, "FindMe");
            Part(Part(findMe, "FindMeLed", "FindMeLight"), "Blip").SetActive(false);
            var light = Part(Part(Part(findMe, "Lamp"), "LampLed", "FindMeLight"), "Light");
            Part(front, "Lens", "Mat");
            Part(front, "Flash", "Mat.4");
            Part(front, "Record", "Mat.5");
            var screen = Part(front, "Screen");
            Part(Part(Part(screen, "Rec"), "RecLed", "Mat.5"), "Blip").SetActive(false);
            Part(screen, "Bezel", "Mat.2");
            Part(screen, "Display", "Mat");
            var videoCamera = camcorder.AddComponent<VideoCamera>();
            videoCamera.m_camera = lens.AddComponent<Camera>();
            videoCamera.m_camera.cullingMask = ~(1 << 26);
            videoCamera.findMeLight = light.AddComponent<Light>();
            videoCamera.findCameraSounds = new SFX_Instance { name = "FindCamera" };

            var tvBody = Part(null, "Body", "TV_Body");
            tvBody.GetComponent<Renderer>().materials[0].SetTexture(Shader.PropertyToID("_BaseTexture"), new Texture { name = "TVScreen" });
            var tvSet = Prefab(holder, "TVSet", tvBody);
            Part(tvSet, "Pillows", "Pillow1", "Pillow2", "Pillow3", "Pillow4");
            Part(tvSet, "Box", "Box");

            var tape = Prefab(holder, "TapeRecording", Part(null, "Tape", "Tape", "Material.001"));
            Part(tape, "Decal", "decal").GetComponent<Renderer>().materials[0].SetTexture(Shader.PropertyToID("_BaseMap"), new Texture { name = "TapeLabel" });
            Part(tape, "HamisDecal", "hamisdecal");
        }

        private GameObject Prefab(GameObject holder, string name, GameObject mainPart)
        {
            var prefab = Part(holder, name);
            mainPart.transform.SetParent(prefab.transform, false);
            prefab.AddComponent<Item>().mainRenderer = mainPart.GetComponent<Renderer>();
            prefabs[name] = prefab;
            return prefab;
        }

        private static GameObject Part(GameObject parent, string name, params string[] materials)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent?.transform, false);
            if (materials.Length > 0)
            {
                part.AddComponent<MeshRenderer>().SetMaterials(materials.Select(Placeholder).ToList());
            }

            return part;
        }

        private static Material Placeholder(string name)
        {
            var material = new Material(Shader.Find("W/Peak_Standard")) { name = name };
            material.SetColor(Shader.PropertyToID("_Tint"), new Color(1f, 1f, 1f, 1f));
            return material;
        }
    }
}
