// Stand-in for the RPG plug-in local.warrior.rpg, which cannot be had here: the player's class, the Hunter's
// wolf summoned with H, and the HUD elements (progress HUD, spell hint, hunter health bar) that the add-on
// moves. Plugin and HunterCompanion share this assembly, as the add-on expects.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Warrior.Core
{
    public class Progression
    {
        public string ClassId = "";
    }
}

namespace Warrior.Mod
{
    /// <summary>
    /// Marks the Hunter's wolf.
    /// </summary>
    public class HunterCompanion : MonoBehaviour
    {
        private void Awake()
        {
        }
    }

    [BepInPlugin("local.warrior.rpg", "Warrior RPG", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;

        public Warrior.Core.Progression _state = new Warrior.Core.Progression();
        public string _progressHudClassId = "";
        public ZDOID _hunterPet;
        public RectTransform _progressHud;
        public Component _spellHint;
        public Component _hunterHealth;

        private void Awake()
        {
            Instance = this;
            _progressHud = HudElement("ProgressHud", "", new Vector2(0f, 1f), Vector2.zero);
            _spellHint = HudElement("SpellHint", "Aim & Press H to Set Upon", new Vector2(0.5f, 0f), new Vector2(0f, 140f)).GetComponent<Image>();
            _hunterHealth = HudElement("HunterHealth", "Wolf HP", new Vector2(0.5f, 0f), new Vector2(0f, 110f)).GetComponent<Image>();
            Logger.LogInfo("Loaded");
        }

        public void ChooseClass(string classId)
        {
            _state.ClassId = classId;
            _progressHudClassId = classId;
            _progressHud.Find("Text").GetComponent<TextMeshProUGUI>().text = classId.ToUpper() + " LV 1";
            Logger.LogInfo("Class chosen: " + classId);
        }

        private void Update()
        {
            // H summons a Hunter's wolf beside the player while none lives.
            Player player = Player.m_localPlayer;
            if (player == null || !Input.GetKeyDown(KeyCode.H) || !string.Equals(_state.ClassId, "hunter", StringComparison.OrdinalIgnoreCase)) return;
            if (ZNetScene.instance.FindInstance(_hunterPet) != null) return;
            GameObject wolf = new GameObject("Wolf", typeof(Rigidbody), typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable));
            wolf.transform.position = player.transform.position + new Vector3(2f, 0f, 0f);
            wolf.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
            _hunterPet = wolf.GetComponent<ZNetView>().GetZDO().m_uid;
            // The wolf is marked last, once it is set up as the player's pet.
            wolf.AddComponent<HunterCompanion>();
            Logger.LogInfo("Hunter wolf summoned");
        }

        /// <summary>
        /// Lays the progress HUD at its own place each frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            _progressHud.anchoredPosition = new Vector2(120f, -40f);
        }

        private static RectTransform HudElement(string name, string text, Vector2 anchor, Vector2 position)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.anchoredPosition = position;
            GameObject label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(rt, false);
            label.GetComponent<TextMeshProUGUI>().text = text;
            return rt;
        }
    }
}
