/*
 * Adds a stance and recall command layer for the host plugin's Hunter class wolf companion, plus
 * HUD repositioning, using BepInEx config, Harmony patches and reflection into the host plugin's
 * private fields. Awake binds config, resolves the reflected fields and applies patches. Update
 * then runs each frame: it finds the local player's wolf, throttles class and pet checks to 1 s
 * and 1.5 s, and opens or closes the command window on the configured key. All state is static, so
 * the window buttons, the HUD badge and the LateUpdate postfix share the same CurrentStance,
 * StayPosition and cached wolf references. Stance choices go both into these statics and into the
 * player's and wolf's ZDOs, and the wolf's tamed name is mirrored between the wolf's ZDO and the
 * player's own data so a wolf without a name can be given the saved one.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using Warrior.Mod;
using UnityEngine.UI;
using TMPro;

namespace OathboundAddon
{
    /// <summary>
    /// The hard dependency makes BepInEx load this plugin only after the plugin with GUID
    /// local.warrior.rpg, and not at all when that plugin is absent.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("local.warrior.rpg", BepInDependency.DependencyFlags.HardDependency)]
    public class OathboundAddonPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.dormerio.valheim.oathboundaddon";
        public const string ModName = "Oathbound Addon";
        public const string ModVersion = "1.0.1";

        public static OathboundAddonPlugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// Created with ModGUID as its id, so UnpatchSelf in OnDestroy removes only the patches
        /// made through this instance.
        /// </summary>
        private Harmony _harmony;

        // Direct access to MonsterAI's private target creature field
        public static AccessTools.FieldRef<MonsterAI, Character> TargetCreatureRef;

        // Reflection bindings for the host plugin's fields
        private static FieldInfo _pluginInstanceField;
        /// <summary>
        /// Each FieldInfo stays null when the host type or field is not found; every reader checks
        /// for null before use, so a missing field disables just the feature that needs it.
        /// </summary>
        private static FieldInfo _stateField;
        private static FieldInfo _progressHudClassIdField;
        private static FieldInfo _hunterPetField;
        private static FieldInfo _progressHudField;
        private static FieldInfo _spellHintField;
        private static FieldInfo _hunterHealthField;

        // Key for persisting the companion wolf name
        public const string SavedWolfNameKey = "oathbound.addon.wolfname";

        // Configuration
        public static ConfigEntry<KeyCode> CommandWindowKey;
        /// <summary>
        /// Decides how Update closes the window: when true, releasing the key closes it; when
        /// false, a second press closes it.
        /// </summary>
        public static ConfigEntry<bool> HoldMode;
        public static ConfigEntry<bool> ShowHudBadge;
        public static ConfigEntry<float> BadgePosX;
        public static ConfigEntry<float> BadgePosY;
        public static ConfigEntry<float> AbilityPromptOffsetX;
        public static ConfigEntry<float> AbilityPromptOffsetY;
        public static ConfigEntry<float> ProgressHudOffsetX;
        public static ConfigEntry<float> ProgressHudOffsetY;

        // Stance state
        public static WolfStance CurrentStance = WolfStance.FreeHunt;
        /// <summary>
        /// Set only by OpenCommandWindow and CloseCommandWindow; CloseCommandWindow returns early
        /// when it is false, so it has to match whether _windowUi is shown.
        /// </summary>
        public static bool IsWindowOpen = false;
        /// <summary>
        /// World position of the wolf captured when the Stay stance is set; it stays at zero until
        /// then and other stances do not clear it.
        /// </summary>
        public static Vector3 StayPosition = Vector3.zero;

        // Cached companion references for robust stance/recall handling
        public static HunterCompanion ActiveCompanion;
        /// <summary>
        /// Null or a dead wolf both mean no usable companion, and Update, SetHudBadgeVisible and
        /// CloseCommandWindow check both together. The four companion references are set and
        /// cleared together only in RegisterCompanion.
        /// </summary>
        public static Character ActiveWolfCharacter;
        public static MonsterAI ActiveWolfMonsterAI;
        public static BaseAI ActiveWolfBaseAI;

        // ZDO key for syncing stance state across clients
        public const string ZdoStanceKey = "oathbound.addon.stance";

        // UI Skinning template references
        private static bool _skinsLoaded = false;
        /// <summary>
        /// Templates taken from the inventory skills frame; any of them may stay null, and
        /// SkinImage and CreateText then fall back to plain components.
        /// </summary>
        private static Image _panelSkin;
        private static Image _cardSkin;
        private static Button _buttonSkin;
        private static TMP_Text _headingSkin;
        private static TMP_Text _detailSkin;

        // UI objects
        private static GameObject _windowUi;
        /// <summary>
        /// Both UI roots are built lazily on first use and destroyed in OnDestroy.
        /// </summary>
        private static GameObject _hudBadgeObj;
        private static TextMeshProUGUI _hudBadgeText;
        /// <summary>
        /// Indexed by card 0 to 3 in the order FREE HUNT, STAY, HEEL, RECALL; filled in
        /// EnsureCommandWindowBuilt and restyled by UpdateCardStates.
        /// </summary>
        private static TextMeshProUGUI[] _cardStateTexts = new TextMeshProUGUI[4];
        private static Image[] _cardBackgrounds = new Image[4];

        // Cached RectTransforms, original positions, and skip-guards to eliminate per-frame GC and child traversals
        private static RectTransform _cachedProgressHudRt = null;
        /// <summary>
        /// Copy of ProgressHudOffsetX/Y refreshed by UpdateProgressHudOffset, so the per-frame
        /// postfix reads one Vector2 instead of two config entries.
        /// </summary>
        private static Vector2 _cachedProgressHudOffset = Vector2.zero;
        /// <summary>
        /// Identity of the last seen element plus its position before any offset; when the host
        /// replaces the element, the new one's position becomes the base.
        /// </summary>
        private static Component _lastSpellHint = null;
        private static Vector2 _baseSpellHintPos = Vector2.zero;
        private static bool _hasBaseSpellHintPos = false;
        private static Component _lastHunterHealth = null;
        private static Vector2 _baseHunterHealthPos = Vector2.zero;
        private static bool _hasBaseHunterHealthPos = false;
        /// <summary>
        /// NaN so the first comparison in ApplyOathboundHudOffsets counts as a change, since NaN is
        /// unequal to every float, itself included.
        /// </summary>
        private static float _lastAppliedPromptX = float.NaN;
        private static float _lastAppliedPromptY = float.NaN;

        // Dynamic wolf name tracking guards
        private static Character _lastNamedWolf;
        /// <summary>
        /// False until ApplySavedWolfName finishes for _lastNamedWolf; SaveWolfName resets it so
        /// the next call runs in full again.
        /// </summary>
        private static bool _wolfNameApplied = false;

        // Cached plugin instance for fast zero-allocation lookups
        private static object _cachedPluginInstance = null;

        /// <summary>
        /// Time.time thresholds for the throttled work in Update; starting at 0 makes the first
        /// frame run both.
        /// </summary>
        private static float _nextPetSearchTime = 0f;
        private static float _nextHudCheckTime = 0f;

        /// <summary>
        /// Config entries are bound before their handlers are attached and before
        /// UpdateProgressHudOffset seeds the cached offset. Reflected fields are resolved before
        /// the LateUpdate postfix is attached, because the postfix reads _progressHudField. Each
        /// risky step has its own try block, so one failure does not stop the rest.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Bind keybind and UI configurations
            CommandWindowKey = Config.Bind("Controls", "CommandWindowKey", KeyCode.G, "Key to open/toggle the Hunter Companion command window.");
            HoldMode = Config.Bind("Controls", "HoldMode", false, "If true, hold key to display window and release to close. If false (default), press key to toggle window.");
            ShowHudBadge = Config.Bind("UI", "ShowHudBadge", true, "Show the subtle, semi-transparent wolf stance badge on your HUD.");
            BadgePosX = Config.Bind("UI", "BadgePosX", 0.5f, "Horizontal screen position of the HUD stance badge (0.0 to 1.0, 0.5 = center).");
            BadgePosY = Config.Bind("UI", "BadgePosY", 0.88f, "Vertical screen position of the HUD stance badge (0.0 = top, 1.0 = bottom).");
            AbilityPromptOffsetX = Config.Bind("UI", "AbilityPromptOffsetX", 0f, "Horizontal offset (X) for the class ability prompt text and companion health bar.");
            AbilityPromptOffsetY = Config.Bind("UI", "AbilityPromptOffsetY", 0f, "Vertical offset (Y) for the class ability prompt text and companion health bar.");
            ProgressHudOffsetX = Config.Bind("UI", "ProgressHudOffsetX", 0f, "Horizontal offset (X) for the Oathbound class level and XP progress bar.");
            ProgressHudOffsetY = Config.Bind("UI", "ProgressHudOffsetY", 0f, "Vertical offset (Y) for the Oathbound class level and XP progress bar.");

            // Config change handlers
            AbilityPromptOffsetX.SettingChanged += (s, e) => ApplyOathboundHudOffsets();
            AbilityPromptOffsetY.SettingChanged += (s, e) => ApplyOathboundHudOffsets();
            ProgressHudOffsetX.SettingChanged += (s, e) => UpdateProgressHudOffset();
            ProgressHudOffsetY.SettingChanged += (s, e) => UpdateProgressHudOffset();

            // A badge that already exists moves at once; before it is built, EnsureHudBadgeBuilt
            // reads these config values directly.
            BadgePosX.SettingChanged += (s, e) => UpdateBadgePosition();
            BadgePosY.SettingChanged += (s, e) => UpdateBadgePosition();

            // Seeds the cached offset from the loaded config, since the SettingChanged handlers
            // fire only on later changes.
            UpdateProgressHudOffset();

            // Bind private field reference directly!
            try
            {
                // On failure TargetCreatureRef stays null, and SetStance and TriggerRecall then
                // skip clearing the wolf's target.
                TargetCreatureRef = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to bind TargetCreatureRef: " + ex.Message);
            }

            // Cache Oathbound plugin reflection fields
            try
            {
                // The host plugin type is looked up by name in the assembly that defines
                // HunterCompanion; if it is not found, every reflected field stays null.
                Type oathboundPluginType = typeof(HunterCompanion).Assembly.GetType("Warrior.Mod.Plugin");
                if (oathboundPluginType != null)
                {
                    _pluginInstanceField = AccessTools.Field(oathboundPluginType, "Instance");
                    _stateField = AccessTools.Field(oathboundPluginType, "_state");
                    _progressHudClassIdField = AccessTools.Field(oathboundPluginType, "_progressHudClassId");
                    _hunterPetField = AccessTools.Field(oathboundPluginType, "_hunterPet");
                    _progressHudField = AccessTools.Field(oathboundPluginType, "_progressHud");
                    _spellHintField = AccessTools.Field(oathboundPluginType, "_spellHint");
                    _hunterHealthField = AccessTools.Field(oathboundPluginType, "_hunterHealth");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to reflect Oathbound Plugin fields: " + ex.Message);
            }

            // Each patch class goes through TryPatch on its own, so one that fails to bind is
            // logged and the rest still apply.
            _harmony = new Harmony(ModGUID);
            TryPatch(typeof(Patch_MonsterAI_UpdateAI));
            TryPatch(typeof(Patch_BaseAI_CanSenseTarget));
            TryPatch(typeof(Patch_HunterCompanion_Awake));
            TryPatch(typeof(Patch_Character_OnDeath));
            TryPatch(typeof(Patch_GameCamera_UpdateMouseCapture));
            TryPatch(typeof(Patch_PlayerController_InInventoryEtc));
            TryPatch(typeof(Patch_Tameable_RPC_SetName));

            // Hook Oathbound LateUpdate postfix for ProgressHud positioning
            try
            {
                // The host's LateUpdate is patched by MethodInfo because its type is only known
                // here as a runtime Type. Harmony then calls OnOathboundLateUpdatePostfix after
                // each LateUpdate and passes the host instance as __instance.
                Type oathboundPluginType = typeof(HunterCompanion).Assembly.GetType("Warrior.Mod.Plugin");
                if (oathboundPluginType != null)
                {
                    MethodInfo lateUpdateMethod = AccessTools.Method(oathboundPluginType, "LateUpdate");
                    if (lateUpdateMethod != null)
                    {
                        MethodInfo postfixMethod = AccessTools.Method(typeof(OathboundAddonPlugin), "OnOathboundLateUpdatePostfix");
                        _harmony.Patch(lateUpdateMethod, postfix: new HarmonyMethod(postfixMethod));
                        Log.LogInfo("Successfully hooked Oathbound Plugin.LateUpdate for ProgressHud positioning.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to hook Oathbound LateUpdate: " + ex.Message);
            }

            Log.LogInfo($"Oathbound Addon v{ModVersion} initialization complete!");
        }

        /// <summary>
        /// PatchAll(Type) applies the Harmony annotations of the given class; an exception is
        /// logged with the class name instead of ending Awake.
        /// </summary>
        private void TryPatch(Type t)
        {
            try
            {
                _harmony.PatchAll(t);
                Log.LogInfo("Successfully applied patch: " + t.Name);
            }
            catch (Exception e)
            {
                Log.LogError("Failed to apply patch " + t.Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Removes every patch made under ModGUID and destroys the window and badge objects; the
        /// static fields keep their values.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            if (_windowUi != null)
            {
                Destroy(_windowUi);
            }
            if (_hudBadgeObj != null)
            {
                Destroy(_hudBadgeObj);
            }
        }

        /// <summary>
        /// The single place where the cached wolf references change. Null clears all four and hides
        /// the badge. Otherwise the wolf's Character, MonsterAI and BaseAI are cached, the saved
        /// name is reapplied, and the badge text is refreshed and shown unless the command window
        /// is open.
        /// </summary>
        public static void RegisterCompanion(HunterCompanion comp)
        {
            if (comp == null)
            {
                ActiveCompanion = null;
                ActiveWolfCharacter = null;
                ActiveWolfMonsterAI = null;
                ActiveWolfBaseAI = null;
                SetHudBadgeVisible(false);
                return;
            }
            ActiveCompanion = comp;
            ActiveWolfCharacter = comp.GetComponent<Character>();
            ActiveWolfMonsterAI = comp.GetComponent<MonsterAI>();
            ActiveWolfBaseAI = comp.GetComponent<BaseAI>();
            ApplySavedWolfName(ActiveWolfCharacter);
            UpdateHudBadge();
            SetHudBadgeVisible(!IsWindowOpen);
        }

        /// <summary>
        /// Per frame, in order: reapply the HUD offsets every 1.5 s for any class; bail out and
        /// hide the UI when the local player is missing, dead or not a Hunter; refresh the
        /// companion every 1.5 s; handle close conditions; then the command key. The close checks
        /// return before the key branch, so on a frame where Escape or a hold-mode release closes
        /// the window, the key branch does not run.
        /// </summary>
        void Update()
        {
            // Reapply the HUD offsets every 1.5s
            if (Time.time >= _nextHudCheckTime)
            {
                _nextHudCheckTime = Time.time + 1.5f;
                ApplyOathboundHudOffsets();
            }

            Player p = Player.m_localPlayer;
            // IsLocalPlayerHunter makes a real check at most once per second, so after a class
            // change the window and badge can take up to a second to close.
            if (p == null || p.IsDead() || !IsLocalPlayerHunter(p))
            {
                if (IsWindowOpen)
                {
                    CloseCommandWindow();
                }
                if (_hudBadgeObj != null && _hudBadgeObj.activeSelf)
                {
                    _hudBadgeObj.SetActive(false);
                }
                return;
            }

            // Periodically find and register our Hunter pet companion (every 1.5s) to save CPU
            if (Time.time >= _nextPetSearchTime)
            {
                _nextPetSearchTime = Time.time + 1.5f;
                // A live wolf only has its name rechecked, and ApplySavedWolfName returns at once
                // for a wolf it has already handled.
                if (ActiveWolfCharacter == null || ActiveWolfCharacter.IsDead())
                {
                    FindLocalHunterPet(p);
                }
                else
                {
                    ApplySavedWolfName(ActiveWolfCharacter);
                }
            }

            // Close conditions while the window is open
            if (IsWindowOpen)
            {
                if (ActiveWolfCharacter == null || ActiveWolfCharacter.IsDead())
                {
                    CloseCommandWindow();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    CloseCommandWindow();
                    return;
                }

                // In hold mode, releasing the command key closes the window; in toggle mode the
                // same key is handled below as a second press.
                if (HoldMode.Value && Input.GetKeyUp(CommandWindowKey.Value))
                {
                    CloseCommandWindow();
                    return;
                }
            }

            // Open Window Keybind
            if (Input.GetKeyDown(CommandWindowKey.Value))
            {
                if (IsWindowOpen)
                {
                    CloseCommandWindow();
                }
                else
                {
                    bool chatOpen = Chat.instance != null && Chat.instance.IsChatDialogWindowVisible();
                    bool consoleOpen = Console.IsVisible();
                    bool inventoryOpen = InventoryGui.IsVisible();
                    bool menuOpen = Menu.IsVisible();

                    // The window opens only when no chat, console, inventory or menu is showing,
                    // so the key does not interfere with those screens.
                    if (!chatOpen && !consoleOpen && !inventoryOpen && !menuOpen)
                    {
                        if (!IsLocalPlayerHunter(p))
                        {
                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#E74C3C>Wolf Command: Only available for Hunter class</color>");
                        }
                        else
                        {
                            // A dead or missing wolf triggers one immediate search, so a
                            // just-summoned wolf can be commanded without waiting for the 1.5 s
                            // poll.
                            if (ActiveWolfCharacter == null || ActiveWolfCharacter.IsDead())
                            {
                                FindLocalHunterPet(p);
                            }
                            if (ActiveWolfCharacter == null || ActiveWolfCharacter.IsDead())
                            {
                                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#E67E22>Wolf Command: Wolf not summoned (Aim & Press H to call)</color>");
                            }
                            else
                            {
                                OpenCommandWindow(p, ActiveWolfCharacter);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the skins and builds the window on first use. It then shows the window, refreshes
        /// the card highlights, frees and shows the cursor, and hides the badge. If the window
        /// cannot be built because InventoryGui is not present yet, nothing changes and
        /// IsWindowOpen stays false.
        /// </summary>
        public static void OpenCommandWindow(Player player, Character pet)
        {
            if (player == null || pet == null) return;

            LoadUiSkins();
            EnsureCommandWindowBuilt(player, pet);
            if (_windowUi != null)
            {
                _windowUi.SetActive(true);
                UpdateCardStates();
                IsWindowOpen = true;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                SetHudBadgeVisible(false);
            }
        }

        /// <summary>
        /// Returns at once when the window is already closed. The cursor is relocked only if the
        /// player exists and no inventory, chat or menu is open, so closing does not take the
        /// cursor away from those screens. The badge then shows only when a live wolf is cached.
        /// </summary>
        public static void CloseCommandWindow()
        {
            if (!IsWindowOpen) return;

            IsWindowOpen = false;
            if (_windowUi != null)
            {
                _windowUi.SetActive(false);
            }
            if (Player.m_localPlayer != null && !InventoryGui.IsVisible())
            {
                bool chatOpen = Chat.instance != null && Chat.instance.IsChatDialogWindowVisible();
                if (!chatOpen && !Menu.IsVisible())
                {
                    ZCursor.LockState = CursorLockMode.Locked;
                    ZCursor.Hide();
                }
            }
            SetHudBadgeVisible(ActiveWolfCharacter != null && !ActiveWolfCharacter.IsDead());
        }

        // --- UI DYNAMIC SKINNER ---
        private static void LoadUiSkins()
        {
            // Reloads when the panel template has been destroyed, even after a successful load.
            // _skinsLoaded is set only when the skills frame is found, so a miss is retried on the
            // next call.
            if (_skinsLoaded && _panelSkin != null) return;
            if (InventoryGui.instance == null) return;

            try
            {
                // Templates are found by fixed child paths under the inventory GUI; a path that
                // does not resolve leaves that template null.
                Transform skillsFrame = InventoryGui.instance.transform.Find("root/Skills/SkillsFrame");
                if (skillsFrame != null)
                {
                    _panelSkin = skillsFrame.Find("bkg")?.GetComponent<Image>();
                    _cardSkin = skillsFrame.Find("Skills/SkillList")?.GetComponent<Image>();
                    _buttonSkin = skillsFrame.Find("Closebutton")?.GetComponent<Button>();
                    _headingSkin = skillsFrame.Find("topic")?.GetComponent<TMP_Text>();
                    _detailSkin = skillsFrame.Find("Skills/SkillList/SkillElement/levelbar/leveltext")?.GetComponent<TMP_Text>();
                    _skinsLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Log?.LogWarning("Failed to load native UI skins: " + ex.Message);
            }
        }

        /// <summary>
        /// y is a downward distance and is negated into anchoredPosition, so with the top-left
        /// pivot and anchors callers pass, y = 16 puts the element 16 units below its parent's top
        /// edge. SetParent with worldPositionStays false keeps these local layout values.
        /// </summary>
        private static RectTransform CreateRect(Transform parent, string name, float x, float y, float w, float h, Vector2 pivot, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.pivot = pivot;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>
        /// Copies sprite, type, material and pixels-per-unit from a template when one is given;
        /// otherwise the image is a flat color. raycastTarget starts false, so callers that need
        /// clicks set it true afterwards, as the panel, the cards and the close button do.
        /// </summary>
        private static Image SkinImage(RectTransform rt, Image template, Color color)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            if (template != null)
            {
                img.sprite = template.sprite;
                img.type = template.type;
                img.material = template.material;
                img.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
            }
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Always anchored and pivoted at the parent's top-left through CreateRect. The skin
        /// supplies only the font and shared material; size, color and alignment come from the
        /// arguments.
        /// </summary>
        private static TextMeshProUGUI CreateText(Transform parent, string name, string text, float x, float y, float w, float h, float size, TMP_Text skin, Color color, TextAlignmentOptions alignment)
        {
            RectTransform rt = CreateRect(parent, name, x, y, w, h, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1));
            TextMeshProUGUI tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (skin != null)
            {
                tmp.font = skin.font;
                tmp.fontSharedMaterial = skin.fontSharedMaterial;
            }
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.textWrappingMode = TextWrappingModes.PreserveWhitespace;
            tmp.richText = true;
            tmp.raycastTarget = false;
            tmp.text = text;
            return tmp;
        }

        /// <summary>
        /// Returns the icon of the item prefab with that name, or null when the object database,
        /// prefab, ItemDrop or item data is missing, or when any step throws.
        /// </summary>
        private static Sprite GetItemIcon(string prefabName)
        {
            try
            {
                if (ObjectDB.instance != null)
                {
                    GameObject itemGo = ObjectDB.instance.GetItemPrefab(prefabName);
                    if (itemGo != null)
                    {
                        ItemDrop drop = itemGo.GetComponent<ItemDrop>();
                        if (drop != null && drop.m_itemData != null)
                        {
                            return drop.m_itemData.GetIcon();
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds once; later calls return because _windowUi is set. The card handlers read
        /// Player.m_localPlayer and ActiveWolfCharacter at click time, so the built window keeps
        /// working after the wolf is replaced.
        /// </summary>
        private static void EnsureCommandWindowBuilt(Player player, Character pet)
        {
            if (_windowUi != null || InventoryGui.instance == null) return;

            _windowUi = new GameObject("OathboundHunterCommandWindow", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Shares the inventory GUI's parent and has its own overlay canvas sorted one above
            // the inventory's canvas, so it draws on top of it.
            _windowUi.transform.SetParent(InventoryGui.instance.transform.parent, false);

            Canvas canvas = _windowUi.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = InventoryGui.instance.GetComponentInParent<Canvas>().sortingOrder + 1;

            CanvasScaler scaler = _windowUi.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales from a 1280 by 800 reference and weighs width and height equally (0.5), so
            // the fixed 800 by 310 panel scales with the screen resolution.
            scaler.referenceResolution = new Vector2(1280f, 800f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            float panelW = 800f;
            float panelH = 310f;
            RectTransform panelRt = CreateRect(_windowUi.transform, "Panel", 0f, 0f, panelW, panelH, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            panelRt.anchoredPosition = Vector2.zero;
            Image panelBkg = SkinImage(panelRt, _panelSkin, new Color(0.12f, 0.1f, 0.08f, 0.96f));
            // The panel takes raycasts so clicks on its empty area do not reach UI elements behind
            // it.
            panelBkg.raycastTarget = true;

            CreateText(panelRt, "Title", "HUNTER COMPANION COMMANDS", 24f, 16f, 720f, 34f, 24f, _headingSkin, new Color(1f, 0.85f, 0.4f), TextAlignmentOptions.Center);
            CreateText(panelRt, "Subtitle", "Click a command to set stance · Press Esc to close · Aim & Press H to Set Upon", 24f, 50f, 720f, 22f, 13f, _detailSkin, new Color(0.8f, 0.75f, 0.65f), TextAlignmentOptions.Center);

            // A top-left at x = 756 with width 28 ends at 784, 16 units inside the right edge of
            // the 800-wide panel.
            RectTransform closeBtnRt = CreateRect(panelRt, "CloseBtn", 756f, 14f, 28f, 28f, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1));
            Image closeBtnImg = SkinImage(closeBtnRt, _cardSkin, new Color(0.35f, 0.2f, 0.18f, 0.95f));
            closeBtnImg.raycastTarget = true;
            Button closeBtn = closeBtnRt.gameObject.AddComponent<Button>();
            closeBtn.targetGraphic = closeBtnImg;
            if (_buttonSkin != null) closeBtn.colors = _buttonSkin.colors;
            closeBtn.onClick.AddListener(() => CloseCommandWindow());
            CreateText(closeBtnRt, "Text", "X", 0f, 2f, 28f, 24f, 16f, _headingSkin, Color.white, TextAlignmentOptions.Center);

            string[] names = { "FREE HUNT", "STAY", "HEEL", "RECALL" };
            string[] descs = { 
                "Aggressive. Wolf attacks nearby enemies freely.", 
                "Guard Ground. Wolf holds its current position.", 
                "Passive. Stays glued to your heel; never attacks.", 
                "Emergency. Clears aggro target and dashes to your side." 
            };
            // Item prefab names whose icons decorate the cards; a name that does not resolve
            // leaves the grey placeholder set below.
            string[] icons = { "TrophyWolf", "ShieldWood", "WolfPelt", "StaffShield" };

            float cardW = 360f;
            float cardH = 96f;
            // Two by two grid. Columns at 30 and 410 with 360-wide cards leave a 20-unit gap (390
            // to 410) and 30-unit side margins in the 800-wide panel. Rows at 80 and 192 with
            // 96-high cards leave 16 units between them and end at 288 of the panel's 310 height.
            float[] xPositions = { 30f, 410f, 30f, 410f };
            float[] yPositions = { 80f, 80f, 192f, 192f };

            for (int i = 0; i < 4; i++)
            {
                // Copied each iteration so every click handler keeps its own card index rather
                // than the shared loop variable.
                int index = i;
                float x = xPositions[i];
                float y = yPositions[i];

                RectTransform cardRt = CreateRect(panelRt, "Card_" + names[i], x, y, cardW, cardH, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1));
                Image cardBkg = SkinImage(cardRt, _cardSkin, new Color(0.18f, 0.15f, 0.12f, 0.95f));
                cardBkg.raycastTarget = true;
                _cardBackgrounds[i] = cardBkg;

                Button cardBtn = cardRt.gameObject.AddComponent<Button>();
                cardBtn.targetGraphic = cardBkg;
                if (_buttonSkin != null) cardBtn.colors = _buttonSkin.colors;
                cardBtn.onClick.AddListener(() =>
                {
                    Player p = Player.m_localPlayer;
                    Character pt = ActiveWolfCharacter;
                    if (p != null && pt != null)
                    {
                        // Cards 0 to 2 cast their index straight to WolfStance, so the first three
                        // entries of names and descs have to stay in that enum's numeric order;
                        // card 3 is the recall action. The window closes after any click, even
                        // when no player or wolf is available.
                        if (index < 3) SetStance((WolfStance)index, p, pt);
                        else TriggerRecall(p, pt);
                    }
                    CloseCommandWindow();
                });

                RectTransform iconRt = CreateRect(cardRt, "Icon", 12f, 12f, 42f, 42f, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1));
                Image iconImg = iconRt.gameObject.AddComponent<Image>();
                Sprite itemIcon = GetItemIcon(icons[i]);
                if (itemIcon != null)
                {
                    iconImg.sprite = itemIcon;
                    iconImg.preserveAspect = true;
                    iconImg.color = Color.white;
                }
                else
                {
                    iconImg.color = new Color(0.4f, 0.35f, 0.3f, 0.6f);
                }
                iconImg.raycastTarget = false;

                // The recall card's name gets a reddish tint that sets it apart from the three
                // stance cards.
                Color nameColor = (i == 3) ? new Color(0.95f, 0.5f, 0.4f) : new Color(0.95f, 0.85f, 0.5f);
                CreateText(cardRt, "Name", names[i], 62f, 10f, 286f, 34f, 16f, _headingSkin, nameColor, TextAlignmentOptions.Left);
                CreateText(cardRt, "Desc", descs[i], 14f, 52f, 332f, 20f, 11.5f, _detailSkin, new Color(0.78f, 0.76f, 0.72f), TextAlignmentOptions.Left);
                _cardStateTexts[i] = CreateText(cardRt, "State", "Click to select", 14f, 72f, 332f, 18f, 11f, _detailSkin, new Color(0.6f, 0.6f, 0.6f), TextAlignmentOptions.Left);
            }
        }

        /// <summary>
        /// Highlights the card whose index equals CurrentStance cast to int and resets the other
        /// two stance cards. The recall card always keeps the same label and color because it runs
        /// an action rather than holding a state.
        /// </summary>
        private static void UpdateCardStates()
        {
            for (int i = 0; i < 4; i++)
            {
                if (_cardStateTexts[i] == null) continue;
                if (i < 3)
                {
                    WolfStance stance = (WolfStance)i;
                    if (CurrentStance == stance)
                    {
                        _cardStateTexts[i].text = "<color=#F1C40F>★ ACTIVE STANCE</color>";
                        if (_cardBackgrounds[i] != null) _cardBackgrounds[i].color = new Color(0.28f, 0.22f, 0.12f, 0.98f);
                    }
                    else
                    {
                        _cardStateTexts[i].text = "<color=#95A5A6>Click to select</color>";
                        if (_cardBackgrounds[i] != null) _cardBackgrounds[i].color = new Color(0.18f, 0.15f, 0.12f, 0.95f);
                    }
                }
                else
                {
                    _cardStateTexts[i].text = "<color=#E67E22>Click to execute</color>";
                    if (_cardBackgrounds[i] != null) _cardBackgrounds[i].color = new Color(0.24f, 0.14f, 0.14f, 0.95f);
                }
            }
        }

        /// <summary>
        /// Needs the HUD root and returns without building when it is missing; SetHudBadgeVisible
        /// then tries again on each later call. The badge is a 170 by 26 rect whose point anchor
        /// sits at the fraction (BadgePosX, BadgePosY) of the HUD root.
        /// </summary>
        public static void EnsureHudBadgeBuilt()
        {
            if (_hudBadgeObj != null || Hud.instance == null || Hud.instance.m_rootObject == null) return;

            try
            {
                LoadUiSkins();
                _hudBadgeObj = new GameObject("OathboundHunterHudBadge", typeof(RectTransform));
                _hudBadgeObj.transform.SetParent(Hud.instance.m_rootObject.transform, false);

                RectTransform rt = _hudBadgeObj.GetComponent<RectTransform>();
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchorMin = new Vector2(BadgePosX.Value, BadgePosY.Value);
                rt.anchorMax = new Vector2(BadgePosX.Value, BadgePosY.Value);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(170f, 26f);

                Image bg = SkinImage(rt, _cardSkin, new Color(0.08f, 0.08f, 0.08f, 0.85f));
                bg.raycastTarget = false;

                _hudBadgeText = CreateText(rt, "Text", "WOLF: " + GetStanceName(CurrentStance).ToUpper(), 0f, 2f, 170f, 22f, 12f, _headingSkin, new Color(0.95f, 0.82f, 0.4f, 0.95f), TextAlignmentOptions.Center);
                _hudBadgeText.fontStyle = FontStyles.Bold;
            }
            catch (Exception ex)
            {
                Log?.LogWarning("Failed to build native HUD badge: " + ex.Message);
            }
        }

        public static void SetHudBadgeVisible(bool visible)
        {
            // Hides on any failing condition: a false request, the badge disabled in config, a
            // non-Hunter player, or no live wolf. Only when all of them pass is the badge built if
            // needed, refreshed and activated.
            if (!visible || !ShowHudBadge.Value || !IsLocalPlayerHunter(Player.m_localPlayer) || ActiveWolfCharacter == null || ActiveWolfCharacter.IsDead())
            {
                if (_hudBadgeObj != null && _hudBadgeObj.activeSelf)
                {
                    _hudBadgeObj.SetActive(false);
                }
                return;
            }

            if (_hudBadgeObj == null) EnsureHudBadgeBuilt();
            UpdateHudBadge();
            if (_hudBadgeObj != null && !_hudBadgeObj.activeSelf)
            {
                _hudBadgeObj.SetActive(true);
            }
        }

        /// <summary>
        /// Changes only the text and leaves visibility to SetHudBadgeVisible. Before the badge
        /// exists it does nothing, and the badge takes the current stance when it is built.
        /// </summary>
        public static void UpdateHudBadge()
        {
            if (_hudBadgeText != null)
            {
                _hudBadgeText.text = "WOLF: " + GetStanceName(CurrentStance).ToUpper();
            }
        }

        /// <summary>
        /// anchorMin equals anchorMax, so the anchor is a point, and a zero anchoredPosition
        /// centres the badge on it.
        /// </summary>
        public static void UpdateBadgePosition()
        {
            if (_hudBadgeObj != null)
            {
                RectTransform rt = _hudBadgeObj.GetComponent<RectTransform>();
                if (rt != null)
                {
                    Vector2 pos = new Vector2(BadgePosX.Value, BadgePosY.Value);
                    rt.anchorMin = pos;
                    rt.anchorMax = pos;
                    rt.anchoredPosition = Vector2.zero;
                }
            }
        }

        public static void UpdateProgressHudOffset()
        {
            _cachedProgressHudOffset = new Vector2(ProgressHudOffsetX.Value, ProgressHudOffsetY.Value);
        }

        /// <summary>
        /// Runs after each host LateUpdate. A zero offset returns before any lookup. The host's
        /// progress HUD RectTransform is read once by reflection and cached, and each call adds the
        /// offset to its anchoredPosition. For example, with offsets (20, -10) an element the host
        /// placed at (0, 50) ends that frame at (20, 40).
        /// </summary>
        public static void OnOathboundLateUpdatePostfix(object __instance)
        {
            if (_cachedProgressHudOffset == Vector2.zero)
            {
                return;
            }

            if (_cachedProgressHudRt == null && _progressHudField != null && __instance != null)
            {
                _cachedProgressHudRt = _progressHudField.GetValue(__instance) as RectTransform;
            }

            if (_cachedProgressHudRt != null)
            {
                _cachedProgressHudRt.anchoredPosition += _cachedProgressHudOffset;
            }
        }

        public static void ApplyOathboundHudOffsets()
        {
            // With both offsets at zero and no base captured yet, nothing is touched. Once a base is
            // captured, a return to zero puts the elements back on it.
            if (AbilityPromptOffsetX.Value == 0f && AbilityPromptOffsetY.Value == 0f && !_hasBaseSpellHintPos && !_hasBaseHunterHealthPos) return;

            try
            {
                object pluginInst = GetPluginInstance();
                if (pluginInst == null) return;

                // True when either config value differs from what was last written. Capturing a
                // new base below also forces it true, and that flag carries into the health-bar
                // block, so both elements are rewritten together.
                bool valChanged = (_lastAppliedPromptX != AbilityPromptOffsetX.Value || _lastAppliedPromptY != AbilityPromptOffsetY.Value);

                // 1. Spell hint
                if (_spellHintField != null)
                {
                    Component spellHint = _spellHintField.GetValue(pluginInst) as Component;
                    if (spellHint != null)
                    {
                        RectTransform hintRt = spellHint.GetComponent<RectTransform>();
                        if (hintRt != null)
                        {
                            // A new element instance, or one with no base yet, takes its current
                            // position as the base. For example, base (100, -40) with offsets (15,
                            // -5) yields (115, -45), and setting both offsets back to 0 returns it
                            // to (100, -40).
                            if (spellHint != _lastSpellHint || !_hasBaseSpellHintPos)
                            {
                                _lastSpellHint = spellHint;
                                _baseSpellHintPos = hintRt.anchoredPosition;
                                _hasBaseSpellHintPos = true;
                                valChanged = true;
                            }

                            if (valChanged)
                            {
                                hintRt.anchoredPosition = _baseSpellHintPos + new Vector2(AbilityPromptOffsetX.Value, AbilityPromptOffsetY.Value);
                            }
                        }
                    }
                    else
                    {
                        // With the element gone, the base is forgotten so that a recreated element
                        // gets its position captured fresh.
                        _lastSpellHint = null;
                        _hasBaseSpellHintPos = false;
                    }
                }

                // 2. Hunter health bar
                if (_hunterHealthField != null)
                {
                    Component hunterHealth = _hunterHealthField.GetValue(pluginInst) as Component;
                    if (hunterHealth != null)
                    {
                        RectTransform hhRt = hunterHealth.GetComponent<RectTransform>();
                        if (hhRt != null)
                        {
                            if (hunterHealth != _lastHunterHealth || !_hasBaseHunterHealthPos)
                            {
                                _lastHunterHealth = hunterHealth;
                                _baseHunterHealthPos = hhRt.anchoredPosition;
                                _hasBaseHunterHealthPos = true;
                                valChanged = true;
                            }

                            if (valChanged)
                            {
                                hhRt.anchoredPosition = _baseHunterHealthPos + new Vector2(AbilityPromptOffsetX.Value, AbilityPromptOffsetY.Value);
                            }
                        }
                    }
                    else
                    {
                        _lastHunterHealth = null;
                        _hasBaseHunterHealthPos = false;
                    }
                }

                // Recorded after both elements are handled, so the next 1.5 s call from Update
                // skips the rewrite when nothing changed.
                _lastAppliedPromptX = AbilityPromptOffsetX.Value;
                _lastAppliedPromptY = AbilityPromptOffsetY.Value;
            }
            catch (Exception ex)
            {
                Log?.LogWarning("Error applying Oathbound HUD offsets: " + ex.Message);
            }
        }

        /// <summary>
        /// True for the cached wolf or for any object carrying HunterCompanion, not only the local
        /// player's.
        /// </summary>
        public static bool IsWolfCompanion(GameObject go)
        {
            if (go == null) return false;
            if (ActiveWolfCharacter != null && go == ActiveWolfCharacter.gameObject) return true;
            if (go.GetComponent<HunterCompanion>() != null) return true;
            return false;
        }

        /// <summary>
        /// Writes the name both to the player's m_customData and to the player's ZDO. A null or
        /// empty name removes the custom-data entry and stores an empty string in the ZDO.
        /// Resetting _wolfNameApplied first makes the next ApplySavedWolfName run in full.
        /// </summary>
        public static void SaveWolfName(string name)
        {
            _wolfNameApplied = false;

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                if (player.m_customData != null)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        player.m_customData.Remove(SavedWolfNameKey);
                    }
                    else
                    {
                        player.m_customData[SavedWolfNameKey] = name;
                    }
                }

                ZNetView nv = player.GetComponent<ZNetView>();
                if (nv != null && nv.GetZDO() != null)
                {
                    nv.GetZDO().Set(SavedWolfNameKey, name ?? "");
                }
            }
            Log?.LogInfo("Saved Hunter companion wolf name: " + (string.IsNullOrEmpty(name) ? "<cleared>" : name));
        }

        /// <summary>
        /// m_customData takes priority over the ZDO, and an empty value in either counts as absent.
        /// Returns null without a local player or when neither source holds a name.
        /// </summary>
        public static string GetSavedWolfName()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;

            if (player.m_customData != null && player.m_customData.TryGetValue(SavedWolfNameKey, out string name) && !string.IsNullOrEmpty(name))
            {
                return name;
            }

            ZNetView nv = player.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null)
            {
                string zdoName = nv.GetZDO().GetString(SavedWolfNameKey, "");
                if (!string.IsNullOrEmpty(zdoName))
                {
                    return zdoName;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the signed-in local user's platform id as a string, or the literal "host" when
        /// there is no distribution platform, no local user, no sign-in, or any exception.
        /// </summary>
        private static string GetCurrentPlatformAuthor()
        {
            try
            {
                if (Splatform.PlatformManager.DistributionPlatform != null && 
                    Splatform.PlatformManager.DistributionPlatform.LocalUser != null && 
                    Splatform.PlatformManager.DistributionPlatform.LocalUser.IsSignedIn)
                {
                    return Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();
                }
            }
            catch { }
            return "host";
        }

        /// <summary>
        /// Keeps the wolf's tamed name and the saved name in step. It skips a wolf already handled
        /// and any wolf without a valid ZNetView and ZDO. A name already on the wolf wins and is
        /// saved; otherwise a saved name is written onto the wolf. With neither, _wolfNameApplied
        /// stays false, so the 1.5 s poll in Update tries again.
        /// </summary>
        public static void ApplySavedWolfName(Character wolf)
        {
            if (wolf == null) return;
            if (wolf == _lastNamedWolf && _wolfNameApplied) return;

            ZNetView wnv = wolf.GetComponent<ZNetView>();
            if (wnv == null || !wnv.IsValid()) return;

            ZDO wzdo = wnv.GetZDO();
            if (wzdo == null) return;

            // 1. Check if wolf already has a tamed name in its ZDO
            string currentWolfName = wzdo.GetString(ZDOVars.s_tamedName, "");
            if (!string.IsNullOrEmpty(currentWolfName))
            {
                // Writes only when the names differ, so a named wolf does not rewrite the player's
                // data on every poll.
                if (GetSavedWolfName() != currentWolfName)
                {
                    SaveWolfName(currentWolfName);
                }

                // Sync author property if original author is the current player
                string wolfAuthor = wzdo.GetString(ZDOVars.s_tamedNameAuthor, "");
                string playerName = Player.m_localPlayer?.GetPlayerName();
                // When the stored author equals the local player's display name, it is replaced by
                // the id from GetCurrentPlatformAuthor. The ZDO owner writes it directly; other
                // clients send the SetName RPC with the unchanged name instead of writing.
                if (!string.IsNullOrEmpty(wolfAuthor) && !string.IsNullOrEmpty(playerName) && wolfAuthor == playerName)
                {
                    string currentPlatformAuthor = GetCurrentPlatformAuthor();
                    if (wnv.IsOwner())
                    {
                        wzdo.Set(ZDOVars.s_tamedNameAuthor, currentPlatformAuthor);
                    }
                    else
                    {
                        wnv.InvokeRPC("SetName", currentWolfName, currentPlatformAuthor);
                    }
                }

                _lastNamedWolf = wolf;
                _wolfNameApplied = true;
                return;
            }

            // 2. If wolf has no tamed name, check if we have a saved name to restore
            string savedName = GetSavedWolfName();
            if (string.IsNullOrEmpty(savedName)) return;

            string currentAuthor = GetCurrentPlatformAuthor();

            // Apply name to ZDO
            if (wnv.IsOwner())
            {
                wzdo.Set(ZDOVars.s_tamedName, savedName);
                wzdo.Set(ZDOVars.s_tamedNameAuthor, currentAuthor);
            }
            else
            {
                wnv.InvokeRPC("SetName", savedName, currentAuthor);
            }

            _lastNamedWolf = wolf;
            _wolfNameApplied = true;
            Log?.LogInfo("Restored Hunter companion wolf name: " + savedName);
        }

        /// <summary>
        /// Records the stance in CurrentStance and, as an int, under the stance key of both the
        /// player's and the wolf's ZDO. Heel drops the current target and follows the player. Stay
        /// stores the wolf's position, drops the target and stops following. FreeHunt only restores
        /// following and leaves any target in place. Other values change only the stored stance.
        /// </summary>
        public static void SetStance(WolfStance stance, Player player, Character pet)
        {
            CurrentStance = stance;
            player?.GetComponent<ZNetView>()?.GetZDO()?.Set(ZdoStanceKey, (int)stance);
            if (pet != null)
            {
                pet.GetComponent<ZNetView>()?.GetZDO()?.Set(ZdoStanceKey, (int)stance);
                MonsterAI ai = pet.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    if (stance == WolfStance.Heel)
                    {
                        if (TargetCreatureRef != null) TargetCreatureRef(ai) = null;
                        ai.ResetPatrolPoint();
                        ai.SetFollowTarget(player.gameObject);
                    }
                    else if (stance == WolfStance.Stay)
                    {
                        StayPosition = pet.transform.position;
                        if (TargetCreatureRef != null) TargetCreatureRef(ai) = null;
                        ai.SetFollowTarget(null);
                        ai.ResetPatrolPoint();
                    }
                    else if (stance == WolfStance.FreeHunt)
                    {
                        ai.SetFollowTarget(player.gameObject);
                    }
                }
            }
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#F1C40F>Wolf Stance: " + GetStanceName(stance) + "</color>");
            UpdateHudBadge();
            // When a card click calls this while the window is open, the badge stays hidden;
            // CloseCommandWindow, which the click runs next, shows it.
            SetHudBadgeVisible(!IsWindowOpen);
        }

        /// <summary>
        /// Recall is the Heel stance plus a teleport: it makes the same ZDO writes and target
        /// reset, and a wolf more than 12 units away is moved 2 units behind the player. For
        /// example, a player at (0, 5, 0) facing +z puts the wolf at (0, 5, -2). The Rigidbody's
        /// position and velocity are set as well, so the physics body matches the new transform and
        /// starts at rest.
        /// </summary>
        public static void TriggerRecall(Player player, Character pet)
        {
            CurrentStance = WolfStance.Heel;
            player?.GetComponent<ZNetView>()?.GetZDO()?.Set(ZdoStanceKey, (int)WolfStance.Heel);
            if (pet != null)
            {
                pet.GetComponent<ZNetView>()?.GetZDO()?.Set(ZdoStanceKey, (int)WolfStance.Heel);
                MonsterAI ai = pet.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    if (TargetCreatureRef != null) TargetCreatureRef(ai) = null;
                    ai.ResetPatrolPoint();
                    ai.SetFollowTarget(player.gameObject);
                }
                if (Vector3.Distance(pet.transform.position, player.transform.position) > 12f)
                {
                    Vector3 targetPos = player.transform.position - (player.transform.forward * 2f);
                    // Keeps the target at the player's height even when the player's forward
                    // vector has a vertical part.
                    targetPos.y = player.transform.position.y;
                    pet.transform.position = targetPos;
                    Rigidbody rb = pet.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.position = targetPos;
                        rb.linearVelocity = Vector3.zero;
                    }
                }
            }
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#E67E22>Wolf Command: RECALL (Heel)</color>");
            UpdateHudBadge();
            SetHudBadgeVisible(!IsWindowOpen);
        }

        /// <summary>
        /// Values outside the three stances return "Unknown"; the badge shows the result
        /// upper-cased.
        /// </summary>
        public static string GetStanceName(WolfStance stance)
        {
            switch (stance)
            {
                case WolfStance.FreeHunt: return "Free Hunt";
                case WolfStance.Stay: return "Stay";
                case WolfStance.Heel: return "Heel (Passive)";
            }
            return "Unknown";
        }

        /// <summary>
        /// Caches the host plugin's static Instance on the first non-null read. A null result is
        /// not cached, so the next call tries again.
        /// </summary>
        public static object GetPluginInstance()
        {
            if (_cachedPluginInstance != null) return _cachedPluginInstance;
            if (_pluginInstanceField != null)
            {
                _cachedPluginInstance = _pluginInstanceField.GetValue(null);
            }
            return _cachedPluginInstance;
        }

        private static float _nextHunterCheckTime = 0f;
        private static bool _isHunterCached = false;

        /// <summary>
        /// The result is cached for one second of Time.time and shared by every caller whatever
        /// Player is passed; only a null player skips the cache. The progress HUD class id is tried
        /// first, then the Progression state's ClassId, and a case-insensitive match with "hunter"
        /// gives true. If neither holds an id, or anything throws, the cached answer becomes false.
        /// </summary>
        public static bool IsLocalPlayerHunter(Player p)
        {
            if (p == null) return false;
            if (Time.time < _nextHunterCheckTime) return _isHunterCached;
            _nextHunterCheckTime = Time.time + 1.0f;

            try
            {
                object plugin = GetPluginInstance();
                if (plugin != null)
                {
                    // 1. Try caching _progressHudClassId first (highly robust for guest multiplayer clients)
                    if (_progressHudClassIdField != null)
                    {
                        string pHudId = (string)_progressHudClassIdField.GetValue(plugin);
                        if (!string.IsNullOrEmpty(pHudId))
                        {
                            _isHunterCached = string.Equals(pHudId, "hunter", StringComparison.OrdinalIgnoreCase);
                            return _isHunterCached;
                        }
                    }

                    // 2. Try reading the true Progression field directly
                    if (_stateField != null)
                    {
                        object stateObj = _stateField.GetValue(plugin);
                        if (stateObj is Warrior.Core.Progression state)
                        {
                            if (!string.IsNullOrEmpty(state.ClassId))
                            {
                                _isHunterCached = string.Equals(state.ClassId, "hunter", StringComparison.OrdinalIgnoreCase);
                                return _isHunterCached;
                            }
                        }
                    }
                }
            }
            catch { }

            _isHunterCached = false;
            return false;
        }

        public static void FindLocalHunterPet(Player player)
        {
            if (player == null || !IsLocalPlayerHunter(player)) return;

            if (_hunterPetField != null)
            {
                try
                {
                    object plugin = GetPluginInstance();
                    if (plugin != null)
                    {
                        // Unboxes the host's stored ZDOID. An id that is none, one not loaded in
                        // ZNetScene, or an object without HunterCompanion falls through to the
                        // scene search below, as does any exception.
                        ZDOID petId = (ZDOID)_hunterPetField.GetValue(plugin);
                        if (!petId.IsNone() && ZNetScene.instance != null)
                        {
                            GameObject petGo = ZNetScene.instance.FindInstance(petId);
                            if (petGo != null)
                            {
                                HunterCompanion petComp = petGo.GetComponent<HunterCompanion>();
                                if (petComp != null)
                                {
                                    RegisterCompanion(petComp);
                                    return;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Fallback is the HunterCompanion following the player that is nearest by straight-line
            // distance, so another player's wolf is never taken. With none in the scene, nothing is
            // registered and the previous references stay.
            HunterCompanion[] comps = UnityEngine.Object.FindObjectsByType<HunterCompanion>(FindObjectsSortMode.None);
            if (comps != null && comps.Length > 0)
            {
                HunterCompanion closest = null;
                float minD = float.MaxValue;
                Vector3 pPos = player.transform.position;
                foreach (var comp in comps)
                {
                    // A companion without MonsterAI also fails this test, since the null result
                    // compares unequal to the player's GameObject.
                    if (comp == null || comp.GetComponent<MonsterAI>()?.GetFollowTarget() != player.gameObject) continue;
                    float d = Vector3.Distance(pPos, comp.transform.position);
                    if (d < minD)
                    {
                        minD = d;
                        closest = comp;
                    }
                }
                if (closest != null)
                {
                    RegisterCompanion(closest);
                    return;
                }
            }
        }
    }
}
