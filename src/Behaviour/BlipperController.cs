using UnityEngine;

namespace PeakThingsCameraMaterialPatch.Behaviour;

/* Blinks the find-me light and plays its sound while the camcorder lies on the ground */
public class BlipperController : MonoBehaviour
{
    public Light findMeLight = null!;
    public SFX_Instance findCameraSounds = null!;
    public float bleepInterval;
    public float dontBeepUntil;
    public Item item = null!;

    private void Update()
    {
        if (item.itemState != ItemState.Ground)
        {
            findMeLight.enabled = false;
        }
        else if (Time.time >= dontBeepUntil)
        {
            findMeLight.enabled = true;
            findCameraSounds.Play(transform.position);
            dontBeepUntil = Time.time + bleepInterval;
        }
        else if (Time.time >= dontBeepUntil - bleepInterval / 2f)
        {
            findMeLight.enabled = false;
        }
    }
}
