using UnityEngine;

namespace PeakThingsCameraMaterialPatch.Behaviour;

/* Stands in for the FogSphere destroyed on the copy: follows the live sphere's material */
public class FogSphereCloner : MonoBehaviour
{
    public Renderer rend = null!;
    public FogSphere toClone = null!;

    private void LateUpdate()
    {
        rend.material.CopyPropertiesFromMaterial(toClone.GetComponent<Renderer>().material);
    }
}
