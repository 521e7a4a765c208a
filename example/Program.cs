// The start. In the game the BepInEx loader loads the plugins and calls Plugin.Load, and the game
// runs the frames; here this program does both, on the stand-ins in stubs/: it loads the plugins,
// builds a mission the way the game would, and takes typed commands (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Il2CppInterop.Runtime;
using SpellBrigadeTrinkets;
using SpellBrigadeTrinkets.Game;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

// Plays both the loader's and the game's part around the mod. It reads the options and loads the
// plugin assemblies, optionally starts a Netcode host or client, and calls Plugin.Load. It then
// runs a second of menu frames, builds a mission and reads commands from standard input until
// input ends or "quit" is typed. Each line is split on spaces and passed to Run, which carries the
// command out and then steps one frame unless it returns early. The optional plugins are reached
// only by reflection, through the Type handles gamble, beams and kit; each stays null when its
// plugin is left out, so every use checks it first. The variables mission, network and me are
// shared by StartMission, the connect callback and the command methods.
var inv = CultureInfo.InvariantCulture;
string root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
var without = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
int hostPort = 0, clientPort = 0;
// Options are read in pairs, so a trailing option with no value is ignored. An unknown option
// exits with code 2 before anything is loaded. For example, "--without LootBeams" adds
// "SpellBrigadeLootBeams", which the loop below matches against plugin names without regard to
// case.
for (var i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--root": root = Path.GetFullPath(args[i + 1]); break;
        case "--without": without.Add("SpellBrigade" + args[i + 1]); break;
        // A port that is not a number throws here, outside the command loop's try, and ends the
        // program.
        case "--host": hostPort = int.Parse(args[i + 1], inv); break;
        case "--client": clientPort = int.Parse(args[i + 1], inv); break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }

// The loader's part: its folder, the plugins (the Test Kit before the mod, which soft-depends on
// it), and the mod itself with its log and config.
Paths.BepInExRootPath = root;
Directory.CreateDirectory(root);
var plugins = new List<Assembly>();
// Installed before any plugin is loaded, so that when one plugin's reference to another is
// resolved, it binds to the assembly already loaded from the plugins folder. The lookup compares
// simple names only; a name with no match yields null and the load fails as usual.
AppDomain.CurrentDomain.AssemblyResolve += (_, e) => plugins.FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);
// The Test Kit is loaded first because the mod soft-depends on it; each left-out name is simply
// skipped.
foreach (var name in new[] { "SpellBrigadeTestKit", "SpellBrigadeArcane", "SpellBrigadeLootBeams" })
    if (!without.Contains(name)) plugins.Add(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "plugins", name + ".dll")));
// Gives null when the assembly was left out with --without or does not contain the type, which is
// what the null checks in Run and State rely on.
Type PluginType(string assembly, string type) => plugins.FirstOrDefault(a => a.GetName().Name == assembly)?.GetType(type);
var gamble = PluginType("SpellBrigadeArcane", "SpellBrigadeArcane.GambleApi");
var beams = PluginType("SpellBrigadeLootBeams", "SpellBrigadeLootBeams.LootBeamsApi");
var kit = PluginType("SpellBrigadeTestKit", "SpellBrigadeTestKit.SelfTestApi");

NetworkManager network = null;
// When both ports are given, the host port wins at the StartHost call below.
if (hostPort > 0 || clientPort > 0)
{
    network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
    UnityEngine.Object.DontDestroyOnLoad(network);
    if (hostPort > 0) network.StartHost(hostPort); else network.StartClient(clientPort);
    Console.WriteLine($"Netcode: {(network.IsServer ? "host on" : "client of")} 127.0.0.1:{(hostPort > 0 ? hostPort : clientPort)}, client id {network.LocalClientId}");
}
// Without a network the local wizard is client 0.
ulong me = network != null ? network.LocalClientId : 0UL;

new Plugin().Load();

// The game's part: a moment in the menu, then a mission.
Frames.Run(1f);
StandInMission mission = null;
void StartMission()
{
    mission = new StandInMission(me);
    // A client's own wizard is its id; the others' wizards come from the host.
    if (network != null && !network.IsServer) mission.AddWizard(0, new Vector3(-2f, 0f, 0f));
    if (network != null && network.IsServer)
        foreach (var id in network.ConnectedClientsIds) mission.AddWizard(id, new Vector3(2f * id, 0f, 0f));
    Console.WriteLine("Mission started.");
}
if (network != null && network.IsServer)
    network.OnClientConnectedCallback += id =>
    {
        Console.WriteLine($"Client {id} joined.");
        // A client that joins after the mission starts gets a wizard at once. ContainsKey skips
        // ids that StartMission already placed, and nothing is added while no mission exists.
        if (mission != null && !mission.Wizards.ContainsKey(id)) mission.AddWizard(id, new Vector3(2f * id, 0f, 0f));
    };
StartMission();
Frames.Step();

string line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    // Only these two exceptions are reported and the loop goes on. For example, "wait" with no
    // number makes w[1] throw IndexOutOfRangeException and prints "Missing a value"; any other
    // exception ends the program.
    try
    {
        if (!Run(w)) break;
    }
    catch (FormatException) { Console.WriteLine("Not a number in: " + line); }
    catch (IndexOutOfRangeException) { Console.WriteLine("Missing a value in: " + line); }
}
return 0;

// The invariant culture makes "0.5" parse the same way whatever the machine's locale.
float F(string s) => float.Parse(s, NumberStyles.Float, inv);

// Returns false only for "quit", which ends the input loop. Commands that return true directly
// skip the closing Frames.Step; the ones that break step exactly one frame after their work.
bool Run(string[] w)
{
    switch (w[0])
    {
        // For example, "wait 0.5" runs Round(0.5 × 60) = 30 frames and no extra one.
        case "wait": Frames.Run(F(w[1])); return true;
        case "quit":
            // The behaviours hear OnApplicationQuit before the network shuts down.
            Frames.Quit();
            network?.Shutdown();
            return false;
        case "end":
            // Clearing mission makes elite, kill and walk refuse until "mission" is typed again.
            Frames.EndScene();
            mission = null;
            Console.WriteLine("The mission's scene is gone.");
            break;
        case "mission":
            // The old scene is ended first, so the previous mission's objects do not stay beside
            // the new one.
            if (mission != null) Frames.EndScene();
            StartMission();
            break;
        case "state": State(); return true;
        case "dump": Dump(); return true;
        case "api": Api(); return true;
        case "showbuff":
            var icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
            Console.WriteLine("ShowBuff: " + TrinketsBuffApi.ShowBuff(w[1], icon, new Color(1f, 0.8f, 0.25f), F(w[2])));
            break;
        case "hidebuff": TrinketsBuffApi.HideBuff(w[1]); break;
        case "key": Key(w[1]); return true;
        case "gamble":
            if (gamble == null) { Console.WriteLine("Arcane Row is not loaded."); break; }
            // Any word other than "on" takes the gamble away. The local wizard's id is the only
            // argument passed.
            gamble.GetMethod(w[1] == "on" ? "GiveGamble" : "TakeGamble")!.Invoke(null, new object[] { me });
            Console.WriteLine($"Gamble {(w[1] == "on" ? "given to" : "taken from")} wizard {me}.");
            break;
        case "selftest":
            if (kit == null) { Console.WriteLine("The Test Kit is not loaded."); break; }
            kit.GetMethod("Run")!.Invoke(null, null);
            // Steps frames until the Test Kit reports that it is no longer running, or until 300 ×
            // 60 = 18000 frames have run. It returns true so that no further frame is added.
            for (var frames = 0; frames < 300 * Frames.Rate && (bool)kit.GetProperty("Running")!.GetValue(null)!; frames++) Frames.Step();
            return true;
        default:
            // Guards the three commands that need a mission before the inner switch touches it.
            if (mission == null && w[0] is "elite" or "kill" or "walk") { Console.WriteLine("No mission: type 'mission' first."); return true; }
            switch (w[0])
            {
                case "elite": mission.SpawnEnemy(StandInMission.EliteTypes[0], F(w[1]), F(w[2])); break;
                case "kill": Console.WriteLine($"{mission.KillElites()} elite(s) die."); break;
                // An optional third value picks the wizard by client id; otherwise the local
                // wizard walks.
                case "walk": mission.Walk(w.Length > 3 ? ulong.Parse(w[3], inv) : me, F(w[1]), F(w[2])); break;
                default: Console.WriteLine("Unknown command: " + w[0]); return true;
            }
            break;
    }
    Frames.Step();
    return true;
}

// Held for one frame.
void Key(string combo)
{
    var keyboard = UnityEngine.InputSystem.Keyboard.current;
    // "ctrl" and "shift" mean the left-hand keys, so "Ctrl+K" becomes leftCtrl and k. The whole
    // combo is lowered first.
    var keys = combo.ToLowerInvariant().Split('+').Select(k => keyboard.FindKey(k switch { "ctrl" => "leftCtrl", "shift" => "leftShift", _ => k })).ToList();
    // If any key cannot be found, the combo is refused before any key is pressed.
    if (keys.Contains(null)) { Console.WriteLine("Unknown key in " + combo); return; }
    foreach (var k in keys) k.Press();
    // All the keys are down for exactly this one frame. Their release is seen on the next step,
    // which the command loop does not add for "key".
    Frames.Step();
    foreach (var k in keys) k.Release();
}

void State()
{
    string V(Vector3 v) => string.Format(inv, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);
    string R(Rect? r) => r == null ? "none" : string.Format(inv, "[x {0:0}-{1:0}, y {2:0}-{3:0}]", r.Value.xMin, r.Value.xMax, r.Value.yMin, r.Value.yMax);
    // A kind outside the valid trinket range is printed as "buff" followed by its number.
    string Name(SpellBrigadeTrinkets.Core.TrinketKind k) => SpellBrigadeTrinkets.Core.Trinkets.IsValid((int)k) ? SpellBrigadeTrinkets.Core.Trinkets.Of(k).Name : "buff " + (int)k;
    Console.WriteLine(string.Format(inv, "== state at {0:0.00} s, wizard {1}{2} ==", Time.time, me, network == null ? " (solo)" : network.IsServer ? " (host)" : " (client)"));
    // Reads HostDirector's private static dictionary named Orbs by reflection. Each value is
    // expected to carry an Info field holding an OrbInfo.
    var lying = (System.Collections.IDictionary)typeof(HostDirector).GetField("Orbs", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    Console.WriteLine($"host lying: {lying.Count}{(HostDirector.Active ? "" : " (no mission under this host)")}");
    foreach (var orb in lying.Values)
    {
        var info = (SpellBrigadeTrinkets.Core.OrbInfo)orb.GetType().GetField("Info")!.GetValue(orb)!;
        Console.WriteLine($"  lying #{info.Id} {Name(info.Kind)} at {V(new Vector3(info.X, info.Y, info.Z))}");
    }
    foreach (var o in ClientView.Orbs.Values)
        Console.WriteLine(string.Format(inv, "  orb #{0} {1} at {2}, seen {3:0.0} s", o.Info.Id, Name(o.Info.Kind), V(new Vector3(o.Info.X, o.Info.Y, o.Info.Z)), Time.time - o.BornGameTime));
    foreach (var b in ClientView.Buffs)
        Console.WriteLine(string.Format(inv, "  buff: wizard {0} {1}, {2:0.0} s left of {3:0.0}", b.Client, Name(b.Kind), b.End - Time.time, b.Full));
    foreach (var c in BuffHud.Counters())
        Console.WriteLine(string.Format(inv, "  hud badge: {0} shows {1} ({2:0.0} s left)", Name(c.Kind), c.Text, c.Left));
    Console.WriteLine($"hud: bar {R(HudPlacer.Bar)}, row {R(HudPlacer.LastRow)}, banner {(BuffHud.BannerShown ? "shown" : "hidden")}");
    var manager = Singleton<GameplayPlayerManager>.Instance;
    // Stats are printed only while both a mission and the player manager exist.
    if (mission != null && manager != null)
        foreach (var (client, wizard) in mission.Wizards)
            Console.WriteLine($"wizard {client}: " + string.Join(", ", Enum.GetValues<StatType>().Select(s => string.Format(inv, "{0} {1:0.##}", s, manager.GetStatFor(client, s))))
                + $", gold {wizard.Gold}, invulnerable {wizard.GetComponent<PlayerStats>().IsInvulnerable}, at {V(wizard.transform.position)}");
    Console.WriteLine("gamble: " + (gamble == null ? "Arcane Row not loaded" : $"{gamble.GetProperty("PullsLeft")!.GetValue(null)} pulls left, CanGamble {gamble.GetProperty("CanGamble")!.GetValue(null)}"));
    Console.WriteLine($"spawn sounds played: {FMODUnity.RuntimeManager.Played.Count}");
    // Shown is invoked by reflection, and only the size of the collection it returns is printed.
    Console.WriteLine("beams: " + (beams == null ? "Loot Beams not loaded" : ((System.Collections.ICollection)beams.GetMethod("Shown")!.Invoke(null, null)!).Count.ToString(inv)));
}

// What the mod put on the screen: its own objects, kept across scenes.
void Dump()
{
    // Walks the tree depth first, indenting two spaces per level, and shows a SpriteRenderer in
    // preference to an Image when an object has both.
    void Print(Transform t, int depth)
    {
        var go = t.gameObject;
        var sprite = go.GetComponent<SpriteRenderer>();
        var image = go.GetComponent<Image>();
        var look = sprite != null ? $" sprite {sprite.sprite?.name ?? "none"} colour {sprite.color}{(sprite.enabled ? "" : " (off)")}"
            : image != null ? $" image {image.sprite?.name ?? "none"} colour {image.color}{(image.enabled ? "" : " (off)")}" : "";
        Console.WriteLine($"{new string(' ', depth * 2)}{go.name}{(go.activeSelf ? "" : " (inactive)")} at {t.position} scale {t.lossyScale}{look}");
        for (var i = 0; i < t.childCount; i++) Print(t.GetChild(i), depth + 1);
    }
    // FindObjectsOfTypeAll also returns inactive objects. The filter keeps only roots kept across
    // scenes whose names start with the mod's prefix.
    foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>()))
        if (o is GameObject go && go.transform.parent == null && go.scene.name == "DontDestroyOnLoad" && go.name.StartsWith("SpellBrigadeTrinkets"))
            Print(go.transform, 0);
}

void Api()
{
    var ids = new List<int>(); var at = new List<Vector3>(); var colours = new List<Color>(); var icons = new List<Sprite>(); var names = new List<string>();
    // Pickups fills the five lists in parallel and returns how many entries it added, so index i
    // lines up across all of them.
    var n = TrinketsApi.Pickups(ids, at, colours, icons, names);
    Console.WriteLine($"TrinketsApi.Pickups: {n}");
    for (var i = 0; i < n; i++) Console.WriteLine($"  #{ids[i]} {names[i]} at {at[i]} colour {colours[i]} icon {icons[i]?.name ?? "none"}");
}
