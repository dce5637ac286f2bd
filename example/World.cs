/*
 * Builds the test scene in one call and returns handles to its key objects. The static geometry
 * consists of plain box colliders. The grappling hook is an item whose attack names a projectile
 * prefab, which in turn names a grappling-point prefab to spawn on hit. The player is a rigid body
 * with a human-rigged visual that holds the hook's visual in its left hand. The prefabs are made
 * with GameObject.Prefab, so Engine leaves them out of the frame loop until Instantiate copies
 * them into the scene.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>The host's part: a small world with ground, a cliff, an overhead beam, a pillar, a box
/// that blocks grappling, another character, and the local player holding the hook.</summary>
public sealed class World
{
    public Player Player;
    public PlayerController Controller;
    public ItemDrop.ItemData Hook;
    public GameObject Cliff, Beam, Pillar, Blocker, Npc, WeaponVisual;
    public Animator Animator;
    public Image Crosshair;

    /// <summary>
    /// The collider is centred on the object, so size is the full extent: Ground, centred at y -0.5
    /// with height 1, has its top at y 0.
    /// </summary>
    static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>
    /// Parenting with worldPositionStays false keeps local coordinates, so localPosition is
    /// measured from the parent's origin and rotation.
    /// </summary>
    static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    public static World Build()
    {
        var w = new World();
        Box("Ground", new Vector3(0f, -.5f, 0f), new Vector3(200f, 1f, 200f));
        // Face at z 15, x -10..10, top at y 10.
        w.Cliff = Box("Cliff", new Vector3(0f, 5f, 20f), new Vector3(20f, 10f, 10f));
        // Spans x -3..3, y 8..9 and z 4..6, so it hangs clear above the ground in front of the
        // cliff.
        w.Beam = Box("Beam", new Vector3(0f, 8.5f, 5f), new Vector3(6f, 1f, 2f));
        // Spans x 1.14..2.14, y 0..3 and z 4.01..5.01.
        w.Pillar = Box("Pillar", new Vector3(1.64f, 1.5f, 4.51f), new Vector3(1f, 3f, 1f));
        // Spans x -7..-5, y 0..2 and z 7..9, and it carries the GrapplingBlocker component.
        w.Blocker = Box("Blocker", new Vector3(-6f, 1f, 8f), new Vector3(2f, 2f, 2f));
        w.Blocker.AddComponent<GrapplingBlocker>();
        // Has the same 0.8 by 1.8 by 0.8 box as the player's body, standing on the ground from y 0
        // to 1.8.
        w.Npc = Box("Npc", new Vector3(6f, .9f, 8f), new Vector3(.8f, 1.8f, .8f));
        w.Npc.AddComponent<Character>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        var hud = new GameObject("Hud");
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var crosshair = new GameObject("Crosshair", typeof(RectTransform));
        crosshair.transform.SetParent(hud.transform, false);
        // With the stub's 1920 by 1080 screen, this places the crosshair at (960, 540), the screen
        // centre.
        crosshair.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        ((RectTransform)crosshair.transform).sizeDelta = new Vector2(32f, 32f);
        w.Crosshair = crosshair.AddComponent<Image>();
        hud.AddComponent<Hud>().m_crosshair = w.Crosshair;

        // Hook: projectile prefab spawning a grappling point prefab.
        var point = GameObject.Prefab("GrapplingPoint");
        // A prefab is outside the scene, so this GrapplingPoint gets no Awake or frame messages
        // until a copy of it is instantiated.
        point.AddComponent<GrapplingPoint>().m_maxLength = 30f;
        point.AddComponent<ZNetView>();
        point.AddComponent<LineRenderer>();
        var projectilePrefab = GameObject.Prefab("GrapplingHookProjectile");
        var projectile = projectilePrefab.AddComponent<Projectile>();
        // The point prefab is wired as the projectile's spawn on hit, and the projectile prefab as
        // the hook's attack projectile just below, so one attack leads through both.
        projectile.m_ttl = 1f; projectile.m_gravity = 5f; projectile.m_rayRadius = .1f; projectile.m_drag = 0f; projectile.m_spawnOnHit = point;
        w.Hook = new ItemDrop.ItemData { m_dropPrefab = GameObject.Prefab("GrapplingHook") };
        w.Hook.m_shared.m_attack.m_attackProjectile = projectilePrefab;
        w.Hook.m_shared.m_attack.m_projectileVel = 40f;
        w.Hook.m_shared.m_attack.m_attackHeight = 1.4f;

        // Player: body, visual with a human animator, hands and the hook's visual.
        var player = new GameObject("Player");
        // The body box is centred at y 0.9 with height 1.8, so it reaches from the player's origin
        // at its feet up to 1.8.
        player.AddComponent<Rigidbody>();
        var body = player.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, .9f, 0f); body.size = new Vector3(.8f, 1.8f, .8f);
        player.AddComponent<ZNetView>();
        player.AddComponent<ZSyncAnimation>();
        w.Controller = player.AddComponent<PlayerController>();
        var visual = Child("Visual", player.transform, Vector3.zero);
        w.Animator = visual.AddComponent<Animator>();
        w.Animator.isHuman = true;
        // Bones maps HumanBodyBones to the child transforms. The upper arm sits at 1.45 up, and
        // the hands sit at 1.1 up and 0.2 forward, each 0.25 to its side.
        w.Animator.Bones[HumanBodyBones.RightUpperArm] = Child("RightUpperArm", visual.transform, new Vector3(.2f, 1.45f, 0f)).transform;
        w.Animator.Bones[HumanBodyBones.RightHand] = Child("RightHand", visual.transform, new Vector3(.25f, 1.1f, .2f)).transform;
        var leftHand = Child("LeftHand", visual.transform, new Vector3(-.25f, 1.1f, .2f)).transform;
        w.Animator.Bones[HumanBodyBones.LeftHand] = leftHand;
        visual.AddComponent<CharacterAnimEvent>();
        w.WeaponVisual = Child("GrapplingHook", leftHand, new Vector3(0f, 0f, .1f));
        // Turning 90 degrees about right sends forward (0, 0, 1) to (0, -1, 0), so Loaded's
        // forward points down in the hand's frame.
        Child("Loaded", w.WeaponVisual.transform, new Vector3(0f, 0f, .3f)).transform.localRotation = Quaternion.AngleAxis(90f, Vector3.right);
        visual.AddComponent<VisEquipment>().SetLeftItemInstance(w.WeaponVisual);
        // AddComponent sends Awake at once, so everything already on the object is visible to
        // Player's Awake; m_visual is the exception, since it is set only afterwards.
        w.Player = player.AddComponent<Player>();
        w.Player.m_visual = visual;
        // The same ItemData instance is both in the inventory and equipped; Program's unequip
        // clears only m_leftItem and leaves it in the inventory.
        w.Player.GetInventory().m_inventory.Add(w.Hook);
        w.Player.m_leftItem = w.Hook;
        return w;
    }
}
