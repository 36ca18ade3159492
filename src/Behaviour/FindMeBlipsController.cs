using UnityEngine;

namespace PeakThingsCameraMaterialPatch.Behaviour;

/* A CameraBlipsController whose LED follows the find-me light */
public class FindMeBlipsController : CameraBlipsController
{
    public Light lightToCheck = null!;

    private void Update()
    {
        LightUp(lightToCheck.enabled);
    }
}
