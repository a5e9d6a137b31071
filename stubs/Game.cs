// Stand-in for the game, which cannot be had here: the classes in its global namespace that the plug-in and
// the RPG plug-in's stand-in use, each doing plainly what its callers ask, and World.Start, which builds the
// GUI canvas, HUD, message HUD, item database, scene and a local player. No server, no rendering, no network:
// RPCs run in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public void Damage(float amount)
    {
        if (IsDead()) return;
        m_health -= amount;
        if (IsDead()) OnDeath();
    }

    /// <summary>
    /// A dead character leaves play.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        // A dead character is only deactivated here, so its components drop out of
        // FindObjectsByType and ZNetScene.FindInstance, while the game destroys the object.
        gameObject.SetActive(false);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public string m_name = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public string GetPlayerName()
    {
        return m_name;
    }
}

/// <summary>
/// Moves the local player with W, A, S and D while no game UI takes the input.
/// </summary>
public class PlayerController : MonoBehaviour
{
    public float m_speed = 5f;

    private void Update()
    {
        if (InInventoryEtc()) return;
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1f;
        if (Input.GetKey(KeyCode.S)) move.z -= 1f;
        if (Input.GetKey(KeyCode.D)) move.x += 1f;
        if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        if (move.magnitude == 0f) return;
        transform.forward = move * (1f / move.magnitude);
        transform.position += transform.forward * (m_speed * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool InInventoryEtc()
    {
        return Menu.AnyGuiVisible();
    }
}

/// <summary>
/// Locks the cursor while no game UI shows, and frees it while one does.
/// </summary>
public class GameCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool ui = Menu.AnyGuiVisible();
        ZCursor.LockState = ui ? CursorLockMode.None : CursorLockMode.Locked;
        if (ui) ZCursor.Show();
        else ZCursor.Hide();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState = CursorLockMode.Locked;
    public static bool IsVisible;

    public static void Show() => IsVisible = true;
    public static void Hide() => IsVisible = false;
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 20f;
    public float m_speed = 8f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target)
    {
        return Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
    }

    protected void MoveTowards(Vector3 goal, float stopDistance, float dt)
    {
        Vector3 to = goal - transform.position;
        float d = to.magnitude;
        if (d <= stopDistance) return;
        transform.position += to * (Math.Min(m_speed * dt, d - stopDistance) / d);
    }
}

/// <summary>
/// Each update takes the nearest enemy it senses and runs at it, biting when close; with no target it
/// follows its follow target, else it returns to its patrol point.
/// </summary>
public class MonsterAI : BaseAI
{
    public float m_biteDamage = 25f;

    private Character m_targetCreature;
    private GameObject m_follow;
    private Vector3? m_patrolPoint;

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void ResetPatrolPoint()
    {
        m_patrolPoint = transform.position;
    }

    private void Update()
    {
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (m_targetCreature == null || m_targetCreature.IsDead() || !CanSenseTarget(m_targetCreature))
        {
            Character self = GetComponent<Character>();
            m_targetCreature = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
                .Where(c => c != self && !(c is Player) && c.GetComponent<Tameable>() == null && !c.IsDead() && CanSenseTarget(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        }
        if (m_targetCreature != null)
        {
            MoveTowards(m_targetCreature.transform.position, 1.5f, dt);
            if (Vector3.Distance(m_targetCreature.transform.position, transform.position) <= 2f) m_targetCreature.Damage(m_biteDamage * dt);
        }
        else if (m_follow != null)
        {
            MoveTowards(m_follow.transform.position, 3f, dt);
        }
        else if (m_patrolPoint.HasValue)
        {
            MoveTowards(m_patrolPoint.Value, 0f, dt);
        }
        return true;
    }
}

public struct ZDOID
{
    public long m_id;

    public ZDOID(long id)
    {
        m_id = id;
    }

    public bool IsNone()
    {
        return m_id == 0;
    }
}

public static class ZDOVars
{
    public static readonly string s_tamedName = "TamedName";
    public static readonly string s_tamedNameAuthor = "TamedNameAuthor";
}

/// <summary>
/// A networked object's stored values, by key, and the session that owns it.
/// </summary>
public class ZDO
{
    public const long LocalSession = 1;

    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    public ZDOID m_uid { get; }
    public long m_owner = LocalSession;

    public void Set(string key, int value) => m_values[key] = value;
    public void Set(string key, string value) => m_values[key] = value;

    public int GetInt(string key, int defaultValue = 0)
    {
        return m_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
    }

    public string GetString(string key, string defaultValue = "")
    {
        return m_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    }
}

public class ZNetView : MonoBehaviour
{
    private static long s_nextId = 1;

    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        m_zdo = new ZDO(new ZDOID(s_nextId++));
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.LocalSession;

    public void Register<T1, T2>(string name, Action<long, T1, T2> handler)
    {
        m_rpcs[name] = handler;
    }

    /// <summary>
    /// Runs the handler registered under name, as the owner would on receiving the call.
    /// </summary>
    public void InvokeRPC(string name, params object[] args)
    {
        if (m_rpcs.TryGetValue(name, out Delegate handler))
        {
            // The handler always gets LocalSession as the sender, where in the game it gets the
            // calling peer's id.
            handler.DynamicInvoke(new object[] { ZDO.LocalSession }.Concat(args).ToArray());
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake()
    {
        instance = this;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).FirstOrDefault(v => v.IsValid() && v.GetZDO().m_uid.m_id == id.m_id);
        return view?.gameObject;
    }
}

/// <summary>
/// A tamed creature's name, set through the SetName RPC.
/// </summary>
public class Tameable : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string, string>("SetName", RPC_SetName);
    }

    public void SetName(string name)
    {
        m_nview.InvokeRPC("SetName", name, Player.m_localPlayer?.GetPlayerName() ?? "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetName(long sender, string name, string authorId)
    {
        m_nview.GetZDO().Set(ZDOVars.s_tamedName, name);
        m_nview.GetZDO().Set(ZDOVars.s_tamedNameAuthor, authorId);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        System.Console.WriteLine("[MessageHud " + type + "] " + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public bool IsChatDialogWindowVisible() => m_visible;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;

    /// <summary>
    /// Whether any game UI that takes the input is showing: the inventory, chat, console or menu.
    /// </summary>
    public static bool AnyGuiVisible()
    {
        return InventoryGui.IsVisible() || IsVisible() || Console.IsVisible() || (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible());
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public Sprite m_icon;

        public Sprite GetIcon() => m_icon;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.FirstOrDefault(i => i.name == name);
    }
}

public static class World
{
    /// <summary>
    /// Builds the world that a plug-in finds when the game has loaded, and returns the local player.
    /// </summary>
    public static Player Start()
    {
        GameObject gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        GameObject hud = Add(gui.transform, "hud", typeof(Hud));
        Hud.instance.m_rootObject = Add(hud.transform, "hudroot");
        GameObject inventory = Add(gui.transform, "Inventory_screen", typeof(InventoryGui));
        Add(inventory.transform, "root/Skills/SkillsFrame/bkg", typeof(Image));
        Add(inventory.transform, "root/Skills/SkillsFrame/Skills/SkillList", typeof(Image));
        Add(inventory.transform, "root/Skills/SkillsFrame/Skills/SkillList/SkillElement/levelbar/leveltext", typeof(TextMeshProUGUI));
        Add(inventory.transform, "root/Skills/SkillsFrame/Closebutton", typeof(Image), typeof(Button));
        Add(inventory.transform, "root/Skills/SkillsFrame/topic", typeof(TextMeshProUGUI));
        new GameObject("_GameMain", typeof(ZNetScene), typeof(MessageHud), typeof(Chat), typeof(GameCamera), typeof(ObjectDB));
        foreach (string item in new[] { "TrophyWolf", "ShieldWood", "WolfPelt", "StaffShield" })
        {
            GameObject prefab = new GameObject(item, typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_icon = new Sprite();
            prefab.SetActive(false);
            ObjectDB.instance.m_items.Add(prefab);
        }
        GameObject player = new GameObject("Player", typeof(ZNetView), typeof(Player), typeof(PlayerController));
        Player.m_localPlayer = player.GetComponent<Player>();
        Player.m_localPlayer.m_name = "Ragnar";
        return Player.m_localPlayer;
    }

    private static GameObject Add(Transform parent, string path, params Type[] components)
    {
        string[] parts = path.Split('/');
        for (int i = 0; i < parts.Length - 1; i++)
        {
            parent = parent.Find(parts[i]) ?? Add(parent, parts[i]).transform;
        }
        GameObject go = new GameObject(parts[parts.Length - 1], new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }
}
