/*
 * Entry point for the add-on. Load first publishes the logger, which the other classes use. It
 * then registers the ClubStadium type with Il2Cpp, which has to happen before AddComponent can
 * attach that injected type. After that it starts FastBundles, attaches the component, hooks
 * LearnedStadiums and starts the auto-updater under this add-on's name and version.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using VelvoNo.Updater;
using Il2CppInterop.Runtime.Injection;

namespace VelvoNo.Stadiums;

// The club's home stadium in 3D: shown on the club screen, and a click opens a card in which the stadium can be
// turned, tilted and zoomed.
//
// The settings file VelvoNo.Stadiums3D.cfg next to the config file decides which skin draws the club screen
// (skin = ctrl26 draws the stadium into CTRL 26's own card, skin = asf into ASF's own Stadium card, skin = default
// leaves the game's own screens) and whether the 3D stadium is shown at all (stadium_3d = off).
[BepInPlugin(Guid, "FM ActionLink - Club Stadiums 3D", Version)]
[BepInDependency("fm.actionlink", BepInDependency.DependencyFlags.SoftDependency)]
public class StadiumsPlugin : BasePlugin
{
    public const string Guid = "fm.actionlink.stadiums";
    public const string Version = "1.1.0";

    /// <summary>
    /// Set at the very start of Load, so it is null until then.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Logger;

    public override void Load()
    {
        Logger = Log;
        // Must come before AddComponent<ClubStadium>.
        ClassInjector.RegisterTypeInIl2Cpp<ClubStadium>();
        FastBundles.Start();
        AddComponent<ClubStadium>();
        LearnedStadiums.Hook();
        PluginAutoUpdater.Start("VelvoNo.Stadiums3D", Version, Log);
        Log.LogInfo($"[Stadiums] {Version} loaded");
    }
}
