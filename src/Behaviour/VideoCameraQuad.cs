using Evaisa.PeakThings.MonoBehaviours;
using UnityEngine;

namespace PeakThingsCameraMaterialPatch.Behaviour;

/* The game's CameraQuad for the camcorder's camera, under which the quad is parented */
public class VideoCameraQuad : MonoBehaviour
{
    public float distance;
    public VideoCamera vcam = null!;
    public Camera cam = null!;

    private void LateUpdate()
    {
        transform.localPosition = new Vector3(0f, 0f, distance);
    }
}
