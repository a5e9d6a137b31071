/*
 * Drives the addon plug-in through a simulated world, with keys, button clicks and engine frames,
 * and checks what players and other code would see. The static constructor builds the world once.
 * It adds the RPG plug-in and then the addon to one manager object, keeps the console output from
 * loading, and makes the player a hunter. Every test shares that world, so most start with Wolf()
 * to get a living wolf and a closed window, and each puts back any setting, class or object it
 * changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OathboundAddon.Tests
{
    /// <summary>
    /// The plug-in keeps its state in statics, so every test runs in this one class, on one world, with
    /// time only moving forward. The host is played as the example plays it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Console output is redirected here so tests can read what the plug-ins log; Take reads it
        /// and empties it between checks.
        /// </summary>
        private static readonly StringWriter Out = new StringWriter();
        private static readonly GameObject Manager;
        private static readonly Player Me;
        private static readonly Warrior.Mod.Plugin Rpg;
        private static readonly string LoadLog;
        /// <summary>
        /// Not readonly because the unload test destroys this component and puts a new one in its
        /// place.
        /// </summary>
        private static OathboundAddonPlugin Addon;

        static JobTests()
        {
            // The redirect must come before the components are added, or the load messages would
            // never reach LoadLog.
            System.Console.SetOut(Out);
            Me = World.Start();
            Manager = new GameObject("BepInEx_Manager");
            Rpg = Manager.AddComponent<Warrior.Mod.Plugin>();
            Addon = Manager.AddComponent<OathboundAddonPlugin>();
            // LoadLog keeps only the startup output, and clearing it means later reads start
            // empty.
            LoadLog = Take();
            Rpg.ChooseClass("hunter");
            // The tests wait 1.1 seconds after every class change before relying on the class.
            Engine.Run(1.1f);
        }

        private static string Take()
        {
            string s = Out.ToString();
            // Clearing the builder stops the next Take from returning the same text again.
            Out.GetStringBuilder().Clear();
            return s;
        }

        private static void Tap(KeyCode key)
        {
            // The press and release each get their own frame, so the key-down and the key-up are
            // seen separately; the hold-mode test holds the key itself instead.
            Input.Press(key);
            Engine.Frame();
            Input.Release(key);
            Engine.Frame();
        }

        private static void Click(string name)
        {
            // Single throws when no button or more than one has the name, so a missing or
            // duplicated card fails the test.
            UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.gameObject.name == name).onClick.Invoke();
        }

        private static string Texts()
        {
            // Tests search the joined text of every TMP label, so it does not matter which object
            // shows a string.
            return string.Join("\n", UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Select(t => t.text));
        }

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The living wolf, summoned with H when there is none; the window starts closed.
        /// </summary>
        private static Character Wolf()
        {
            // Closing first makes the next G tap open the window rather than toggle it shut.
            OathboundAddonPlugin.CloseCommandWindow();
            // H is only pressed when the pet id finds no instance, so a wolf that is alive is
            // reused and a dead one is replaced.
            if (ZNetScene.instance.FindInstance(Rpg._hunterPet) == null) Tap(KeyCode.H);
            return ZNetScene.instance.FindInstance(Rpg._hunterPet).GetComponent<Character>();
        }

        private static Character Enemy(float x, float z)
        {
            // A bare Character with no AI, placed on the ground plane as something for the wolf to
            // target.
            GameObject enemy = new GameObject("Greyling", typeof(Character));
            enemy.transform.position = new Vector3(x, 0f, z);
            return enemy.GetComponent<Character>();
        }

        /// <summary>
        /// Relies on the window being closed beforehand; if it were open, G would close it and
        /// Click would find no card. Clicking a card closes the window again.
        /// </summary>
        private static void Stance(string card)
        {
            Tap(KeyCode.G);
            Click(card);
        }

        [Fact]
        public void Load_BindsSettingsAndAppliesEveryPatch()
        {
            foreach (string key in new[] { "Controls.CommandWindowKey", "Controls.HoldMode", "UI.ShowHudBadge", "UI.BadgePosX", "UI.BadgePosY", "UI.AbilityPromptOffsetX", "UI.AbilityPromptOffsetY", "UI.ProgressHudOffsetX", "UI.ProgressHudOffsetY" })
            {
                // Each name is split at the dot, so "UI.BadgePosX" is looked up as section "UI"
                // and key "BadgePosX".
                Assert.NotNull(Addon.Config[key.Split('.')[0], key.Split('.')[1]]);
            }
            MethodInfo[] targets =
            {
                AccessTools.Method(typeof(MonsterAI), "UpdateAI"), AccessTools.Method(typeof(BaseAI), "CanSenseTarget"),
                AccessTools.Method(typeof(Warrior.Mod.HunterCompanion), "Awake"), AccessTools.Method(typeof(Character), "OnDeath"),
                AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), AccessTools.Method(typeof(PlayerController), "InInventoryEtc"),
                AccessTools.Method(typeof(Tameable), "RPC_SetName"), AccessTools.Method(typeof(Warrior.Mod.Plugin), "LateUpdate")
            };
            foreach (MethodInfo m in targets)
            {
                Assert.Contains(OathboundAddonPlugin.ModGUID, Harmony.GetPatchInfo(m).Owners);
            }
            // There are eight targets, but the LateUpdate hook logs its own message, checked next,
            // so only 7 "applied patch" lines are expected.
            Assert.Equal(7, LoadLog.Split("Successfully applied patch: ").Length - 1);
            Assert.Contains("Successfully hooked Oathbound Plugin.LateUpdate", LoadLog);
            Assert.Contains("initialization complete", LoadLog);
            // Later tests use this accessor to read a MonsterAI's current target.
            Assert.NotNull(OathboundAddonPlugin.TargetCreatureRef);
        }

        [Fact]
        public void CommandWindow_OpensWithFourCardsAndClosesByKeyEscAndX()
        {
            Wolf();
            Tap(KeyCode.G);
            Assert.True(OathboundAddonPlugin.IsWindowOpen);
            string texts = Texts();
            Assert.Contains("HUNTER COMPANION COMMANDS", texts);
            foreach (string card in new[] { "FREE HUNT", "STAY", "HEEL", "RECALL" }) Assert.Contains(card, texts);
            Assert.Contains("ACTIVE STANCE", texts);
            // The stance badge text is absent while the window is open.
            Assert.DoesNotContain("WOLF:", texts);
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);

            // Three ways of closing: a second G, Escape, and the X button. G reopens the window
            // before each one.
            Tap(KeyCode.G);
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
            Tap(KeyCode.G);
            Tap(KeyCode.Escape);
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
            Tap(KeyCode.G);
            Click("CloseBtn");
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
            Assert.DoesNotContain("HUNTER COMPANION COMMANDS", Texts());
        }

        [Fact]
        public void CommandWindow_RefusedWhileGameUiShowsOrWithoutWolf_ClosedOnPlayerDeathOrOtherClass()
        {
            Wolf();
            // Each game UI flag is shown in turn and G is pressed while it is visible. The flag is
            // cleared before the assert, so the next loop starts clean.
            foreach (Action<bool> show in new Action<bool>[] { v => InventoryGui.instance.m_visible = v, v => Chat.instance.m_visible = v, v => global::Console.m_visible = v, v => Menu.m_visible = v })
            {
                show(true);
                Tap(KeyCode.G);
                show(false);
                Assert.False(OathboundAddonPlugin.IsWindowOpen);
            }

            Tap(KeyCode.G);
            // Damage of 1000 kills the player. Health is then restored and the object reactivated
            // so later tests have a living player.
            Me.Damage(1000f);
            Engine.Frame();
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
            Me.m_health = 100f;
            Me.gameObject.SetActive(true);

            Tap(KeyCode.G);
            // Switching to another class must close an open window. The hunter class is chosen
            // again so the tests that follow still apply.
            Rpg.ChooseClass("warrior");
            Engine.Run(1.1f);
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
            Rpg.ChooseClass("hunter");
            Engine.Run(1.1f);

            Wolf().Damage(1000f);
            // Old log text is dropped so that the refusal message checked below comes from this G
            // press.
            Take();
            Tap(KeyCode.G);
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
            Assert.Contains("Wolf not summoned (Aim & Press H to call)", Take());
        }

        [Fact]
        public void HoldMode_ReleasingTheKeyCloses()
        {
            Wolf();
            OathboundAddonPlugin.HoldMode.Value = true;
            Input.Press(KeyCode.G);
            Engine.Run(0.5f);
            Assert.True(OathboundAddonPlugin.IsWindowOpen);
            Input.Release(KeyCode.G);
            Engine.Frame();
            // The setting is put back before the assert, so a failing assert does not leave hold
            // mode on for other tests.
            OathboundAddonPlugin.HoldMode.Value = false;
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
        }

        [Fact]
        public void Stance_CardSetsStanceOnBothZdosTheAiAndTheBadge()
        {
            Character wolf = Wolf();
            Take();
            Stance("Card_STAY");
            Assert.Contains("Wolf Stance: Stay", Take());
            // The default of -1 makes a missing key fail. The stance is stored under the same key
            // on the player's data object and on the wolf's.
            Assert.Equal((int)WolfStance.Stay, Zdo(Me).GetInt(OathboundAddonPlugin.ZdoStanceKey, -1));
            Assert.Equal((int)WolfStance.Stay, Zdo(wolf).GetInt(OathboundAddonPlugin.ZdoStanceKey, -1));
            // Stay clears the follow target, and choosing a card also closes the window and shows
            // the badge.
            Assert.Null(wolf.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
            Assert.Contains("WOLF: STAY", Texts());
        }

        [Fact]
        public void Recall_PutsAFarWolfBehindThePlayerInHeel()
        {
            Character wolf = Wolf();
            Stance("Card_STAY");
            // The wolf's offset to the player is (0,3,20), about 20.2 units, which is over the
            // 12-unit limit. With the player facing +x, the wolf is expected 2 units behind, at
            // the player's position minus (2,0,0).
            Me.transform.position = wolf.transform.position + new Vector3(0f, 3f, 20f);
            Me.transform.forward = new Vector3(1f, 0f, 0f);
            wolf.GetComponent<Rigidbody>().linearVelocity = new Vector3(1f, 0f, 0f);
            Take();
            Stance("Card_RECALL");
            Vector3 expected = Me.transform.position - new Vector3(2f, 0f, 0f);
            // Vectors are compared by their printed form, so float differences below the printed
            // precision do not fail the test.
            Assert.Equal(expected.ToString(), wolf.transform.position.ToString());
            Assert.Equal(expected.ToString(), wolf.GetComponent<Rigidbody>().position.ToString());
            // Recall also zeroes the velocity set above and switches to Heel, following the
            // player.
            Assert.Equal(Vector3.zero.ToString(), wolf.GetComponent<Rigidbody>().linearVelocity.ToString());
            Assert.Equal(Me.gameObject, wolf.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.Equal(WolfStance.Heel, OathboundAddonPlugin.CurrentStance);
            Assert.Contains("Wolf Command: RECALL (Heel)", Take());
        }

        [Fact]
        public void Recall_LeavesAWolfWithinTwelveUnitsWhereItIs()
        {
            Character wolf = Wolf();
            Stance("Card_STAY");
            // At 11 units the wolf is inside the 12-unit limit, so Recall leaves it where it is.
            Me.transform.position = wolf.transform.position + new Vector3(0f, 0f, 11f);
            Vector3 before = wolf.transform.position;
            Stance("Card_RECALL");
            Assert.Equal(before.ToString(), wolf.transform.position.ToString());
        }

        [Fact]
        public void StanceBehaviour_FreeHuntAttacksStayHoldsHeelAndRecallNeverTarget()
        {
            Character wolf = Wolf();
            MonsterAI ai = wolf.GetComponent<MonsterAI>();
            Stance("Card_FREE HUNT");
            // The enemy is 5 units along x. In Free Hunt, 0.2 seconds is enough for the AI to take
            // it as its target.
            Character enemy = Enemy(wolf.transform.position.x + 5f, wolf.transform.position.z);
            Engine.Run(0.2f);
            Assert.Equal(enemy, OathboundAddonPlugin.TargetCreatureRef(ai));

            Stance("Card_STAY");
            Vector3 stay = OathboundAddonPlugin.StayPosition;
            // The player moves 8 units away, yet after a second the wolf is still at the stay
            // point and has no target, although the enemy is still close.
            Me.transform.position = stay + new Vector3(0f, 0f, 8f);
            Engine.Run(1f);
            Assert.Equal(stay.ToString(), wolf.transform.position.ToString());
            Assert.Null(OathboundAddonPlugin.TargetCreatureRef(ai));

            Stance("Card_FREE HUNT");
            // Recall straight after Free Hunt clears the target, and the wolf ends within 3.01
            // units of the player.
            Stance("Card_RECALL");
            Engine.Run(1f);
            Assert.Null(OathboundAddonPlugin.TargetCreatureRef(ai));
            Assert.True(Vector3.Distance(wolf.transform.position, Me.transform.position) <= 3.01f);

            Stance("Card_HEEL");
            Engine.Run(1f);
            Assert.Null(OathboundAddonPlugin.TargetCreatureRef(ai));
            // The enemy is killed so it cannot become a target in later tests.
            enemy.Damage(1000f);
        }

        [Fact]
        public void HudBadge_ShowsStanceAtItsSettingAndMovesAtOnce()
        {
            Wolf();
            Stance("Card_HEEL");
            Assert.Contains("WOLF: HEEL (PASSIVE)", Texts());
            RectTransform badge = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(r => r.gameObject.name == "OathboundHunterHudBadge");
            // Changing the setting moves the anchor without waiting for a frame. The value is then
            // set back to 0.5.
            OathboundAddonPlugin.BadgePosX.Value = 0.3f;
            Assert.Equal(new Vector2(0.3f, OathboundAddonPlugin.BadgePosY.Value), badge.anchorMin);
            OathboundAddonPlugin.BadgePosX.Value = 0.5f;

            OathboundAddonPlugin.ShowHudBadge.Value = false;
            // A card is chosen again so the badge is refreshed while the setting is off.
            Stance("Card_HEEL");
            Assert.DoesNotContain("WOLF:", Texts());
            OathboundAddonPlugin.ShowHudBadge.Value = true;
        }

        private static RectTransform Rect(Component c) => c.GetComponent<RectTransform>();

        [Fact]
        public void HudOffsets_MoveTheHintHealthBarAndProgressHud()
        {
            Vector2 hint = Rect(Rpg._spellHint).anchoredPosition;
            Vector2 health = Rect(Rpg._hunterHealth).anchoredPosition;
            // The prompt offset moves both the spell hint and the hunter health bar at once.
            // Setting it back to 0 returns them to the measured base.
            OathboundAddonPlugin.AbilityPromptOffsetY.Value = 25f;
            Assert.Equal(hint + new Vector2(0f, 25f), Rect(Rpg._spellHint).anchoredPosition);
            Assert.Equal(health + new Vector2(0f, 25f), Rect(Rpg._hunterHealth).anchoredPosition);
            OathboundAddonPlugin.AbilityPromptOffsetY.Value = 0f;
            Assert.Equal(hint, Rect(Rpg._spellHint).anchoredPosition);

            OathboundAddonPlugin.ProgressHudOffsetX.Value = 5f;
            Engine.Run(0.2f);
            // With the offset X of 5, the result (125,-40) means the base is (120,-40). It is
            // applied in the frame loop, so the test runs 0.2 seconds first.
            Assert.Equal(new Vector2(125f, -40f), Rpg._progressHud.anchoredPosition);
            OathboundAddonPlugin.ProgressHudOffsetX.Value = 0f;
            Engine.Frame();
        }

        [Fact]
        public void HudOffsets_AddToTheMeasuredBaseWithoutStacking_NewHintMeasuredAnew()
        {
            Vector2 hint = Rect(Rpg._spellHint).anchoredPosition;
            OathboundAddonPlugin.AbilityPromptOffsetY.Value = 25f;
            OathboundAddonPlugin.AbilityPromptOffsetX.Value = 10f;
            // After 3.1 seconds of frames the hint is still exactly base plus (10,25), so the
            // offsets are not added again on every frame.
            Engine.Run(3.1f);
            Assert.Equal(hint + new Vector2(10f, 25f), Rect(Rpg._spellHint).anchoredPosition);

            // A new hint at (0,200) replaces the old one. After 1.6 seconds it is measured as a
            // new base, giving (10,225).
            GameObject fresh = new GameObject("SpellHint", typeof(RectTransform), typeof(Image));
            Rect(fresh.GetComponent<Image>()).anchoredPosition = new Vector2(0f, 200f);
            Rpg._spellHint = fresh.GetComponent<Image>();
            Engine.Run(1.6f);
            Assert.Equal(new Vector2(10f, 225f), Rect(Rpg._spellHint).anchoredPosition);

            OathboundAddonPlugin.AbilityPromptOffsetX.Value = 0f;
            OathboundAddonPlugin.AbilityPromptOffsetY.Value = 0f;
            // Setting both offsets to zero returns the new hint to its own base, not to the old
            // hint's position.
            Assert.Equal(new Vector2(0f, 200f), Rect(Rpg._spellHint).anchoredPosition);
        }

        [Fact]
        public void Tracking_WakingWolfIsPickedUpAtOnce_DeathClearsIt()
        {
            Character wolf = Wolf();
            Tap(KeyCode.G);
            // The wolf's death clears the tracked wolf, closes the window and hides the badge
            // without any frame passing.
            wolf.Damage(1000f);
            Assert.Null(OathboundAddonPlugin.ActiveWolfCharacter);
            Assert.False(OathboundAddonPlugin.IsWindowOpen);
            Assert.DoesNotContain("WOLF:", Texts());

            // The periodic pet search is pushed 60 seconds ahead, so the wolf found in the same
            // frame as the H press must come from the summon hook. The field is reset to 0
            // afterwards.
            typeof(OathboundAddonPlugin).GetField("_nextPetSearchTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Time.time + 60f);
            Input.Press(KeyCode.H);
            Engine.Frame();
            Input.Release(KeyCode.H);
            Assert.Equal(ZNetScene.instance.FindInstance(Rpg._hunterPet), OathboundAddonPlugin.ActiveWolfCharacter.gameObject);
            typeof(OathboundAddonPlugin).GetField("_nextPetSearchTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);

            // With no pet id, another player's wolf nearer than ours is neither taken, nor saves its name, nor takes our stance.
            Stance("Card_HEEL");
            Character mine = OathboundAddonPlugin.ActiveWolfCharacter;
            ZDOID pet = Rpg._hunterPet;
            // A zero id leaves no pet id. The other wolf stands at the player's position and
            // follows another object.
            Rpg._hunterPet = new ZDOID(0);
            string saved = OathboundAddonPlugin.GetSavedWolfName();
            GameObject other = new GameObject("Wolf", typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Warrior.Mod.HunterCompanion));
            other.transform.position = Me.transform.position;
            other.GetComponent<MonsterAI>().SetFollowTarget(new GameObject("Bjorn"));
            OathboundAddonPlugin.FindLocalHunterPet(Me);
            other.GetComponent<Tameable>().SetName("Skoll");
            // Our stance must not stop the other player's wolf from sensing ours.
            bool othersWolfSenses = other.GetComponent<MonsterAI>().CanSenseTarget(mine);
            // The pet id is restored and the other wolf destroyed before the asserts, so a failure
            // does not leave them changed.
            Rpg._hunterPet = pet;
            UnityEngine.Object.Destroy(other);
            Assert.Equal(mine, OathboundAddonPlugin.ActiveWolfCharacter);
            Assert.Equal(saved, OathboundAddonPlugin.GetSavedWolfName());
            Assert.True(othersWolfSenses);
        }

        [Fact]
        public void WolfName_RenameIsSavedAndGivenToTheNextWolfWithTheHostAuthor()
        {
            // With no sign-in the name author is recorded as "host", as checked below.
            Splatform.PlatformManager.SignIn(null);
            Character wolf = Wolf();
            wolf.GetComponent<Tameable>().SetName("Fenrir");
            // A rename is saved in the player's custom data and on the player's data object.
            Assert.Equal("Fenrir", Me.m_customData[OathboundAddonPlugin.SavedWolfNameKey]);
            Assert.Equal("Fenrir", Zdo(Me).GetString(OathboundAddonPlugin.SavedWolfNameKey));

            wolf.Damage(1000f);
            // The replacement wolf summoned by Wolf() gets the saved name.
            ZDO next = Zdo(Wolf());
            Assert.Equal("Fenrir", next.GetString(ZDOVars.s_tamedName));
            Assert.Equal("host", next.GetString(ZDOVars.s_tamedNameAuthor));
        }

        [Fact]
        public void WolfName_OwnerRewritesThePlayerAuthor_NonOwnerSendsTheRpc_NameOnTheWolfWins()
        {
            Character wolf = Wolf();
            ZDO zdo = Zdo(wolf);
            Splatform.PlatformManager.SignIn("Steam_42");
            zdo.Set(ZDOVars.s_tamedName, "Skoll");
            // The wolf already has a name, written by the player's name. Applying the saved name
            // keeps the wolf's name, saves it in place of "Fenrir", and changes the author to the
            // signed-in id.
            zdo.Set(ZDOVars.s_tamedNameAuthor, Me.GetPlayerName());
            OathboundAddonPlugin.SaveWolfName("Fenrir");
            OathboundAddonPlugin.ApplySavedWolfName(wolf);
            Assert.Equal("Skoll", OathboundAddonPlugin.GetSavedWolfName());
            Assert.Equal("Steam_42", zdo.GetString(ZDOVars.s_tamedNameAuthor));

            zdo.Set(ZDOVars.s_tamedName, "");
            // Owner 2 is not the local session, so the saved name is sent by RPC rather than
            // written directly. The empty name lets it apply.
            zdo.m_owner = 2;
            OathboundAddonPlugin.SaveWolfName("Hati");
            OathboundAddonPlugin.ApplySavedWolfName(wolf);
            // The owner and the sign-in are put back before the asserts so that other tests are
            // not affected.
            zdo.m_owner = ZDO.LocalSession;
            Splatform.PlatformManager.SignIn(null);
            Assert.Equal("Hati", zdo.GetString(ZDOVars.s_tamedName));
            Assert.Equal("Steam_42", zdo.GetString(ZDOVars.s_tamedNameAuthor));
        }

        [Fact]
        public void ClassCheck_IgnoresCase_ProgressHudClassIdFirstThenProgression()
        {
            bool HunterWith(string hudId, string classId)
            {
                // Sets both class sources and waits 1.1 seconds before asking the addon.
                Rpg._progressHudClassId = hudId;
                Rpg._state.ClassId = classId;
                Engine.Run(1.1f);
                return OathboundAddonPlugin.IsLocalPlayerHunter(Me);
            }

            // The HUD id decides when it is set, whatever the progression class says ("HUNTER"
            // wins over "warrior", "warrior" over "hunter"). An empty HUD id falls back to the
            // progression class, compared without case. Both empty means not a hunter.
            Assert.True(HunterWith("HUNTER", "warrior"));
            Assert.False(HunterWith("warrior", "hunter"));
            Assert.True(HunterWith("", "Hunter"));
            Assert.False(HunterWith("", ""));
            Rpg.ChooseClass("hunter");
            Engine.Run(1.1f);
        }

        [Fact]
        public void InputWhileOpen_ControlsBlockedAndCursorFree_NormalAfterClosing()
        {
            Wolf();
            Tap(KeyCode.G);
            Vector3 start = Me.transform.position;
            Input.Press(KeyCode.W);
            // Holding W for half a second while the window is open must not move the player, and
            // the cursor stays free.
            Engine.Run(0.5f);
            Assert.Equal(start.ToString(), Me.transform.position.ToString());
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);

            Tap(KeyCode.Escape);
            // W is still held after Escape, so the player moves once the window has closed, and
            // the cursor is locked again.
            Engine.Run(0.5f);
            Input.Release(KeyCode.W);
            Assert.NotEqual(start.ToString(), Me.transform.position.ToString());
            Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);
        }

        /// <summary>
        /// An empty postfix that a second Harmony owner puts on UpdateAI.
        /// </summary>
        private static void OtherPostfix()
        {
        }

        [Fact]
        public void Unload_RemovesOnlyItsOwnPatchesAndUi()
        {
            Wolf();
            Stance("Card_HEEL");
            GameObject badge = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(r => r.gameObject.name == "OathboundHunterHudBadge").gameObject;
            Tap(KeyCode.G);
            GameObject window = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(r => r.gameObject.name == "OathboundHunterCommandWindow").gameObject;
            MethodInfo updateAI = AccessTools.Method(typeof(MonsterAI), "UpdateAI");
            Harmony other = new Harmony("test.other");
            other.Patch(updateAI, postfix: new HarmonyMethod(typeof(JobTests), nameof(OtherPostfix)));

            // Destroying the addon must remove every patch it owns but keep the other owner's
            // patch on the same method.
            UnityEngine.Object.Destroy(Addon);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(OathboundAddonPlugin.ModGUID));
            Assert.Contains("test.other", Harmony.GetPatchInfo(updateAI).Owners);
            // Unity's equality treats destroyed objects as null, so this shows the window and
            // badge were destroyed along with the addon.
            Assert.True(window == null && badge == null);

            // The other patch is removed and a new addon is added, with its window closed and time
            // run, so any later test finds the usual setup.
            other.UnpatchAll("test.other");
            Addon = Manager.AddComponent<OathboundAddonPlugin>();
            OathboundAddonPlugin.CloseCommandWindow();
            Engine.Run(1.6f);
        }
    }
}
