/*
 * Drives the hero through a running level in a hosted engine and checks movement, aiming, weapons,
 * grenades, gravity, damage and presentation. Each test calls Enter, which starts the game,
 * registers a level named Deck, lets the test add its own objects to the level container, loads
 * the level, sizes the hero's capsule and reports it standing on the floor. Input reaches the game
 * through Rewired element states, the mouse position and direct trigger, touch and animation-event
 * calls. Key, Mouse and AimAt then step fixed 1/60 s frames so the scripts can react. Private
 * fields are read and written through GetField and Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GallaLia.Core;
using GallaLia.Host;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GallaLia.Tests
{
    /// <summary>The player in a running level, driven by keys, the mouse and a pad.</summary>
    public class PlayerTests : IDisposable
    {
        /// <summary>
        /// The level's name; AddLevel and Load must be given the same string.
        /// </summary>
        const string Deck = "Deck";
        /// <summary>
        /// Where the hero appears. The floor, the ceilings, the aim points and the damage sources
        /// are all placed relative to this point.
        /// </summary>
        static readonly Vector3 Spawn = new Vector3(4f, 2f, 0f);
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder, handed to
        /// Game.Start and to Game.Stop in Dispose.
        /// </summary>
        readonly string _data = Game.NewDataFolder();
        /// <summary>
        /// Assigned inside the level builder and used after Load to report or remove the hero's
        /// contact with the floor.
        /// </summary>
        BoxCollider2D _floor;

        public void Dispose() => Game.Stop(_data);

        /// <summary>Starts the game and enters the deck: the hero on a floor, the scene's camera wired to the gameplay manager.</summary>
        void Enter(Action<Transform> objects = null)
        {
            // The game must be running before the level is registered and added. The builder
            // lambda has run by the time Load returns, because _floor is used right after it.
            Game.Start(_data);
            Level.Register();
            Level.AddLevel(Deck, container =>
            {
                Level.Spawner(container, "Spawn", Spawn, "", true);
                // The gameplay manager's private _camera is pointed at the scene's Main Camera,
                // the same camera that AimAt uses to turn world points into screen positions.
                container.root.GetComponentInChildren<GameplayManager>().Set("_camera", GameObject.Find("Main Camera").GetComponent<Camera>());
                // The floor is centred half a unit below Spawn and is one unit tall, so its top
                // edge lies exactly at Spawn.y = 2. At 40 wide it spans x from -16 to 24.
                _floor = Box(container, "Floor", new Vector2(Spawn.x, Spawn.y - 0.5f), new Vector2(40f, 1f));
                // Test-specific objects go into the same container, after the floor exists.
                objects?.Invoke(container);
            });
            Level.Load(Deck);
            // The hero prefab's capsule, as the prefab holds it.
            var capsule = Level.Player.GetComponent<CapsuleCollider2D>();
            // With a height of 2.67 and an offset of 1.33, the capsule runs from about y 0 to y
            // 2.67 above the hero's transform. The feet sit at the transform's origin and the head
            // is 2.67 above it.
            capsule.size = new Vector2(1f, 2.67f);
            capsule.offset = new Vector2(0f, 1.33f);
            // Its FixedUpdate re-reports the host's contacts on every physics step.
            new GameObject("Physics Contacts").AddComponent<PhysicsContacts>();
            // Reports the capsule touching the floor at Spawn with an upward normal, so the hero
            // starts the test grounded.
            EngineHost.Collide(capsule, _floor, Spawn, Vector2.up);
            // Two steps let the scripts take in the contact before the test starts.
            Frames(2);
        }

        /// <summary>The weapons bundle's bullet and its hit, and the scene's gameplay manager pooling them.</summary>
        static void Weapons(Transform objects)
        {
            string root = AssetBundleManager.PREFAB_ASSET_ROOT + AssetBundleManager.WEAPON_ASSET_ROOT;
            // The bullet sits on the Bullet layer and has a trigger box, so hits arrive as trigger
            // events. Its kinematic body is not pulled by gravity, so it keeps the 40 speed it is
            // given. Its BulletHitName matches the Hit prefab added next.
            Level.AddPrefab("weapons", root + "Bullet.prefab", go =>
            {
                go.layer = LayerMask.NameToLayer("Bullet");
                go.AddComponent<BoxCollider2D>().isTrigger = true;
                var bullet = go.AddComponent<BulletBehavior>();
                (bullet.BulletName, bullet.BulletHitName, bullet.BulletSpeed) = ("Bullet", "Hit", 40f);
                bullet.RigidBody = go.AddComponent<Rigidbody2D>();
                bullet.RigidBody.bodyType = RigidbodyType2D.Kinematic;
            });
            Level.AddPrefab("weapons", root + "Hit.prefab", go =>
            {
                go.AddComponent<Animator>();
                var hit = go.AddComponent<BulletHitBehavior>();
                hit.BulletHitName = "Hit";
                hit.RigidBody = go.AddComponent<Rigidbody2D>();
            });
            // BulletPoolSpec is a private nested type, so the spec and its one-element array are
            // built by reflection. The single spec pools 8 bullets, which is more than the 6 the
            // gun test keeps in flight at once.
            var specType = typeof(GameplayManager).GetNestedType("BulletPoolSpec", BindingFlags.NonPublic);
            var specs = Array.CreateInstance(specType, 1);
            specs.SetValue(Activator.CreateInstance(specType).Set("BulletPrefabName", "Bullet").Set("BulletHitPrefabName", "Hit").Set("Count", 8), 0);
            // Replaces the scene's pool specs before the level starts using them.
            objects.root.GetComponentInChildren<GameplayManager>().Set("_bulletPoolSpecs", specs);
        }

        /// <summary>The hero prefab's guns: where they hang, their barrels' tips, what they fire and how hard.</summary>
        static void Arm()
        {
            // The pivot sits 1.5 above the feet, inside the 2.67-high capsule. With Spawn.y at 2
            // it is at y 3.5, the same height as the gun test's enemy.
            Level.Player.transform.Find("Gun Pivot").localPosition = new Vector3(0f, 1.5f, 0f);
            foreach (var gun in Level.Player.Guns)
            {
                // A damage of 1 is why a single shot in the gun test leaves the enemy at MaxHealth
                // - 1.
                gun.Set("_bulletName", "Bullet").Damage = 1f;
                // The barrel tip is 1.2 ahead of the pivot, which lies beyond the capsule's 0.5
                // half-width.
                gun.Barrel.transform.localPosition = new Vector3(1.2f, 0f, 0f);
            }
        }

        /// <summary>The grenade that the weapons bundle holds, with its fuse, reach and damage.</summary>
        static void Grenades(Transform objects)
        {
            // The grenade prefab lives in the weapons bundle, but under the world-object root
            // rather than the weapon root.
            Level.AddPrefab("weapons", AssetBundleManager.PREFAB_ASSET_ROOT + AssetBundleManager.WORLD_OBJECT_ROOT + "Grenade.prefab", go =>
            {
                go.layer = LayerMask.NameToLayer("Bullet");
                go.AddComponent<Rigidbody2D>();
                go.AddComponent<CircleCollider2D>().radius = 0.25f;
                go.AddComponent<Animator>();
                go.AddComponent<SpriteRenderer>();
                Level.Child(go, "Particles").AddComponent<ParticleSystem>();
                // The fuse is 1 s (60 frames), the reach is 3 units and the damage is 1. The
                // grenade test relies on all three values.
                go.AddComponent<GrenadeBehavior>().Set("_timer", 1f).Set("_radius", 3f).Set("_damage", 1f);
            });
            // The gameplay manager throws whatever prefab this name points to.
            objects.root.GetComponentInChildren<GameplayManager>().Set("_grenadePrefabName", "Grenade");
        }

        /// <summary>
        /// A 1×2 box on the Monster layer. The Animator and the Rigidbody2D are added before the
        /// Enemy component.
        /// </summary>
        static Enemy Enemy(Transform objects, Vector2 position)
        {
            var box = Box(objects, "Enemy", position, new Vector2(1f, 2f), "Monster");
            box.gameObject.AddComponent<Animator>();
            box.gameObject.AddComponent<Rigidbody2D>();
            return box.gameObject.AddComponent<Enemy>();
        }

        /// <summary>
        /// A trigger box at the origin, named after its type, for example "RIFLE Pickup". Tests
        /// pick it up with Level.Touch instead of walking to it. Its value is the ammo or count it
        /// grants.
        /// </summary>
        static Collider2D Pickup(Transform objects, PickupType type, int value)
        {
            var box = Box(objects, type + " Pickup", new Vector2(0f, 0f), Vector2.one);
            box.isTrigger = true;
            box.gameObject.AddComponent<Animator>();
            box.gameObject.AddComponent<Item>().Set("_itemType", type).Set("_value", value);
            return box;
        }

        /// <summary>
        /// Counts only bullets whose own GameObject is active, which leaves out idle pool members.
        /// </summary>
        static BulletBehavior[] BulletsInFlight => UnityEngine.Object.FindObjectsOfType<BulletBehavior>().Where(b => b.gameObject.activeSelf).ToArray();

        /// <summary>
        /// Creates a named child of the parent on the named layer, places it at a world-space
        /// centre and gives it a box collider of the given size.
        /// </summary>
        static BoxCollider2D Box(Transform parent, string name, Vector2 center, Vector2 size, string layer = "Default")
        {
            var go = Level.Child(parent.gameObject, name);
            go.layer = LayerMask.NameToLayer(layer);
            go.transform.position = center;
            var box = go.AddComponent<BoxCollider2D>();
            box.size = size;
            return box;
        }

        /// <summary>
        /// Each step is 1/60 s, so 60 frames make one second of game time.
        /// </summary>
        static void Frames(int n = 1)
        {
            for (int i = 0; i < n; i++) EngineHost.Step(1f / 60f);
        }

        /// <summary>
        /// Presses or releases a keyboard element, then steps the given number of frames (two by
        /// default) so the hero reads it.
        /// </summary>
        static void Key(string key, bool pressed, int frames = 2) => Set(ReInput.controllers.Keyboard, key, pressed, frames);

        /// <summary>
        /// Uses the first mouse controller assigned to the RewiredPlayer.Delta player; the button
        /// defaults to the left one.
        /// </summary>
        static void Mouse(bool pressed, int frames = 2, string button = "Left Mouse Button")
            => Set(ReInput.players.GetPlayer(RewiredConsts.RewiredPlayer.Delta).controllers.Controllers.First(c => c.type == ControllerType.Mouse), button, pressed, frames);

        static void Set(Controller controller, string element, bool pressed, int frames)
        {
            ReInput.SetElementState(controller, element, pressed);
            Frames(frames);
        }

        /// <summary>Puts the mouse over a point of the world.</summary>
        static void AimAt(Vector3 world)
        {
            var camera = GameObject.Find("Main Camera").GetComponent<Camera>();
            var d = world - camera.transform.position;
            // Maps the world offset from the camera to pixels through the orthographic view, whose
            // half-width is orthographicSize·aspect and whose half-height is orthographicSize. For
            // example, with orthographicSize 5, aspect 16/9 and a 1920×1080 screen, an offset of
            // (-3, 1) gives x = (-3/8.889 + 1)/2·1920 ≈ 636 and y = (1/5 + 1)/2·1080 = 648.
            Input.mousePosition = new Vector3((d.x / (camera.orthographicSize * camera.aspect) + 1f) / 2f * Screen.width, (d.y / camera.orthographicSize + 1f) / 2f * Screen.height, 0f);
            // Two steps let the hero re-read the new mouse position.
            Frames(2);
        }

        static Vector2 Velocity => Level.Player.GetComponent<Rigidbody2D>().velocity;
        static Animator HeroAnimator => Level.Player.GetComponent<Animator>();

        [Fact]
        public void KeysMoveJumpAndCrouchTheHeroAndTheMouseAndRightStickAim()
        {
            // The ceiling is centred 2.4 above Spawn and is one unit tall, so its underside is at
            // y 3.9. A standing hero's head at 4.67 would reach it, but a crouched one at 2 + 1.78
            // = 3.78 does not.
            Enter(objects => Box(objects, "Low Ceiling", new Vector2(Spawn.x, Spawn.y + 2.4f), new Vector2(3f, 1f)));
            // Read from GameState so that the asserts hold whatever the configured speed is.
            float speed = GameState.instance.PlayerSpeed;

            // After two frames of holding D the hero has full speed and no vertical motion.
            Key("D", true);
            Assert.Equal(new Vector2(speed, 0f), Velocity);
            Assert.True(HeroAnimator.GetBool("Moving Horizontally"));
            Key("D", false);
            Key("A", true);
            Assert.Equal(-speed, Velocity.x);
            Key("A", false);
            Assert.Equal(0f, Velocity.x);

            // The jump sets a vertical speed of exactly 45.
            Key("Space", true);
            Assert.Equal(45f, Velocity.y);
            Assert.True(HeroAnimator.GetBool("Jump"));
            Key("Space", false);
            // Releasing Space leaves a vertical speed of -gravity.y/10, which is 0.981 with
            // gravity at -9.81.
            Assert.Equal(-Physics2D.gravity.y / 10f, Velocity.y, 4);
            // Removes the floor contact, so the hero is airborne. A second Space press then leaves
            // the vertical speed unchanged, with no jump in mid-air.
            EngineHost.Untouch(Level.Player.GetComponent<CapsuleCollider2D>(), _floor);
            Frames(3);
            Key("Space", true);
            Assert.Equal(-Physics2D.gravity.y / 10f, Velocity.y, 4);
            Key("Space", false);
            // Restores the contact and zeroes the velocity, so that the crouch starts from a
            // standstill on the ground.
            EngineHost.Collide(Level.Player.GetComponent<CapsuleCollider2D>(), _floor, Spawn, Vector2.up);
            Level.Player.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            Frames(2);

            var capsule = Level.Player.GetComponent<CapsuleCollider2D>();
            Key("Left Control", true);
            Key("D", true);
            Assert.True(Level.Player.IsCrouching);
            // Crouching shrinks the capsule to two thirds of its height, 2.67·2/3 ≈ 1.78, and
            // moves the hero at 0.67 of full speed.
            Assert.Equal(2.67f * 2f / 3f, capsule.size.y, 4);
            Assert.Equal(speed * 0.67f, Velocity.x, 4);
            Key("D", false);
            Key("Left Control", false);
            // Still crouched after Control is released, under the 3.9 ceiling.
            Assert.True(Level.Player.IsCrouching);

            // The target is left of and above the hero, which gives a negative AimDir.x and a
            // flipped sprite.
            AimAt(Spawn + new Vector3(-3f, 1f, 0f));
            Assert.True(Level.Player.AimDir.x < 0f);
            Assert.True(Level.Player.GetComponent<SpriteRenderer>().flipX);
            // A stick at (0.8, -0.6) is expected to aim right and up; a negative Y on the stick
            // reads as a positive AimDir.y.
            var pad = ReInput.ConnectJoystick("Pad");
            ReInput.SetElementState(pad, "Right Stick X", 0.8f);
            ReInput.SetElementState(pad, "Right Stick Y", -0.6f);
            Frames(2);
            Assert.True(Level.Player.AimDir.x > 0f && Level.Player.AimDir.y > 0f);
            Assert.False(Level.Player.GetComponent<SpriteRenderer>().flipX);
        }

        [Fact]
        public void GunsFireFromThePoolCycleWithTheirAmmoOnTheHudAndTheLaserDamagesWhileHeld()
        {
            Enemy enemy = null;
            Collider2D rifle = null, shotgun = null, laser = null;
            Enter(objects =>
            {
                Weapons(objects);
                // The enemy's centre is at y 3.5, level with the gun pivot, so aiming at it fires
                // horizontally to the right.
                enemy = Enemy(objects, new Vector2(8f, 3.5f));
                (rifle, shotgun, laser) = (Pickup(objects, PickupType.RIFLE, 3), Pickup(objects, PickupType.SHOTGUN, 2), Pickup(objects, PickupType.LASER, 0));
            });
            Arm();
            // Guns[1] is the rifle, which fires one bullet every 0.1 s (6 frames). Guns[2] is the
            // shotgun, which fires 3 bullets per shot.
            Level.Player.Guns[1].GetComponent<RifleBehaviour>().Set("_timeBetweenBullets", 0.1f);
            Level.Player.Guns[2].GetComponent<ShotgunBehaviour>().Set("_bulletsPerShot", 3);
            AimAt(enemy.transform.position);

            // A one-frame click fires exactly one bullet, from the gun held at the start.
            Mouse(true, 1);
            Mouse(false, 1);
            var shot = Assert.Single(BulletsInFlight);
            Assert.True(shot.RigidBody.velocity.x > 0f);
            // Reports the bullet entering the enemy's collider; the 1 damage set in Arm applies.
            EngineHost.TouchTrigger(shot.GetComponent<Collider2D>(), enemy.GetComponent<Collider2D>());
            Assert.Equal(enemy.MaxHealth - 1f, enemy.CurrentHealth);

            // Picking up all three guns makes them part of the cycle. R pressed once, with 40
            // frames after the release, switches to the rifle.
            Level.Touch(rifle);
            Level.Touch(shotgun);
            Level.Touch(laser);
            Key("R", true);
            Key("R", false, 40);
            Assert.Equal("Rifle", Level.Player.CurrentGun.GunName);
            var ammo = Level.GetField<BulletDisplay>(Level.UI.Hud, "_bulletDisplay");
            // The HUD's counter shows the rifle's 3 rounds from its pickup.
            Assert.Equal(3, Level.GetField<int>(ammo, "_currentBullets"));
            Assert.Empty(BulletsInFlight);
            // Holding for 30 frames would allow 5 rifle shots at one per 6 frames, but the 3
            // rounds cap it at 3 bullets and 0 ammo.
            Mouse(true, 30);
            Mouse(false);
            Assert.Equal(0, Level.Player.CurrentGun.CurrentAmmo);
            Assert.Equal(0, Level.GetField<int>(ammo, "_currentBullets"));
            Assert.Equal(3, BulletsInFlight.Length);

            Key("R", true);
            Key("R", false, 20);
            Assert.Equal("Shotgun", Level.Player.CurrentGun.GunName);
            // The shotgun's 2 rounds allow one shot of 3 bullets in 10 frames, which leaves 1
            // round. The three rifle bullets are still active, so 6 are in flight.
            Mouse(true, 10);
            Mouse(false);
            Assert.Equal(1, Level.Player.CurrentGun.CurrentAmmo);
            Assert.Equal(6, BulletsInFlight.Length);

            Key("R", true);
            Key("R", false, 20);
            Assert.Equal("Laser", Level.Player.CurrentGun.GunName);
            float health = enemy.CurrentHealth;
            // The laser came with 0 from its pickup yet still fires. Held for 90 frames (1.5 s),
            // it takes at least 1 from the enemy.
            Mouse(true, 90);
            Assert.True(enemy.CurrentHealth <= health - 1f);
        }

        [Fact]
        public void GrenadesComeInPacksUpToTheMaximumAndAThrownOneExplodesOnWhatIsNear()
        {
            Enemy enemy = null;
            Collider2D pack = null, second = null;
            Enter(objects =>
            {
                Grenades(objects);
                // The enemy at x 20 is 16 units from the hero, far outside the grenade's 3-unit
                // reach.
                enemy = Enemy(objects, new Vector2(20f, 2f));
                (pack, second) = (Pickup(objects, PickupType.GRENADE, 5), Pickup(objects, PickupType.GRENADE, 1));
            });
            Arm();
            AimAt(Spawn + new Vector3(6f, 1.5f, 0f));
            GameObject Thrown() => GameplayManager.instance.GetComponentsInChildren<GrenadeBehavior>().SingleOrDefault()?.gameObject;

            // With no grenades yet, a right click throws nothing.
            Mouse(true, 1, "Right Mouse Button");
            Mouse(false, 1, "Right Mouse Button");
            Assert.Null(Thrown());

            // After both touches the count sits at MaxGrenades, and the second pickup stays on the
            // ground, not picked up.
            Level.Touch(pack);
            Level.Touch(second);
            Assert.Equal(GameState.instance.MaxGrenades, GameState.instance.Grenades);
            Assert.False(Level.GetField<bool>(second.GetComponent<Item>(), "_pickedUp"));

            Mouse(true, 1, "Right Mouse Button");
            Mouse(false, 1, "Right Mouse Button");
            // The grenade is thrown toward the right-and-up aim, and the count drops by one.
            var grenade = Thrown();
            Assert.True(grenade.GetComponent<Rigidbody2D>().velocity.x > 0f);
            Assert.Equal(GameState.instance.MaxGrenades - 1, GameState.instance.Grenades);
            // Moved to 1 unit left of the enemy, inside the 3-unit radius. After 60 frames, the 1
            // s fuse, the enemy loses 1 and the distant hero loses nothing.
            grenade.transform.position = enemy.transform.position + Vector3.left;
            float health = GameState.instance.health;
            Frames(60);
            Assert.Equal(enemy.MaxHealth - 1f, enemy.CurrentHealth);
            Assert.Equal(health, GameState.instance.health);
            // The end of the explosion animation removes the grenade.
            Level.AnimationEvent(grenade.GetComponent<GrenadeBehavior>(), "AnimationComplete");
            Assert.Null(Thrown());

            // Left alone for 62 frames, past the 1 s fuse, the next grenade costs the hero its 1
            // damage.
            Mouse(true, 1, "Right Mouse Button");
            Mouse(false, 62, "Right Mouse Button");
            Assert.Equal(health - 1f, GameState.instance.health);
        }

        [Fact]
        public void GravityChangesOnceUnlockedTheJetpackFliesOnFuelInZeroGravityAndBootsHoldToMetal()
        {
            Collider2D boots = null;
            Enter(objects =>
            {
                // The gravity controls stay locked until the "Unlock Gravity" trigger fires.
                Level.Child(objects.gameObject, "Gravity Unlock").AddComponent<GravityControlUnlock>().Set("_trigger", "Unlock Gravity");
                // The metal ceiling at y 14 pulls downward with a range of 15. The hero at y 2 is
                // 12 below it, inside that range.
                Box(objects, "Metal Ceiling", new Vector2(Spawn.x, 14f), new Vector2(10f, 1f)).gameObject.AddComponent<MetalSurfaceBehavior>()
                    .Set("_attractDirection", MetalSurfaceBehavior.AttractDirection.Below).Set("_range", 15f);
                boots = Pickup(objects, PickupType.MAG_BOOTS, 1);
            });
            // The HUD's gravity gauge shows each level by its own sprite.
            var gauge = Level.GetField<GravityDisplay>(Level.UI.Hud, "_gravityDisplay");
            // Four blank 4×4 sprites, one for each gravity level index. Shows compares them by
            // reference, so each level must pick its own sprite.
            var sprites = Enumerable.Range(0, 4).Select(i => Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), Vector2.zero)).ToArray();
            gauge.Set("_levelSprites", sprites);
            // A full press and release, followed by two frames.
            void Gravity(string key) { Key(key, true); Key(key, false, 2); }
            void Shows(GravityLevel level)
            {
                Assert.Equal(level, Level.Gameplay.currentGravityLevel);
                Assert.Same(sprites[(int)level], Level.GetField<Image>(gauge, "_levelIndicator").sprite);
            }
            var warnings = Level.GetField<List<StatusDialog.StatusDialogMessage>>(Level.UI.WarningDialog, "_bodyText");
            void Warns(string warning) => Assert.Equal(new[] { "ui/jetpack_fuel_" + warning }, warnings.Select(m => m.text));

            // X does nothing before the unlock.
            Gravity("X");
            Assert.Equal(GravityLevel.Normal, Level.Gameplay.currentGravityLevel);
            TriggerSystem.instance.Trigger(null, null, "Unlock Gravity");
            // After the unlock, X raises gravity from Normal to High, which doubles it to -19.62.
            Gravity("X");
            Shows(GravityLevel.High);
            Assert.Equal(-9.81f * 2f, Physics2D.gravity.y, 4);
            // Two presses of Z step down from High through Normal to Low. In Low gravity the jump
            // speed is 45·0.75 = 33.75.
            Gravity("Z");
            Gravity("Z");
            Shows(GravityLevel.Low);
            Key("Space", true);
            Assert.Equal(45f * 0.75f, Velocity.y, 4);
            Key("Space", false);
            // A third Z press reaches Zero, where the world gravity is 0.
            Gravity("Z");
            Shows(GravityLevel.Zero);
            Assert.Equal(0f, Physics2D.gravity.y);

            // 330 frames (5.5 s) of holding D in zero gravity move the hero at half speed and
            // bring the fuel into the 4 to 5 range, with the "low" warning. 180 more frames bring
            // "critical", and 100 more empty the tank.
            Key("D", true, 330);
            Assert.Equal(GameState.instance.PlayerSpeed * 0.5f, Velocity.x, 4);
            Assert.InRange(GameState.instance.JetpackFuel, 4f, 5f);
            Warns("low");
            Key("D", true, 180);
            Warns("critical");
            Key("D", true, 100);
            Key("D", false);
            Assert.Equal(0f, GameState.instance.JetpackFuel);
            Warns("empty");
            // Back in gravity, 960 frames (16 s) refill the fuel to MaxJetpackFuel ×
            // JetpackFuelReserve.
            Gravity("X");
            Frames(960);
            Assert.Equal(GameState.instance.MaxJetpackFuel * Level.Gameplay.JetpackFuelReserve, GameState.instance.JetpackFuel, 4);

            // B does nothing without boots. Once the boots are picked up, B equips them, the metal
            // above turns the hero upside down and his own gravity becomes 0.
            Key("B", true);
            Key("B", false);
            Assert.False(GameState.instance.EquippedMagBoots);
            Level.Touch(boots);
            Key("B", true);
            Key("B", false);
            Assert.True(GameState.instance.EquippedMagBoots);
            Assert.True(Level.Player.IsUpsideDown);
            Assert.Equal(0f, Level.Player.PlayerGravity);
        }

        [Fact]
        public void HitsHurtAndKnockBackTheHeroAMonsterTouchLeavesHimInvincibleAndZeroHealthEndsTheGame()
        {
            Enter();
            // With a knockback speed of 20, a hit from the left throws the hero to (20, 20).
            Level.Player.Set("_knockbackVelocity", 20f);
            float health = GameState.instance.health;

            // Two bullet hits in a row take only 1 in total; the second lands while the hero is
            // already hurt.
            Level.Player.TakeDamage(1f, (Vector2)Spawn + Vector2.left, DamageType.Bullet);
            Level.Player.TakeDamage(1f, (Vector2)Spawn + Vector2.left, DamageType.Bullet);
            Assert.Equal(health - 1f, GameState.instance.health);
            Assert.Equal(new Vector2(20f, 20f), Velocity);
            Assert.True(Level.Player.Hurting && HeroAnimator.GetBool("Hurt") && HeroAnimator.GetBool("IsKnockedBack"));
            // The Recover animation event ends the hurt state.
            Level.AnimationEvent(Level.Player, "Recover");
            Assert.False(Level.Player.Hurting);

            // 60 frames later, a 0.5 monster touch is followed by Recover. 15 frames on, the hero
            // is invincible and a second touch does nothing, so health ends at 1.5 below the
            // start. 20 more frames end the invincibility.
            Frames(60);
            Level.Gameplay.MonsterTouch(0.5f, Spawn + Vector3.right);
            Level.AnimationEvent(Level.Player, "Recover");
            Frames(15);
            Assert.True(Level.Player.IsInvincible);
            Level.Gameplay.MonsterTouch(0.5f, Spawn + Vector3.right);
            Assert.Equal(health - 1.5f, GameState.instance.health);
            Frames(20);
            Assert.False(Level.Player.IsInvincible);

            // A 5-point hit drops health to exactly 0 and kills the hero, who then ignores D.
            Level.Player.TakeDamage(5f, (Vector2)Spawn + Vector2.right, DamageType.Bullet);
            Assert.Equal(0f, GameState.instance.health);
            Assert.True(Level.Player.IsDead);
            Level.Player.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            Key("D", true);
            Assert.Equal(Vector2.zero, Velocity);
            Level.AnimationEvent(Level.Player, "DeathAnimationComplete");
            // Once the death animation completes, the comm dialog must show within 300 steps.
            Assert.True(EngineHost.StepUntil(Level.UI.IsCommDialogVisible, 300));
        }

        [Fact]
        public void PresentationFollowsTheHeroShakesAndSettlesSwitchesMusicPlaysCutscenesAndDrivesTheCosmetics()
        {
            // Creates a named child with the given components, then lets build add and configure
            // the rest.
            GameObject Put(Transform objects, string name, Action<GameObject> build, params Type[] components)
            {
                var go = Level.Child(objects.gameObject, name, components);
                build(go);
                return go;
            }
            GameObject light = null, flasher = null, blinker = null, flicker = null, ambient = null, clouds = null;
            Enter(objects =>
            {
                // The Quake trigger shakes the camera with strength 1 for 2 s.
                Put(objects, "Quake", go => go.AddComponent<ScreenShakeTrigger>().Set("_trigger", "Quake").Set("_strength", 1f).Set("_duration", 2f), typeof(Powered));
                // Fires only on a "Boss" trigger whose parameter is "Arena", and switches to the
                // "Boss Music" layer.
                Put(objects, "Boss Music", go => go.AddComponent<MusicTrigger>().Set("_musicCategory", "Boss Music").Set("_triggerOnName", "Boss").Set("_triggerOnParameters", new[] { "Arena" }), typeof(Powered));
                Put(objects, "Cutscene", go => go.AddComponent<CutsceneTrigger>().Set("_trigger", "Cutscene").Set("_timelineBundle", "cutscenes").Set("_timeline", "Cutscenes/Arrival.prefab"));
                Put(objects, "Cinematic", go => go.AddComponent<CinematicModeTrigger>().Set("_startTrigger", "Cinematic On").Set("_endTrigger", "Cinematic Off"));
                // An _animMode of 2 is expected to reach the light's Animator as the Mode integer
                // 2.
                light = Put(objects, "Light", go => go.AddComponent<PointLight>().Set("_animMode", 2), typeof(Light), typeof(Animator));
                flasher = Put(objects, "Flasher", go => go.AddComponent<Flasher>().FlashAmount = 0.5f, typeof(SpriteRenderer));
                blinker = Put(objects, "Blinker", go => go.AddComponent<GallaLia.UI.SimpleBlinker>()._blinkCanvas = go.GetComponent<CanvasGroup>(), typeof(CanvasGroup));
                flicker = Put(objects, "Flicker", go => go.AddComponent<RandomizeImage>().RandomizeAlpha = true, typeof(Image));
                ambient = Put(objects, "Ambient", go => go.AddComponent<AmbientColor>().AmbientLight = Color.red);
                clouds = Put(objects, "Clouds", go =>
                {
                    // Three image segments, a 100 s segment time and a start at x -100. After the
                    // test's frames the layer must have drifted right to between -99.9 and -80.
                    for (int i = 0; i < 3; i++) Level.Child(go, "Cloud " + i, typeof(RectTransform)).AddComponent<Image>();
                    go.AddComponent<CloudLayer>().Set("_segmentTime", 100f);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(-100f, 0f);
                }, typeof(RectTransform));
            });
            // A timeline with one track named "Player Track". The cutscene prefab plays it with
            // HeroInScene set, and the director must bind that track to the hero.
            var track = ScriptableObject.CreateInstance<UnityEngine.Timeline.TrackAsset>();
            track.name = "Player Track";
            var timeline = ScriptableObject.CreateInstance<UnityEngine.Timeline.TimelineAsset>().Set("_tracks", new List<UnityEngine.Timeline.TrackAsset> { track });
            Level.AddPrefab("cutscenes", AssetBundleManager.PREFAB_ASSET_ROOT + "Cutscenes/Arrival.prefab", go =>
            {
                go.AddComponent<UnityEngine.Playables.PlayableDirector>().playableAsset = timeline;
                go.AddComponent<PlayTimeline>().HeroInScene = true;
            });
            // The layers are named on the Audio Manager prefab loaded from Resources. After
            // StartMusic they are read again from the AudioManager found in the scene.
            var layers = Level.GetField<MusicLayer[]>(((GameObject)Resources.Load("Audio Manager Prefab")).GetComponent<AudioManager>(), "musicLayers");
            (layers[0].layerName, layers[1].layerName) = ("Game Music", "Boss Music");
            AudioManager.StartMusic("Game Music");
            layers = Level.GetField<MusicLayer[]>(UnityEngine.Object.FindObjectOfType<AudioManager>(), "musicLayers");
            // The camera transform under the hero's anchor; its local position carries the shake
            // and the lead offsets.
            var view = Level.Player.transform.Find("Camera Anchor/Camera Transform");
            // 100 frames let the camera settle before the shake.
            Frames(100);

            // 20 frames into the quake the camera is off its rest position. After 6 s it is back
            // within 0.1 of it.
            TriggerSystem.instance.Trigger(null, null, "Quake", "");
            Frames(20);
            Assert.NotEqual(Vector3.zero, view.localPosition);
            Frames(60 * 6);
            Assert.True(view.localPosition.magnitude < 0.1f, "the camera rests at " + view.localPosition);
            // Aiming right and walking for 30 frames pulls the camera more than 1 unit ahead.
            AimAt(Spawn + new Vector3(6f, 1.5f, 0f));
            Key("D", true, 30);
            Key("D", false);
            Assert.True(view.localPosition.x > 1f);

            // The boss layer starts at once, and the game layer stops within 120 frames.
            TriggerSystem.instance.Trigger(null, null, "Boss", "Arena");
            Assert.True(layers[1].IsPlaying);
            Frames(120);
            Assert.False(layers[0].IsPlaying);

            // While the cutscene and cinematic mode run, D leaves the hero still. "Cinematic Off"
            // restores full speed within 2 frames while D is still held.
            TriggerSystem.instance.Trigger(null, null, "Cutscene", "");
            TriggerSystem.instance.Trigger(null, null, "Cinematic On", "");
            Frames(10);
            var director = UnityEngine.Object.FindObjectOfType<UnityEngine.Playables.PlayableDirector>();
            Assert.Equal(UnityEngine.Playables.PlayState.Playing, director.state);
            Assert.Same(Level.Player.gameObject, Level.GetField<Dictionary<UnityEngine.Object, UnityEngine.Object>>(director, "_bindings")[track]);
            Key("D", true);
            Assert.True(Level.Player.RestrictMovement);
            Assert.Equal(Vector2.zero, Velocity);
            TriggerSystem.instance.Trigger(null, null, "Cinematic Off", "");
            Frames(2);
            Assert.Equal(GameState.instance.PlayerSpeed, Velocity.x);
            Key("D", false);
            // Entering via a door sets IsSaving and marks a contextual animation in progress. Both
            // have cleared 2 s later.
            ContextualAnimationManager.instance.ActivateAnimation(ContextualAnimationType.ENTER_VIA_DOOR);
            Frames(2);
            Assert.True(Level.Player.ContextualAnimationInProgress && HeroAnimator.GetBool("IsSaving"));
            Frames(60 * 2);
            Assert.False(Level.Player.ContextualAnimationInProgress || HeroAnimator.GetBool("IsSaving"));

            Assert.Equal(2, light.GetComponent<Animator>().GetInteger("Mode"));
            var block = new MaterialPropertyBlock();
            flasher.GetComponent<SpriteRenderer>().GetPropertyBlock(block);
            // The flash amount is read from the property block's private values dictionary.
            Assert.Equal(0.5f, Level.GetField<Dictionary<string, object>>(block, "values")["_FlashAmount"]);
            Assert.InRange(blinker.GetComponent<CanvasGroup>().alpha, 0.01f, 1f);
            Assert.NotEqual(1f, flicker.GetComponent<Image>().color.a);
            Assert.Equal(Color.red, RenderSettings.ambientLight);
            // Disabling the ambient object puts RenderSettings.ambientLight back to white.
            ambient.SetActive(false);
            Assert.Equal(Color.white, RenderSettings.ambientLight);
            Assert.InRange(((RectTransform)clouds.transform).anchoredPosition.x, -99.9f, -80f);
            var animator = new GameObject("Looping", typeof(Animator)).GetComponent<Animator>();
            // Entering a state with SetRandomAnimationFrame on a fresh animator leaves layer 0's
            // normalized time within 0 to 1.
            ScriptableObject.CreateInstance<SetRandomAnimationFrame>().OnStateEnter(animator, default, 0);
            Assert.InRange(animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 0f, 1f);
        }

        /// <summary>The engine's physics step: the contacts the host reported stay, after the scripts' FixedUpdate, as Unity's simulation sends them.</summary>
        class PhysicsContacts : MonoBehaviour
        {
            /// <summary>
            /// Runs once per fixed step, which Frames drives at 1/60 s, and re-sends the contacts
            /// the host holds (the floor from Enter, until Untouch).
            /// </summary>
            void FixedUpdate() => EngineHost.StayTouching();
        }
    }
}
