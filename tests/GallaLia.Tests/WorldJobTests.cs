/*
 * Exercises the level's world objects by building them in code under the level's objects root,
 * loading the level and letting the hero touch them. Play starts the game, registers the level
 * with a spawn point plus the test's objects, loads it, and subscribes to the named triggers. Each
 * firing is recorded in _fired as its name, or as name and data joined by a space. Enter and Leave
 * simulate the hero's capsule touching or leaving an object's 2D collider, and MenuTests.Tap sends
 * keys such as E and W. Helpers at the end build levers, items, doors and lifts, with serialized
 * fields set by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GallaLia.Host;
using GallaLia.Scripting;
using UnityEngine;
using Xunit;

namespace GallaLia.Tests
{
    /// <summary>The world objects in the tests' level: the hero walks into objects built as the level's scene holds them and acts by keys.</summary>
    public class WorldJobTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        /// <summary>
        /// Filled by the handlers Play registers. Most tests compare it whole, so the order and
        /// count of firings matter unless it is sorted first.
        /// </summary>
        readonly List<string> _fired = new List<string>();

        public void Dispose() => Game.Stop(_data);

        // ---- Interact

        [Fact]
        public void AtALeverThePromptShowsAndEFiresItsTriggerLeavingHidesIt()
        {
            // At the lever the interact prompt shows and the hero's Interactable is the lever's. E
            // fires "Door Open" with parameter "on", recorded as "Door Open on". After leaving,
            // the prompt hides and E fires nothing more.
            GameObject lever = null;
            Play(o => lever = Lever(o), "Door Open");

            Enter(lever);
            var prompt = Level.GetField<GameObject>(Level.UI, "_interactOptionInstance");
            Assert.True(prompt.activeSelf);
            Assert.Same(lever.GetComponent<Interactable>(), Level.Player.Interactable);
            MenuTests.Tap("E");
            Assert.Equal(new[] { "Door Open on" }, _fired);

            Leave(lever);
            Assert.False(prompt.activeSelf);
            MenuTests.Tap("E");
            Assert.Single(_fired);
        }

        /// <summary>
        /// The button's Powered component starts without power, so E does nothing and the hero has
        /// no Interactable. The Power trigger enables it while the hero still stands there, with no
        /// new touch needed, and E then fires "Pressed".
        /// </summary>
        [Fact]
        public void AnUnpoweredButtonOffersNothingUntilPoweredWhileTheHeroStands()
        {
            GameObject button = null;
            Play(o =>
            {
                button = Thing(o, "Button", 10f, typeof(Powered), typeof(TriggerButton));
                button.GetComponent<TriggerButton>().Set("_triggerName", "Pressed");
                button.GetComponent<Powered>().Set("_hasPower", false).Set("_enableTrigger", "Power");
            }, "Pressed");

            Enter(button);
            MenuTests.Tap("E");
            Assert.Null(Level.Player.Interactable);
            Assert.Empty(_fired);

            TriggerSystem.instance.Trigger(null, null, "Power");
            MenuTests.Tap("E");
            Assert.Equal(new[] { "Pressed" }, _fired);
        }

        /// <summary>
        /// Cut removes power while the hero is at the lever: the prompt hides, the Interactable
        /// clears and the Animator's Activated stays false. Power brings it back, and E fires again
        /// without the hero stepping out.
        /// </summary>
        [Fact]
        public void ALeverLosingPowerWhileTheHeroStandsDropsItsPromptUntilPoweredAgain()
        {
            GameObject lever = null;
            Play(o =>
            {
                lever = Lever(o);
                lever.AddComponent<Powered>().Set("_enableTrigger", "Power").Set("_disableTrigger", "Cut");
            }, "Door Open");

            Enter(lever);
            var prompt = Level.GetField<GameObject>(Level.UI, "_interactOptionInstance");
            TriggerSystem.instance.Trigger(null, null, "Cut");
            Assert.False(prompt.activeSelf);
            Assert.Null(Level.Player.Interactable);
            Assert.False(lever.GetComponent<Animator>().GetBool("Activated"));

            TriggerSystem.instance.Trigger(null, null, "Power");
            MenuTests.Tap("E");
            Assert.Equal(new[] { "Door Open on" }, _fired);
        }

        [Fact]
        public void LeavingOneOfTwoInteractablesLeavesThePromptOnTheOther()
        {
            GameObject a = null, b = null;
            // Both levers sit at x = 10. After touching a then b and leaving b, the prompt must
            // hang under a's interactDisplayAnchor, and E switches a, seen in its Animator's On
            // flag.
            Play(o => { a = Lever(o); b = Lever(o); }, "Door Open");
            var anchor = a.GetComponent<Interactable>().interactDisplayAnchor;

            Enter(a);
            Enter(b);
            Leave(b);
            var prompt = Level.GetField<GameObject>(Level.UI, "_interactOptionInstance");
            Assert.True(prompt.activeSelf);
            Assert.Same(anchor.transform, prompt.transform.parent);
            MenuTests.Tap("E");
            Assert.True(a.GetComponent<Animator>().GetBool("On"));
        }

        // ---- Pick up items

        [Fact]
        public void AHealthPackHealsTheHeroShowsOnTheHudAndGoesAtItsAnimationEvent()
        {
            // Health starts at 1, and a pack worth 2 raises it to 3, filling three of the four HUD
            // counters. The pack stays until its PickupAnimComplete event and is gone one frame
            // later. The == null checks rely on Unity's overloaded equality for destroyed objects.
            GameObject pack = null;
            Play(o => pack = Item(o, "Health", PickupType.HEALTH, 2), "Pick Up HEALTH");
            GameState.instance.health = 1;

            Enter(pack);
            // The condition never holds, so this runs the full 120-step limit.
            EngineHost.StepUntil(() => false, 120);

            Assert.Equal(3f, GameState.instance.health);
            Assert.Equal(new[] { "Pick Up HEALTH 2" }, _fired);
            var counters = Level.GetField<UnityEngine.UI.Image[]>(Level.GetField<HealthDisplay>(Level.UI.Hud, "_healthDisplay"), "_counters");
            Assert.Equal(new[] { 1f, 1f, 1f, 0f }, counters.Select(c => c.fillAmount));
            Assert.True(pack != null);

            Level.AnimationEvent(pack.GetComponent<Item>(), "PickupAnimComplete");
            EngineHost.Step(1f / 60f);
            Assert.True(pack == null);
        }

        /// <summary>
        /// One item of each pickup type is walked into in order; the suit upgrade comes last and
        /// also carries a SuitUpgrade component. Handlers cover "Pick Up X" and "Pick Up X Full"
        /// for every type, plus "Pick Up 1 SHIP_PART", so both taken and refused pickups are
        /// recorded.
        /// </summary>
        [Fact]
        public void EachKindOfPickupChangesTheGameAndFullOnesAreRefused()
        {
            var items = new List<GameObject>();
            Play(o =>
            {
                foreach (var (type, value) in new[] { (PickupType.HEALTH, 1), (PickupType.GRENADE, 1), (PickupType.FUEL, 4), (PickupType.KEY, 1),
                    (PickupType.RIFLE, GameState.DEFAULT_MAX_RIFLEAMMO), (PickupType.RIFLE_AMMO, 5), (PickupType.MAG_BOOTS, 1), (PickupType.SHIP_PART, 1), (PickupType.SUIT_UPGRADE, 1) })
                    items.Add(Item(o, type.ToString(), type, value));
                items.Last().AddComponent<SuitUpgrade>();
            }, Enum.GetNames(typeof(PickupType)).SelectMany(t => new[] { "Pick Up " + t, "Pick Up " + t + " Full" }).Append("Pick Up 1 SHIP_PART").ToArray());
            GameState.instance.JetpackFuel = 5;
            var keys = Level.GetField<KeyDisplay.KeyDisplayEntry[]>(Level.GetField<KeyDisplay>(Level.UI.Hud, "_keyDisplay"), "_keyDisplays");

            foreach (var item in items) Enter(item);

            // Health and rifle ammo come back Full and are refused: health is already full at the
            // first touch, and the RIFLE pickup gives the default maximum ammo. RIFLE, MAG_BOOTS,
            // SHIP_PART and SUIT_UPGRADE fire without data; the ship part also fires "Pick Up 1
            // SHIP_PART".
            Assert.Equal(new[] { "Pick Up HEALTH Full", "Pick Up GRENADE 1", "Pick Up FUEL 4", "Pick Up KEY 1", "Pick Up RIFLE", "Pick Up RIFLE_AMMO Full",
                "Pick Up MAG_BOOTS", "Pick Up SHIP_PART", "Pick Up 1 SHIP_PART", "Pick Up SUIT_UPGRADE" }, _fired);
            var state = GameState.instance;
            Assert.Equal((4f, 4f, 3, 2, 15f, 14f), (state.maxHealth, state.health, state.MaxGrenades, state.Grenades, state.MaxJetpackFuel, state.JetpackFuel));
            Assert.True(Level.Gameplay.HasKey(1) && state.HasMagBoots && state.ShipParts == 1);
            Assert.Equal(GameState.DEFAULT_MAX_RIFLEAMMO, Level.Player.Guns.Single(g => g.GunName == "Rifle").CurrentAmmo);
            Assert.Equal(15, state.guns["Rifle"]);
            // After 120 more frames, the HUD entry for key 1 is expected to be white.
            EngineHost.StepUntil(() => false, 120);
            Assert.Equal(Color.white, keys[1].Gradient.color);
        }

        /// <summary>
        /// Ammo touched without the rifle fires nothing and stays where it lies. Once the rifle,
        /// worth 3, is taken, touching the ammo again adds its 5, giving 8.
        /// </summary>
        [Fact]
        public void RifleAmmoTouchedBeforeTheRifleIsHeldStaysWhereItLiesAndAddsToTheRifleOnceItIsTaken()
        {
            GameObject ammo = null, rifle = null;
            Play(o => { ammo = Item(o, "Ammo", PickupType.RIFLE_AMMO, 5); rifle = Item(o, "Rifle", PickupType.RIFLE, 3); }, "Pick Up RIFLE_AMMO", "Pick Up RIFLE");

            Enter(ammo);
            Assert.Empty(_fired);

            // The hero leaves first so the next Enter is a new touch of the ammo.
            Leave(ammo);
            Enter(rifle);
            Enter(ammo);
            Assert.Equal(new[] { "Pick Up RIFLE", "Pick Up RIFLE_AMMO 5" }, _fired);
            Assert.Equal(8, Level.Player.Guns.Single(g => g.GunName == "Rifle").CurrentAmmo);
        }

        /// <summary>
        /// On "Drop", the spawner at x = 12 loads "Pickups/Grenade" from the pickups bundle and
        /// places it at its own position, (12, 2, 0). A second Drop while that grenade lies spawns
        /// nothing. Once it is picked up and destroyed, Drop spawns one again.
        /// </summary>
        [Fact]
        public void AnItemSpawnerSpawnsFromThePickupsBundleOnItsTriggerAndNotASecondWhileTheFirstLies()
        {
            Transform objects = null;
            Play(o =>
            {
                objects = o;
                // The asset is registered under its full bundle path, while the spawner is given
                // only "Pickups/Grenade".
                AssetRegistry.AddBundleAsset("pickups", "Assets/Prefabs/World Objects/Pickups/Grenade.prefab",
                    EngineHost.Prefab("Grenade", go => ItemParts(go, PickupType.GRENADE, 1)));
                Thing(o, "Spawner", 12f, typeof(ItemSpawner)).GetComponent<ItemSpawner>().Set("_trigger", "Drop").Set("_itemPrefabPath", "Pickups/Grenade");
            });
            Item[] Items() => objects.GetComponentsInChildren<Item>();

            TriggerSystem.instance.Trigger(null, null, "Drop");
            // Waits up to 30 frames for the grenade to appear, since the spawn may take frames.
            EngineHost.StepUntil(() => Items().Length > 0, 30);
            TriggerSystem.instance.Trigger(null, null, "Drop");
            EngineHost.StepUntil(() => false, 30);
            var item = Assert.Single(Items());
            Assert.Equal(new Vector3(12f, 2f, 0f), item.transform.position);

            Enter(item.gameObject);
            Level.AnimationEvent(item, "PickupAnimComplete");
            EngineHost.Step(1f / 60f);
            Assert.Empty(Items());
            Assert.Equal(1, GameState.instance.Grenades);

            TriggerSystem.instance.Trigger(null, null, "Drop");
            EngineHost.StepUntil(() => false, 30);
            Assert.Single(Items());
        }

        // ---- Consoles

        [Fact]
        public void ARechargeConsoleRefillsAndAnUpgradeConsoleUnlocksBootsThroughItsMenu()
        {
            // The recharge console is at x = 10 and the upgrade console at x = 20. With health 1
            // and fuel 2, E at recharge gives health 3, grenades 2 and fuel 10. E at upgrade opens
            // the upgrade menu with time scale 0; OnUpgrade(1) grants mag boots, closes the menu
            // and restores time scale 1.
            GameObject recharge = null, upgrade = null;
            Play(o =>
            {
                recharge = Thing(o, "Recharge", 10f, typeof(RechargeConsoleBehavior));
                upgrade = Thing(o, "Upgrade", 20f, typeof(UpgradeConsole));
            });
            var state = GameState.instance;
            state.health = 1;
            state.JetpackFuel = 2;

            Enter(recharge);
            MenuTests.Tap("E");
            Assert.Equal((3f, 2, 10f), (state.health, state.Grenades, state.JetpackFuel));
            Leave(recharge);

            Enter(upgrade);
            MenuTests.Tap("E");
            var menu = Level.UI.UpgradeMenu;
            Assert.True(menu.gameObject.activeSelf);
            Assert.Equal(0f, Time.timeScale);

            menu.OnUpgrade(1);
            EngineHost.StepUntil(() => false, 30);
            Assert.True(state.HasMagBoots);
            Assert.False(menu.gameObject.activeSelf);
            Assert.Equal(1f, Time.timeScale);
        }

        /// <summary>
        /// The recharge console's object carries a Powered component; with it off, E leaves health
        /// at 1. At the upgrade console E reopens the menu each round, since the hero stays inside.
        /// Closing unlocks nothing, leaving false, true, false, false. OnUpgrade(2) gives true,
        /// true, true, false, OnUpgrade(3) makes all four true, and mag boots stay locked.
        /// </summary>
        [Fact]
        public void AnUnpoweredRechargeConsoleDoesNothingUpgradesUnlockGravityLevelsAndCloseUnlocksNothing()
        {
            GameObject recharge = null, upgrade = null;
            Play(o =>
            {
                recharge = Thing(o, "Recharge", 10f, typeof(RechargeConsoleBehavior));
                recharge.GetComponent<Powered>().Set("_hasPower", false);
                upgrade = Thing(o, "Upgrade", 20f, typeof(UpgradeConsole));
            });
            var state = GameState.instance;
            state.health = 1;
            Enter(recharge);
            MenuTests.Tap("E");
            Assert.Equal(1f, state.health);

            var menu = Level.UI.UpgradeMenu;
            var levels = new List<bool[]>();
            Enter(upgrade);
            foreach (var pick in new Action[] { () => menu.OnClose(), () => menu.OnUpgrade(2), () => menu.OnUpgrade(3) })
            {
                MenuTests.Tap("E");
                Assert.True(menu.gameObject.activeSelf);
                pick();
                EngineHost.StepUntil(() => false, 30);
                // ToArray copies the levels, so later rounds cannot change an earlier snapshot.
                levels.Add(state.GravityControlLevels.ToArray());
            }
            Assert.False(state.HasMagBoots);
            Assert.Equal(new[] { new[] { false, true, false, false }, new[] { true, true, true, false }, new[] { true, true, true, true } }, levels);
        }

        // ---- Doors and keys

        [Fact]
        public void ALockedDoorRefusesWithoutItsKeyThenOpensClosesAndReopensWithIt()
        {
            // A door at x = 30 is locked to key 1. Without the key, touching the lock and the
            // doorway leaves it locked and closed, shows the locked-door notification and queues
            // one status message. After the key is picked up, the same touches unlock and open it;
            // leaving the doorway closes it and entering reopens it.
            DoorBehavior door = null;
            GameObject key = null;
            Play(o =>
            {
                door = Door(o, "Door", 30f, 1);
                key = Item(o, "Key", PickupType.KEY, 1);
            });
            // The queue is read from the status dialog's private _bodyText list, whose entries
            // hold the unlocalized key.
            var lockCollider = door.GetComponentInChildren<LockBehavior>().gameObject;
            var doorway = Level.GetField<Collider2D>(door, "_activationCollider").gameObject;
            var status = Level.GetField<List<StatusDialog.StatusDialogMessage>>(Level.GetField<StatusDialog>(Level.UI, "_statusDialog"), "_bodyText");

            Enter(lockCollider);
            Enter(doorway);
            // One frame lets the door react to the touches before its Animator is read.
            EngineHost.Step(1f / 60f);
            Assert.False(door.Unlocked);
            Assert.False(Opening(door));
            Assert.True(Level.GetField<GameObject>(Level.UI, "_lockedDoorNotificationInstance").activeSelf);
            Assert.Equal("ui/door_locked", status.Single().text);
            Leave(lockCollider);
            Leave(doorway);

            Enter(key);
            Enter(lockCollider);
            Enter(doorway);
            EngineHost.Step(1f / 60f);
            Assert.True(door.Unlocked && Opening(door));

            Leave(doorway);
            EngineHost.Step(1f / 60f);
            Assert.False(Opening(door));
            Enter(doorway);
            EngineHost.Step(1f / 60f);
            Assert.True(Opening(door));
        }

        /// <summary>
        /// With auto-collision off, the door opens only by its "Open" trigger. Fired while
        /// unpowered, it does not open but the request is kept, so the Power trigger alone then
        /// opens it.
        /// </summary>
        [Fact]
        public void AnUnpoweredDoorRemembersAnOpenRequestAndOpensOncePowered()
        {
            DoorBehavior door = null;
            Play(o =>
            {
                door = Door(o, "Door", 30f, 0);
                door.Set("_useAutoCollision", false).Set("_openTrigger", "Open");
                door.GetComponent<Powered>().Set("_hasPower", false).Set("_enableTrigger", "Power");
            });

            TriggerSystem.instance.Trigger(null, null, "Open");
            EngineHost.Step(1f / 60f);
            Assert.False(Opening(door));

            TriggerSystem.instance.Trigger(null, null, "Power");
            EngineHost.Step(1f / 60f);
            Assert.True(Opening(door));
        }

        // ---- Switches, power and scripting

        [Fact]
        public void AChainOfScriptingPartsFiresEachOnceAndItsFlagIsSaved()
        {
            // Stepped makes the multiplex fire Count and Set Flag, and Set Flag sets global flag
            // "plate". Count brings the counter to 1, firing Counted, and 0.5 s later Delayed
            // enables the timer, which fires Tick and is switched off by that Tick. The AND of
            // Delayed and Tick fires Both, and the OR fires Either. The filters then pass Flagged,
            // From Ship and Done.
            string[] chain = { "Stepped", "Count", "Set Flag", "Counted", "Delayed", "Tick", "Both", "Either", "Flagged", "From Ship", "Done" };
            GameObject plate = null;
            Play(o =>
            {
                plate = Thing(o, "Plate", 10f, typeof(TriggerCollision));
                plate.GetComponent<TriggerCollision>().Set("_enterTriggerName", "Stepped");
                Thing(o, "Multiplex", 0f, typeof(Multiplex)).GetComponent<Multiplex>().Set("_inputTriggerName", "Stepped").Set("_outputTriggers",
                    new[] { new Multiplex.OutputTriggerSpec { TriggerName = "Count" }, new Multiplex.OutputTriggerSpec { TriggerName = "Set Flag" } });
                Thing(o, "Flag", 0f, typeof(SetGameFlag)).GetComponent<SetGameFlag>().Set("_trigger", new TriggerEventSpec { TriggerName = "Set Flag" }).Set("_flagName", "plate");
                Thing(o, "Counter", 0f, typeof(TriggerCounter)).GetComponent<TriggerCounter>()
                    .Set("_incrementTrigger", "Count").Set("_count", 0).Set("_triggerCount", 1f).Set("_triggerName", "Counted");
                Thing(o, "Delay", 0f, typeof(DelayedTrigger)).GetComponent<DelayedTrigger>()
                    .Set("_inputTriggerName", "Counted").Set("_triggerDelay", 0.5f).Set("_outputTriggerName", "Delayed");
                var timer = Thing(o, "Timer", 0f, typeof(TriggerTimer));
                timer.GetComponent<TriggerTimer>().Set("_triggerName", "Tick").Set("_distanceNotRequired", true);
                timer.GetComponent<Powered>().Set("_hasPower", false).Set("_enableTrigger", "Delayed").Set("_disableTrigger", "Tick");
                Thing(o, "And", 0f, typeof(PoweredLogicAND)).GetComponent<PoweredLogicAND>().Set("_outputEnableTriggerName", "Both").Set("_inputs", new[]
                    { new PoweredLogicAND.TriggerSpec { EnableTriggerName = "Delayed" }, new PoweredLogicAND.TriggerSpec { EnableTriggerName = "Tick" } });
                Thing(o, "Or", 0f, typeof(PoweredLogicOR)).GetComponent<PoweredLogicOR>().Set("_outputEnableTriggerName", "Either").Set("_inputs", new[]
                    { new PoweredLogicOR.TriggerSpec { EnableTriggerName = "Both" }, new PoweredLogicOR.TriggerSpec { EnableTriggerName = "Never" } });
                Thing(o, "Flag Filter", 0f, typeof(GameFlagFilter)).GetComponent<GameFlagFilter>()
                    .Set("_inputTrigger", "Either").Set("_requiredGlobalFlags", new[] { "plate" }).Set("_outputTrigger", "Flagged");
                Thing(o, "Level Filter", 0f, typeof(PreviousLevelFilter)).GetComponent<PreviousLevelFilter>()
                    .Set("_inputTrigger", "Flagged").Set("_requiredLevel", "Ship").Set("_outputTrigger", "From Ship");
                Thing(o, "Parts Filter", 0f, typeof(ShipPartsFilter)).GetComponent<ShipPartsFilter>()
                    .Set("_inputTrigger", "From Ship").Set("_maxShipParts", 1).Set("_outputTrigger", "Done");
            }, chain);
            // The level filter in the chain requires the previous level to be "Ship".
            GameState.instance.LevelSource = "Ship";

            Enter(plate);
            // 240 frames leave room for the 0.5 s delay and the timer. Order is not checked, only
            // that each trigger fires exactly once.
            EngineHost.StepUntil(() => false, 240);
            Assert.Equal(chain.OrderBy(t => t), _fired.OrderBy(t => t));

            // Saving to the checkpoint slot must write the global flag into
            // Save/<checkpoint>/global.json.
            SaveGameManager.Instance.SaveGame(GameplayManager.CHECKPOINT, null);
            Game.WaitForFile(Path.Combine(_data, "Save", GameplayManager.CHECKPOINT, "global.json"), text => text.Contains("\"plate\""));
        }

        /// <summary>
        /// At first nothing passes: the dead plate is unpowered and "l" is unset. LevelSource is
        /// not "Ship", 3 parts exceed the maximum of 2, and data "y" is not the multiplex's "x".
        /// Then the one-shot plate fires once and sets "l". With 2 parts and source "Ship", the
        /// first Go("x") passes every part, data included. The second passes all but the spent
        /// multiplex.
        /// </summary>
        [Fact]
        public void FiltersUnpoweredAndSpentPartsPassNothingUntilTheirConditionHolds()
        {
            GameObject plate = null, deadPlate = null;
            Play(o =>
            {
                plate = Thing(o, "Plate", 10f, typeof(TriggerCollision));
                plate.GetComponent<TriggerCollision>().Set("_enterTriggerName", "Plate").Set("_enterTriggerParameter", "x").Set("_oneShot", true);
                deadPlate = Thing(o, "Dead Plate", 11f, typeof(TriggerCollision));
                deadPlate.GetComponent<TriggerCollision>().Set("_enterTriggerName", "Dead Plate").GetComponent<Powered>().Set("_hasPower", false);
                Thing(o, "Flag Filter", 0f, typeof(GameFlagFilter)).GetComponent<GameFlagFilter>()
                    .Set("_inputTrigger", "Go").Set("_requiredGlobalFlags", new[] { "g" }).Set("_requiredLevelFlag", "l").Set("_outputTrigger", "Flags");
                Thing(o, "Level Filter", 0f, typeof(PreviousLevelFilter)).GetComponent<PreviousLevelFilter>()
                    .Set("_inputTrigger", "Go").Set("_requiredLevel", "Ship").Set("_outputTrigger", "From Ship");
                Thing(o, "Parts Filter", 0f, typeof(ShipPartsFilter)).GetComponent<ShipPartsFilter>()
                    .Set("_inputTrigger", "Go").Set("_minShipParts", 1).Set("_maxShipParts", 2).Set("_outputTrigger", "Parts");
                Thing(o, "Multiplex", 0f, typeof(Multiplex)).GetComponent<Multiplex>().Set("_inputTriggerName", "Go").Set("_inputTriggerParameter", "x")
                    .Set("_oneShot", true).Set("_outputTriggers", new[] { new Multiplex.OutputTriggerSpec { TriggerName = "Mux", UseInputParameter = true } });
                Thing(o, "Level Flag", 0f, typeof(SetGameFlag)).GetComponent<SetGameFlag>()
                    .Set("_trigger", new TriggerEventSpec { TriggerName = "Plate", TriggerParameter = "x" }).Set("_flagName", "l").Set("_global", false);
            }, "Plate", "Dead Plate", "Flags", "From Ship", "Parts", "Mux");
            // Each Go fires "Go" with the given data and steps one frame before the next action.
            void Go(string data) { TriggerSystem.instance.Trigger(null, null, "Go", data); EngineHost.Step(1f / 60f); }

            Enter(deadPlate);
            GameState.instance.GlobalFlags.Add("g");
            GameState.instance.ShipParts = 3;
            Go("y");
            Assert.Empty(_fired);

            Enter(plate);
            Leave(plate);
            Enter(plate);
            GameState.instance.LevelSource = "Ship";
            GameState.instance.ShipParts = 2;
            Go("x");
            Go("x");
            Assert.Equal(new[] { "Plate x", "Flags x", "From Ship x", "Parts x", "Mux x", "Flags x", "From Ship x", "Parts x" }, _fired);
            Assert.True(GameState.instance.PerLevelFlags.IsSet(Level.Name, "l"));
        }

        /// <summary>
        /// Each entry records what one trigger caused. AND and OR fire only when their combined
        /// state changes. The first "A on" turns OR on, and the repeat does nothing. B's toggle
        /// completes AND, the two "A off" drop AND once, and B's next two toggles turn OR off and
        /// on. Counter entries show its output for Up and Down at a count of 2 with repeat.
        /// </summary>
        [Fact]
        public void CountersAndPowerLogicFireAtTheirCountsOnly()
        {
            Play(o =>
            {
                Thing(o, "Counter", 0f, typeof(TriggerCounter)).GetComponent<TriggerCounter>().Set("_incrementTrigger", "Up").Set("_decrementTrigger", "Down")
                    .Set("_count", 0).Set("_triggerCount", 2f).Set("_triggerRepeat", true).Set("_triggerName", "Counted");
                Thing(o, "And", 0f, typeof(PoweredLogicAND)).GetComponent<PoweredLogicAND>().Set("_outputEnableTriggerName", "All").Set("_outputDisableTriggerName", "Not All")
                    .Set("_inputs", new[] { new PoweredLogicAND.TriggerSpec { EnableTriggerName = "A on", DisableTriggerName = "A off" }, new PoweredLogicAND.TriggerSpec { ToggleTriggerName = "B" } });
                Thing(o, "Or", 0f, typeof(PoweredLogicOR)).GetComponent<PoweredLogicOR>().Set("_outputEnableTriggerName", "Any").Set("_outputDisableTriggerName", "None")
                    .Set("_inputs", new[] { new PoweredLogicOR.TriggerSpec { EnableTriggerName = "A on", DisableTriggerName = "A off" }, new PoweredLogicOR.TriggerSpec { ToggleTriggerName = "B" } });
            }, "Counted", "All", "Not All", "Any", "None");
            var steps = new List<string>();
            foreach (var t in new[] { "Up", "Up", "Up", "Up", "Up", "Down", "Down", "A on", "A on", "B", "A off", "A off", "B", "B" })
            {
                _fired.Clear();
                TriggerSystem.instance.Trigger(null, null, t);
                steps.Add(t + ": " + string.Join(", ", _fired));
            }

            Assert.Equal(new[] { "Up: ", "Up: Counted", "Up: ", "Up: Counted", "Up: ", "Down: Counted", "Down: Counted", "A on: Any", "A on: ", "B: All",
                "A off: Not All", "A off: ", "B: None", "B: Any" }, steps);
        }

        /// <summary>
        /// The counter and the delay are each deactivated and reactivated, with a frame between.
        /// This must not make them fire twice or stop firing: one Count still yields exactly one
        /// Counted and one Delayed.
        /// </summary>
        [Fact]
        public void ACounterAndADelaySwitchedOffAndOnAgainStillPassTheirTriggerOnce()
        {
            GameObject counter = null, delay = null;
            Play(o =>
            {
                counter = Thing(o, "Counter", 0f, typeof(TriggerCounter));
                counter.GetComponent<TriggerCounter>().Set("_incrementTrigger", "Count").Set("_count", 0).Set("_triggerCount", 1f).Set("_triggerName", "Counted");
                delay = Thing(o, "Delay", 0f, typeof(DelayedTrigger));
                delay.GetComponent<DelayedTrigger>().Set("_inputTriggerName", "Counted").Set("_triggerDelay", 0.5f).Set("_outputTriggerName", "Delayed");
            }, "Counted", "Delayed");
            foreach (var part in new[] { counter, delay })
            {
                part.SetActive(false);
                EngineHost.Step(1f / 60f);
                part.SetActive(true);
                EngineHost.Step(1f / 60f);
            }

            TriggerSystem.instance.Trigger(null, null, "Count");
            EngineHost.StepUntil(() => false, 60);
            Assert.Equal(new[] { "Counted", "Delayed" }, _fired);
        }

        // ---- Elevators

        [Fact]
        public void ACallSwitchBringsTheLiftToItsFloorWithTheDoorsFollowing()
        {
            // The lift starts at floor 0 with only the floor-0 door open. The floor-1 call switch
            // closes both doors and the lift rides to y = 10, firing "Lift at 1". Only the floor-1
            // door then opens. The wait allows up to 120 frames.
            ElevatorBehavior lift = null;
            GameObject call = null;
            DoorBehavior[] doors = null;
            Play(o =>
            {
                lift = Lift(o);
                call = LiftSwitch(o, 1);
                LiftSwitch(o, 0);
                doors = new[] { LiftDoor(o, 0), LiftDoor(o, 1) };
            }, "Lift at 1");
            Assert.Equal(0, lift.CurrentFloor);
            Assert.Equal(new[] { true, false }, doors.Select(Opening));

            Enter(call);
            MenuTests.Tap("E");
            Assert.Equal(new[] { false, false }, doors.Select(Opening));
            Assert.True(EngineHost.StepUntil(() => _fired.Count > 0, 120));

            Assert.Equal(new[] { "Lift at 1" }, _fired);
            Assert.Equal(10f, lift.transform.position.y, 3);
            Assert.Equal(new[] { false, true }, doors.Select(Opening));
        }

        /// <summary>
        /// The lift starts at floor 1, where calling it offers nothing. Inside the lift, E opens
        /// the hero's overhead menu, showing the second and third of its five options. W then rides
        /// to floor 2 at y = 20, firing only "Lift at 2".
        /// </summary>
        [Fact]
        public void CallingTheFloorTheLiftIsAtDoesNothingAndInsideTheRadialMenuRidesIt()
        {
            ElevatorBehavior lift = null;
            GameObject here = null;
            Play(o =>
            {
                lift = Lift(o, 1);
                LiftSwitch(o, 0);
                here = LiftSwitch(o, 1);
                LiftSwitch(o, 2);
            }, "Lift at 0", "Lift at 1", "Lift at 2");
            Enter(here);
            MenuTests.Tap("E");
            Assert.Null(Level.Player.Interactable);
            // The hero leaves the switch so the next touch is the lift alone.
            Leave(here);

            Enter(lift.gameObject);
            MenuTests.Tap("E");
            var menu = Level.Player.overheadMenu;
            Assert.True(menu.gameObject.activeSelf);
            Assert.Equal(new[] { false, true, true, false, false }, menu.options.Select(m => m.activeSelf));
            Assert.Empty(_fired);

            MenuTests.Tap("W");
            Assert.True(EngineHost.StepUntil(() => _fired.Count > 0, 120));
            Assert.Equal(new[] { "Lift at 2" }, _fired);
            Assert.Equal(20f, lift.transform.position.y, 3);
        }

        // ---- the level and what its scene holds

        void Play(Action<Transform> objects, params string[] triggers)
        {
            // Handlers are added after Level.Load. Null or empty data records just the name, while
            // "Door Open" with "on" becomes "Door Open on".
            Game.Start(_data);
            Level.Register();
            Level.AddLevel(Level.Name, o =>
            {
                Level.Spawner(o, "Spawn", Level.SpawnPosition, "", true);
                objects(o);
            });
            Level.Load();
            foreach (var t in triggers)
                TriggerSystem.instance.RegisterTriggerHandler(t, (actor, source, name, data) => _fired.Add(data == null || "".Equals(data) ? name : name + " " + data));
        }

        /// <summary>
        /// Contact is between the hero's capsule and the object's 2D collider, so every touched
        /// object needs one.
        /// </summary>
        static void Enter(GameObject thing) => EngineHost.TouchTrigger(Level.Player.GetComponent<CapsuleCollider2D>(), thing.GetComponent<Collider2D>());
        static void Leave(GameObject thing) => EngineHost.Untouch(Level.Player.GetComponent<CapsuleCollider2D>(), thing.GetComponent<Collider2D>());

        /// <summary>
        /// A door counts as open while its Animator's Opening flag is set.
        /// </summary>
        static bool Opening(DoorBehavior door) => door.GetComponent<Animator>().GetBool("Opening");

        /// <summary>A world object with a trigger box at x on the hero's row.</summary>
        static GameObject Thing(Transform objects, string name, float x, params Type[] components)
        {
            // The trigger box is added first among the components. Every Thing sits at y = 2 with
            // the given x, until a helper moves it.
            var go = Level.Child(objects.gameObject, name, components.Prepend(typeof(BoxCollider2D)).ToArray());
            go.GetComponent<BoxCollider2D>().isTrigger = true;
            go.transform.position = new Vector3(x, 2f, 0f);
            return go;
        }

        static GameObject Lever(Transform objects)
        {
            // Every lever sits at x = 10 and fires "Door Open" with parameter "on" when switched
            // on.
            var lever = Thing(objects, "Lever", 10f, typeof(SwitchBehavior));
            lever.GetComponent<SwitchBehavior>().Set("_triggerOnName", "Door Open").Set("_triggerOnParameter", "on");
            return lever;
        }

        static GameObject Item(Transform objects, string name, PickupType type, int value)
        {
            // Items keep the position Level.Child gives them, since only their colliders are
            // touched.
            var go = Level.Child(objects.gameObject, name);
            ItemParts(go, type, value);
            return go;
        }

        static void ItemParts(GameObject go, PickupType type, int value)
        {
            // ItemParts also fits out the spawner's grenade prefab. Item's type and value are set
            // by name after the collider, Animator and SpriteRenderer exist.
            go.AddComponent<BoxCollider2D>().isTrigger = true;
            go.AddComponent<Animator>();
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<Item>().Set("_itemType", type).Set("_value", value);
        }

        static DoorBehavior Door(Transform objects, string name, float x, int key)
        {
            // The blocker is a solid collider and the doorway a trigger used as the activation
            // collider. A plain door gets elevator floor -1, which LiftDoor replaces with its real
            // floor.
            var go = Level.Child(objects.gameObject, name, typeof(Animator), typeof(SpriteRenderer), typeof(DoorBehavior));
            go.transform.position = new Vector3(x, 2f, 0f);
            var blocker = Level.Child(go, "Blocker").AddComponent<BoxCollider2D>();
            var doorway = Level.Child(go, "Doorway").AddComponent<BoxCollider2D>();
            doorway.isTrigger = true;
            var door = go.GetComponent<DoorBehavior>().Set("_powered", go.GetComponent<Powered>()).Set("_elevatorFloor", -1)
                .Set("_gradientRenderer", Level.Child(go, "Gradient").AddComponent<SpriteRenderer>()).Set("_blocker", blocker).Set("_activationCollider", doorway);
            // Key 0 means no lock. Any other value adds a trigger child whose LockBehavior ties
            // that key index to this door.
            if (key != 0)
            {
                var lockBox = Level.Child(go, "Lock").AddComponent<BoxCollider2D>();
                lockBox.isTrigger = true;
                lockBox.gameObject.AddComponent<LockBehavior>().Set("_keyIndex", key).Set("_door", door);
            }
            return door;
        }

        static ElevatorBehavior Lift(Transform objects, int floor = 0)
        {
            // The lift stands at x = 20 and y = 10 times its floor, with a kinematic Rigidbody2D.
            // Its arrival trigger "Lift at {0}" is filled with the floor, so floor 1 gives "Lift
            // at 1".
            var go = Level.Child(objects.gameObject, "Lift", typeof(BoxCollider2D), typeof(ElevatorBehavior));
            go.tag = "ELEVATOR";
            go.GetComponent<BoxCollider2D>().isTrigger = true;
            go.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            go.transform.position = new Vector3(20f, 10f * floor, 0f);
            return go.GetComponent<ElevatorBehavior>().Set("_arrivalTrigger", "Lift at {0}").Set("_defaultFloor", floor);
        }

        /// <summary>The call switch of a floor: floor n lies at y = 10 n, its switch 2 above.</summary>
        static GameObject LiftSwitch(Transform objects, int floor)
        {
            // Switches sit at x = 18, and each names its lift "Lift", the GameObject name Lift
            // gives.
            var go = Thing(objects, "Call " + floor, 18f, typeof(ElevatorSwitchBehavior));
            go.tag = "ELEVATOR_SWITCH";
            go.transform.position = new Vector3(18f, 10f * floor + 2f, 0f);
            go.GetComponent<ElevatorSwitchBehavior>().Set("_name", "Lift").Set("_floor", floor);
            return go;
        }

        static DoorBehavior LiftDoor(Transform objects, int floor)
        {
            // Lift doors stand at x = 22 on their floor's row and are tagged LOCK. They are tied
            // to the lift named "Lift" and its floor, with auto-collision off.
            var door = Door(objects, "Lift Door " + floor, 22f, 0).Set("_elevatorName", "Lift").Set("_elevatorFloor", floor).Set("_useAutoCollision", false);
            door.tag = "LOCK";
            door.transform.position = new Vector3(22f, 10f * floor + 2f, 0f);
            return door;
        }
    }
}
