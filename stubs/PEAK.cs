// Stand-in for PEAK, the game: the types of it, Zorro.Core and pworld that the plug-in reads; statics are set in Awake.
using System;
using UnityEngine;

public enum ItemState
{
    Ground,
    Held,
    InBackpack
}

public class Item : MonoBehaviour
{
    public Renderer mainRenderer;
    public Renderer[] addtlRenderers;
    public ItemState itemState;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;

    private void Awake() => (instance, cam) = (this, GetComponent<Camera>());
}

public class CameraQuad : MonoBehaviour
{
    public float distance;
}

public class FogSphere : MonoBehaviour;

public class FogShaderParams : MonoBehaviour;

public class OrbFogHandler : MonoBehaviour
{
    public static OrbFogHandler Instance;
    public FogSphere sphere;

    private void Awake() => Instance = this;
}

public class RootsWind : MonoBehaviour
{
    public static RootsWind instance;

    private void Awake() => instance = this;
}

public class WindChillZone : MonoBehaviour
{
    public static WindChillZone instance;

    private void Awake() => instance = this;
}

public class SFX_Instance : ScriptableObject
{
    public void Play(Vector3 pos) => Console.WriteLine($"SFX {name} played at {pos}");
}

namespace Peak
{
    public class PhotonCleanupHelper : MonoBehaviour;
}

namespace Zorro.Core
{
    public static class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component, new() =>
            gameObject.TryGetComponent<T>(out var component) ? component : gameObject.AddComponent<T>();
    }
}

namespace pworld.Scripts.Extensions
{
    public static class Extensions
    {
        public static void SetLayerRecursivly(this GameObject gameObject, int layer)
        {
            gameObject.layer = layer;
            for (var i = 0; i < gameObject.transform.childCount; i++)
            {
                gameObject.transform.GetChild(i).gameObject.SetLayerRecursivly(layer);
            }
        }

        public static Vector4 PToVec4(this Color color) => new(color.r, color.g, color.b, color.a);
    }
}
