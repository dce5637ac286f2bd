// Stand-in for the game's HUD, camera, animation and equipment visuals, network views and scene,
// localization, version and utilities: plain state of a local, single-player game.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public Image m_crosshair;
    /// <summary>Stand-in only: how often the stamina bar flashed empty.</summary>
    public int m_staminaFlashes;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool InRadial() => false;
    public void StaminaBarEmptyFlash() { m_staminaFlashes++; }
}

/// <summary>Keeps its camera 3 m behind the local player's eye along the look direction, and turns
/// the player with it when the player always rotates with the camera.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var look = player.GetLookDir().normalized;
        transform.position = player.GetEyePoint() - look * 3f;
        transform.rotation = Quaternion.LookRotation(look);
        var flat = Vector3.ProjectOnPlane(look, Vector3.up);
        if (player.AlwaysRotateCamera() && flat.sqrMagnitude > 1e-6f) player.transform.rotation = Quaternion.LookRotation(flat);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnAnimatorIK(int layerIndex) { }
}

public class VisEquipment : MonoBehaviour
{
    GameObject m_leftItemInstance;
    /// <summary>Stand-in only: the game makes this visual when the item is equipped.</summary>
    public void SetLeftItemInstance(GameObject instance) { m_leftItemInstance = instance; }
}

public class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(string name, bool value) { GetComponentInChildren<Animator>()?.SetBool(name, value); }
}

/// <summary>Every object here is local, so every view is valid and owned.</summary>
public class ZNetView : MonoBehaviour
{
    public bool IsValid() => true;
    public bool IsOwner() => true;
}

/// <summary>The game's objects go through the engine's own destroy, which takes effect at the end
/// of the frame: until then an object is only inactive, and still compares as alive.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly System.Collections.Generic.List<GameObject> m_destroyed = new System.Collections.Generic.List<GameObject>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void Destroy(GameObject go) { go.SetActive(false); m_destroyed.Add(go); }

    void LateUpdate()
    {
        foreach (var go in m_destroyed) Object.Destroy(go);
        m_destroyed.Clear();
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;

    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            var child = aParent.GetChild(i);
            if (child.gameObject.name == aName) return child;
            var found = FindChild(child, aName);
            if (found) return found;
        }
        return null;
    }
}

public static class Game
{
    public static float m_durabilityRate = 1f;
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>Stand-in only: the language chosen in the game's settings.</summary>
    public string m_language = "English";
    string GetSelectedLanguage() => m_language;
}

public static class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => "0.0 (stand-in)";
}
