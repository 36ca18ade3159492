using UnityEngine;

namespace PeakThingsCameraMaterialPatch.Behaviour;

/* Lights up its parent's LED while its own object is active */
public class CameraBlipsController : MonoBehaviour
{
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    public Renderer RendererToLightUp = null!;
    public float intensityAdjustments;

    private Color _originalColor;

    private void Awake()
    {
        _originalColor = RendererToLightUp.material.GetColor(BaseColor);
    }

    private void OnEnable()
    {
        LightUp(true);
    }

    private void OnDisable()
    {
        LightUp(false);
    }

    protected void LightUp(bool lit)
    {
        RendererToLightUp.material.SetColor(BaseColor, lit ? _originalColor * intensityAdjustments : _originalColor);
    }
}
