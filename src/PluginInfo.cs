namespace PeakThingsCameraMaterialPatch;

/* What BepInEx.AutoPlugin generates for [BepInAutoPlugin] */
public partial class Plugin
{
    public const string Id = "PeakThingsCameraMaterialPatch";
    public const string Name = "PeakThingsCameraMaterialPatch";
}
