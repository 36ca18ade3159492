// Stand-in for Unity's Universal Render Pipeline: the renderer and camera data that the plug-in reads and sets.
namespace UnityEngine.Rendering.Universal;

public enum CameraOverrideOption
{
    Off,
    On,
    UsePipelineSettings
}

public class UniversalRendererData : ScriptableObject
{
    public int opaqueLayerMask;
    public int transparentLayerMask;
    public int prepassLayerMask;
}

public class UniversalAdditionalCameraData : MonoBehaviour
{
    public int volumeLayerMask;
    public object volumeStack;
    public CameraOverrideOption requiresColorOption = CameraOverrideOption.UsePipelineSettings;
    public bool requiresColorTexture;
    public CameraOverrideOption requiresDepthOption = CameraOverrideOption.UsePipelineSettings;
    public bool requiresDepthTexture;
    public Transform volumeTrigger;
}
