using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.Scenes;
using Assets.Scripts.Items;
using Assets.Scripts.Network;
using Assets.Scripts.Test;
using Ijusan.SoundManager;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Builds in code what the game's scene and prefabs hold, and runs the typed commands. The tests build
/// the same scene through this class.
/// </summary>
public static class ArenaScene
{
    /// <summary>
    /// Clear names this layer "Obstacle", and the obstacle object built in Start is put on it.
    /// </summary>
    public const int ObstacleLayer = 8;

    /// <summary>The arena: builds the scene, then starts the server and the local client.</summary>
    public static NetworkManagerCustom Start()
    {
        // Clearing first keeps objects, the clock, pending continuations and connections from an
        // earlier build out of this one.
        Clear();
        var clips = ScriptableObject.CreateInstance<AudioClipsInfo>();
        // The clip order matters because a sound is picked by its index string. Shotgun and Bullet
        // use "0" (fire), Grenade "1", Mine "2" and Explosion "3". Turret and Doppelganger leave
        // the string null, which parses to no index, so they play nothing.
        clips.clips = new[] { "fire", "grenade", "mine", "explosion" }.Select(n => new AudioClip { name = n }).ToArray();
        var projectiles = ScriptableObject.CreateInstance<ProjectilesData>();
        // Set throws MissingMemberException at build time if the member name is not found on the
        // type or any base type.
        Set(projectiles, "Projectiles", Projectiles());

        // These are built with Engine.Prefab, so they stay out of the scene and only serve as
        // templates for the game code.
        var itemsController = Engine.Prefab("NetworkItemsController").AddComponent<NetworkItemsController>();
        Set(itemsController, "_projectilesData", projectiles);
        Set(itemsController, "_audioClipsInfo", clips);
        var matchService = Engine.Prefab("NetworkMatchService").AddComponent<NetworkMatchService>();
        Set(matchService, "_itemsControllerPrefab", itemsController);
        // Character gives the player a 0.5 radius collider and a Health text child. The player
        // also needs a Rigidbody and CharacterMovement to move.
        var player = Character<Player>("Player");
        player.gameObject.AddComponent<Rigidbody>();
        player.gameObject.AddComponent<CharacterMovement>();
        Set(player, "_muzzle", Child(player.gameObject, "Muzzle"));

        var manager = new GameObject("NetworkManager").AddComponent<NetworkManagerCustom>();
        // With round robin over the two start points, at x = -3 and x = 3, successive players
        // alternate between them.
        manager.playerSpawnMethod = PlayerSpawnMethod.RoundRobin;
        Set(manager, "_matchServicePrefab", matchService);
        Set(manager, "_playerPrefab", player);
        Set(manager, "_startPositions", new List<Transform> { Place(new GameObject("Start 1"), -3, 0), Place(new GameObject("Start 2"), 3, 0) });

        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0, 10, 0);
        camera.gameObject.AddComponent<SmoothFollow>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        ProjectilesPanel(projectiles);
        // The obstacle stands at (0, 0, 4) with a collider of radius 1, on the layer Clear has
        // named.
        var obstacle = new GameObject("Obstacle") { layer = ObstacleLayer };
        Place(obstacle, 0, 4);
        obstacle.AddComponent<SphereCollider>().radius = 1;
        obstacle.AddComponent<ProjectileObstacle>();

        // Every prefab and field must be wired before this call, because the server and client use
        // them as soon as they start.
        manager.StartServer();
        manager.StartClient();
        return manager;
    }

    /// <summary>The match simulator scene.</summary>
    public static Test StartMatchSimulator()
    {
        // This runs the same Clear as Start, so a simulator run can follow an arena run in the
        // same process.
        Clear();
        return new GameObject("Test").AddComponent<Test>();
    }

    static void Clear()
    {
        // Engine.Reset also sets the frame count and milliseconds back to zero and reinstalls the
        // frame loop's synchronisation context.
        Engine.Reset();
        NetworkServer.Shutdown();
        NetworkClient.Shutdown();
        LayerMask.NameLayer(ObstacleLayer, "Obstacle");
    }

    /// <summary>One offered projectile of each usage logic, then the explosion and the turret's bullet that they name by id.</summary>
    static ProjectileData[] Projectiles()
    {
        // Only the three moving projectiles get a Rigidbody (body: true). Pellet and Grenade share
        // the Projectile component and differ only in their data.
        var pellet = Item<Projectile>("Pellet", 0.2f, body: true);
        var grenade = Item<Projectile>("Grenade", 0.2f, body: true);
        var bullet = Item<Bullet>("Bullet", 0.2f, body: true);
        var decoy = Item<ArenaItem>("Doppelganger", 0.5f);
        var mine = Item<Mine>("Mine", 0.5f);
        var turret = Character<Turret>("Turret");
        var sight = Child(turret.gameObject, "Sight");
        // The turret's Sight child carries a radius 8 sphere, whose trigger listener is handed to
        // the turret.
        sight.AddComponent<SphereCollider>().radius = 8;
        Set(turret, "_colliderTriggerListener", sight.AddComponent<ColliderTriggerListener>());
        var explosion = Engine.Prefab("Explosion").AddComponent<Explosion>();
        var wave = Child(explosion.gameObject, "ShockWave");
        // The shock wave starts at zero scale.
        wave.transform.localScale = Vector3.zero;
        wave.AddComponent<SphereCollider>();
        wave.AddComponent<Renderer>().material = new Material();
        Set(explosion, "_shockWave", wave.AddComponent<ShockWave>());

        // The array is not in id order: id 7 comes before 5 and 6, so lookups must go by Id, not
        // position. The last two entries are marked not selectable. Each argument array is passed
        // as it is to its usage logic.
        return new[]
        {
            Data(1, "Shotgun", ItemLogicName.SimpleItemUsageLogic, pellet, parts: 3, speed: (10, 12), spread: 0.05f, range: 10, deltaHealth: -10, delayAfterUse: 500, sound: "0"),
            Data(2, "Grenade", ItemLogicName.SimpleGrenadeUsageLogic, grenade, speed: (8, 8), delayAfterUse: 1000, sound: "1", arguments: new[] { 5f, 1000 }),
            Data(3, "Mine", ItemLogicName.MineUsageLogic, mine, delayAfterUse: 1000, sound: "2", arguments: new[] { 2f, 1000, 200, 5 }),
            Data(4, "Turret", ItemLogicName.TurretUsageLogic, turret, delayAfterUse: 1000, arguments: new[] { 5000f, 30, 1000, 6, 500 }),
            Data(7, "Doppelganger", ItemLogicName.DoppelgangerUsageLogic, decoy, delayAfterUse: 5000, arguments: new[] { 5000f }),
            Data(5, "Explosion", ItemLogicName.None, explosion, speed: (0.5f, 0.5f), range: 4, deltaHealth: -30, sound: "3", arguments: new[] { 50f }, selectable: false),
            Data(6, "Bullet", ItemLogicName.SimpleItemUsageLogic, bullet, speed: (15, 15), range: 8, deltaHealth: -5, sound: "0", selectable: false),
        };
    }

    /// <summary>
    /// Any parameter left out takes its default. For example, speed (0, 0), no spread or range, no
    /// arguments and selectable true.
    /// </summary>
    static ProjectileData Data(int id, string name, ItemLogicName logic, ArenaObject prefab, int parts = 1, (float min, float max) speed = default,
        float spread = 0, float range = 0, int deltaHealth = 0, int delayAfterUse = 0, string sound = null, float[] arguments = null, bool selectable = true)
    {
        var data = ScriptableObject.CreateInstance<ProjectileData>();
        // The Unity object name and the serialised Name field are both set, and they hold the same
        // text.
        data.name = name;
        Set(data, "Id", id);
        Set(data, "Name", name);
        Set(data, "LogicName", logic);
        Set(data, "ArenaObjectPrefab", prefab);
        Set(data, "PartsCount", parts);
        Set(data, "SpeedMin", speed.min);
        Set(data, "SpeedMax", speed.max);
        // One spread value fills both the minimum and the maximum, so dispersal never varies.
        Set(data, "DispersalValueMin", spread);
        Set(data, "DispersalValueMax", spread);
        Set(data, "MaxDistanceOfFly", range);
        Set(data, "DeltaHealth", deltaHealth);
        // This curve falls linearly from 1 at 0 to 0.2 at 1. At 0.5 its value is 0.6.
        Set(data, "DeltaHealthCurve", AnimationCurve.Linear(0, 1, 1, 0.2f));
        Set(data, "DelaysBeforeProjectilesMilliseconds", new[] { 0 });
        Set(data, "DelayAfterUseMilliseconds", delayAfterUse);
        Set(data, "FireSoundIndexString", sound);
        // A null argument list becomes an empty array, so the data never holds null here.
        Set(data, "Arguments", arguments ?? Array.Empty<float>());
        Set(data, "IsSelectable", selectable);
        return data;
    }

    /// <summary>
    /// Adds a sphere collider of the given radius, then a Rigidbody only when body is true, and
    /// adds the component T last, which is returned.
    /// </summary>
    static T Item<T>(string name, float radius, bool body = false) where T : Component
    {
        var prefab = Engine.Prefab(name);
        prefab.AddComponent<SphereCollider>().radius = radius;
        if (body) prefab.AddComponent<Rigidbody>();
        return prefab.AddComponent<T>();
    }

    static T Character<T>(string name) where T : ArenaCharacter
    {
        var character = Item<T>(name, 0.5f);
        // The text is assigned to the field under its spelling "_heathText"; Set fails if the
        // field has a different name.
        Set(character, "_heathText", Child(character.gameObject, "Health").AddComponent<TMP_Text>());
        return character;
    }

    /// <summary>
    /// The button is a prefab with a Label text. The panel itself is a scene object, with a Buttons
    /// container and a Chosen text for the selected projectile.
    /// </summary>
    static void ProjectilesPanel(ProjectilesData projectiles)
    {
        var button = Engine.Prefab("ProjectileButton").AddComponent<ProjectileButton>();
        Set(button, "_name", Child(button.gameObject, "Label").AddComponent<TMP_Text>());
        var panel = new GameObject("ProjectilesPanel").AddComponent<ProjectilesPanel>();
        Set(panel, "_projectilesData", projectiles);
        Set(panel, "_container", Child(panel.gameObject, "Buttons").transform);
        Set(panel, "_buttonPrefab", button.gameObject);
        Set(panel, "_nameOfChosenProjectile", Child(panel.gameObject, "Chosen").AddComponent<TMP_Text>());
    }

    /// <summary>
    /// Only the parent is set; the child's position is left as the engine creates it.
    /// </summary>
    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    /// <summary>
    /// y is always 0, so every placed object sits on the ground plane. The transform is returned so
    /// it can go straight into the start list.
    /// </summary>
    static Transform Place(GameObject go, float x, float z)
    {
        go.transform.position = new Vector3(x, 0, z);
        return go.transform;
    }

    /// <summary>Sets a serialised field or property, as Unity's inspector does.</summary>
    static void Set(object target, string member, object value)
    {
        // The walk uses DeclaredOnly on each type from the runtime type up, because private
        // members of a base class are not found through a derived type. At each level a field wins
        // over a property. A value of the wrong type makes SetValue throw.
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                                       System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            if (type.GetField(member, all) is { } field)
            {
                field.SetValue(target, value);
                return;
            }
            if (type.GetProperty(member, all) is { } property)
            {
                property.SetValue(target, value);
                return;
            }
        }
        throw new MissingMemberException(target.GetType().Name, member);
    }

    /// <summary>Runs one typed command, then one frame (wait runs its seconds of frames).</summary>
    public static void Command(string line)
    {
        // Blank or space-only lines split to nothing and return at once, so no frame runs.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // Numbers are parsed in the invariant culture, so "0.5" works in any locale. A missing
        // word throws, and Program logs the error.
        float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "key":
                // Input set here is seen in the frame that runs at the end, because Step starts by
                // moving pending input into the current frame.
                Input.Press(Enum.Parse<KeyCode>(words[1]));
                break;
            case "button":
                Input.PressButton(words[1]);
                break;
            case "click":
                Input.Click(Number(1), Number(2));
                break;
            case "ui":
                // The label is the rest of the line joined by single spaces, matched exactly
                // against any child text of a button. If no button matches, First throws.
                var label = string.Join(' ', words.Skip(1));
                Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                    .First(b => b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label)).onClick.Invoke();
                break;
            case "move":
                // Axes stay as set across frames until another move, so "move 0 0" is needed to
                // stop.
                Input.SetAxis("Horizontal", Number(1));
                Input.SetAxis("Vertical", Number(2));
                break;
            case "join":
                NetworkManager.singleton.ConnectClient();
                break;
            case "leave":
                // The word is a server connection id. An id with no connection throws.
                NetworkServer.connections[int.Parse(words[1])].Disconnect();
                break;
            case "wait":
                // Wait runs its own frames and skips the extra step. Run rounds seconds by 0.02,
                // so "wait 1" runs 50 frames.
                Engine.Run(Number(1));
                return;
            case "scene":
                // Scene only prints the tree and runs no frame. Print skips inactive children.
                foreach (var root in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null))
                    Print(root, 0);
                return;
            default:
                // An unknown command logs a warning and runs no frame.
                Debug.LogWarning($"Unknown command: {line}");
                return;
        }
        Engine.Step();
    }

    static void Print(Transform t, int depth)
    {
        var text = t.GetComponent<TMP_Text>()?.text;
        // Each line is indented two spaces per depth, then shows the name and world position, plus
        // the text in quotes when the object has a TMP_Text.
        Console.WriteLine($"{new string(' ', 2 * depth)}{t.name} {t.position}{(text == null ? "" : $" \"{text}\"")}");
        for (int i = 0; i < t.childCount; i++)
            if (t.GetChild(i).gameObject.activeInHierarchy) Print(t.GetChild(i), depth + 1);
    }
}
