using UnityEngine;

namespace PeakThingsCameraMaterialPatch.Behaviour;

/* The item's cameras render only while it is held */
public class ItemOptimizer : MonoBehaviour
{
    public Item item = null!;

    private void Update()
    {
        foreach (var cam in GetComponentsInChildren<Camera>(true))
        {
            cam.enabled = item.itemState == ItemState.Held;
        }
    }
}
