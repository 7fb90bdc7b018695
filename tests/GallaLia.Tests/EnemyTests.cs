/*
 * Builds a small game world for enemy and world-object tests and drives it one frame at a time.
 * Foes.Enter starts the game and registers prefab builders for every enemy type, the enemy bullet
 * and its hit, a health pickup and a retractable block. It then loads the arena level, which holds
 * a bullet pool spec and whatever objects the test adds. Each test calls Enter first, keeping
 * references to its objects through the callback, and then steps frames with Run or EngineHost.
 * Engine callbacks are played by hand: animation events, collisions and trigger contacts. Each
 * test instance gets its own data folder, which Dispose passes to Game.Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GallaLia.Host;
using UnityEngine;
using Xunit;
using static GallaLia.Tests.Level;

namespace GallaLia.Tests
{
    /// <summary>
    /// The enemy, bullet, pickup and block prefabs as their bundles would hold them, the arena level that
    /// holds a test's world objects, and the host's part around them (time, contacts, animation events).
    /// </summary>
    static class Foes
    {
        /// <summary>
        /// Bullet names both the weapon prefab file and every bullet name handed to the brains and
        /// the pool spec, so all of them resolve to the one prefab built by BulletPrefab. Drop is
        /// the pickup path that spawners are given and the name the drop test expects on the clone.
        /// </summary>
        public const string Arena = "Armory", Bullet = "Enemy Rifle", Drop = "Health Small";
        static Sprite _pixel;
        /// <summary>
        /// Created on first access and then reused, so every SpriteRenderer set up here shares one
        /// 1x1 texture at one pixel per unit.
        /// </summary>
        static Sprite Pixel => _pixel ??= Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        /// <summary>
        /// Both layer numbers are looked up by name on every access. Unity's NameToLayer gives -1
        /// for a name that is not defined.
        /// </summary>
        public static int Monster => LayerMask.NameToLayer("Monster");
        public static int Wall => LayerMask.NameToLayer("Environmental");

        /// <summary>Starts the game, registers the tests' level and the bundles of this file, and loads an arena holding objects.</summary>
        public static void Enter(string data, Action<Transform> objects)
        {
            // Game.Start runs before any prefab or level is added, so the registrations below go
            // into the game that has just been started.
            Game.Start(data);
            Register();
            // Each enemy type is paired with the builder that fills its prefab. The asset path
            // comes from EnemyTypeInfo's bundle and prefab name for that type, so a spawner that
            // looks the type up finds this built object. The Boss1 test expects the Squishy it
            // summons to have the source prefab name "Squishy".
            foreach (var (type, build) in new (EnemyType, Action<GameObject>)[] { (EnemyType.MidTier, MidTier), (EnemyType.Squishy, Squishy),
                (EnemyType.Flyer, Flyer), (EnemyType.Heavy, Heavy), (EnemyType.Boss1, Boss1), (EnemyType.Queen, Queen) })
                AddPrefab(EnemyTypeInfo.Enemies[type].AssetBundle, "Assets/Prefabs/World Objects/Enemies/" + EnemyTypeInfo.Enemies[type].Prefab + ".prefab", build);
            // BulletPrefab gives this prefab the name Bullet and the hit name "Enemy Hit", the
            // same pair the pool spec below uses.
            AddPrefab("weapons", "Assets/Prefabs/World Objects/Weapons/" + Bullet + ".prefab", BulletPrefab);
            // Set hands back the object it was called on, which lets the chain add a body to the
            // hit behaviour and then reach its GameObject to add an Animator.
            AddPrefab("weapons", "Assets/Prefabs/World Objects/Weapons/Enemy Hit.prefab", go =>
                go.AddComponent<BulletHitBehavior>().Set("BulletHitName", "Enemy Hit").Set("RigidBody", go.AddComponent<Rigidbody2D>()).gameObject.AddComponent<Animator>());
            // The trigger collider lets the hero overlap the pickup instead of bumping into it.
            // The item type marks it as a health pickup.
            AddPrefab("pickups", "Assets/Prefabs/World Objects/Pickups/" + Drop + ".prefab", go =>
            {
                go.AddComponent<Animator>();
                go.AddComponent<SpriteRenderer>().sprite = Pixel;
                go.AddComponent<BoxCollider2D>().isTrigger = true;
                go.AddComponent<Item>().Set("_itemType", PickupType.HEALTH);
            });
            // The block sits on the Environmental layer, so it counts as a wall for the layer
            // masks used here.
            AddPrefab("world-objects", "Assets/Prefabs/World Objects/RetractableBlock.prefab", go =>
            {
                go.layer = Wall;
                go.AddComponent<Animator>();
                // C# evaluates AddComponent<RetractableBlock>() before its argument, so the
                // Powered component is fetched only after the block component exists. The block
                // starts unpowered.
                go.AddComponent<RetractableBlock>().Set("_powered", go.GetComponent<Powered>().Set("_hasPower", false))
                    .Set("_collider", go.AddComponent<BoxCollider2D>());
            });
            // Inside the builder, the hero's spawn point comes first, then the bullet pool, and
            // the test's own objects come last under the same container.
            AddLevel(Arena, container =>
            {
                Spawner(container, "Spawn", SpawnPosition, "", true);
                // BulletPoolSpec is a private nested type of GameplayManager. It is reached
                // through reflection, and its typed one-element array is built with
                // Array.CreateInstance because the type cannot be named here.
                var spec = typeof(GameplayManager).GetNestedType("BulletPoolSpec", BindingFlags.NonPublic);
                var specs = Array.CreateInstance(spec, 1);
                // One pool of 60 enemy bullets, each paired with the "Enemy Hit" prefab.
                specs.SetValue(Activator.CreateInstance(spec).Set("BulletPrefabName", Bullet).Set("BulletHitPrefabName", "Enemy Hit").Set("Count", 60), 0);
                // The GameplayManager is looked up anywhere under the container's root, not just
                // under the container itself.
                container.root.GetComponentInChildren<GameplayManager>().Set("_bulletPoolSpecs", specs);
                // The test's callback runs while the level is being built, so the objects it adds
                // exist as soon as Load returns.
                objects(container);
            });
            // Load comes after AddLevel, so the builder above runs during this call.
            Load(Arena);
        }

        /// <summary>Runs frames for the given game time, doing the host's part (animation events, contacts) each frame.</summary>
        public static void Run(float seconds, Action host = null)
        {
            // Steps are a fixed 1/60 s and time is summed as a float, so 0.5 s is about 30 frames.
            // A zero or negative duration runs no frame.
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                EngineHost.Step(1f / 60f);
                // The host callback runs after each step, so it reacts to the state the frame has
                // just produced. For example, it can answer an animator flag that was set during
                // that frame.
                host?.Invoke();
            }
        }

        /// <summary>
        /// Fires a named trigger with no actor and no source object. Tests use data to pass a
        /// parameter, such as the grid layer toggle's "A" or "B".
        /// </summary>
        public static void Fire(string trigger, object data = null) => TriggerSystem.instance.Trigger(null, null, trigger, data);

        public static GameObject Child(GameObject parent, string name, float x = 0f, float y = 0f)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, x and y are offsets from the parent, not world
            // coordinates.
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = new Vector3(x, y, 0f);
            return go;
        }

        /// <summary>A world object of the level at a position, on a layer, with a body and a 1x1 box.</summary>
        public static GameObject Thing(Transform objects, string name, float x, float y, int layer, RigidbodyType2D body = RigidbodyType2D.Dynamic)
        {
            var go = Child(objects.gameObject, name, x, y);
            go.layer = layer;
            go.AddComponent<Rigidbody2D>().bodyType = body;
            go.AddComponent<BoxCollider2D>();
            go.AddComponent<SpriteRenderer>().sprite = Pixel;
            go.AddComponent<Animator>();
            return go;
        }

        /// <summary>
        /// The spawner is named "&lt;type&gt; Spawner", and spawned enemies report this name as
        /// their SpawnerName. In tests that pass no trigger, the enemy is already present right
        /// after Enter.
        /// </summary>
        public static EnemySpawner Spawns(Transform objects, EnemyType type, float x, float y, int limit = 1, string trigger = "")
        {
            var go = Child(objects.gameObject, type + " Spawner", x, y);
            return go.AddComponent<EnemySpawner>().Set("_enemyType", type).Set("_spawnLimit", limit).Set("_trigger", trigger);
        }

        /// <summary>
        /// Unity's FindObjectsOfType returns only active objects. Destroyed objects can still be
        /// listed until the frame in which their destruction takes effect.
        /// </summary>
        public static T[] Live<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>();

        /// <summary>What every enemy prefab holds: body, animator, sprite, a collider and Enemy, on the Monster layer.</summary>
        public static Enemy Body(GameObject go, EnemyType type, float health)
        {
            go.layer = Monster;
            go.tag = "MONSTER";
            if (go.GetComponent<Rigidbody2D>() == null) go.AddComponent<Rigidbody2D>();
            if (go.GetComponent<Animator>() == null) go.AddComponent<Animator>();
            if (go.GetComponent<SpriteRenderer>() == null) go.AddComponent<SpriteRenderer>().sprite = Pixel;
            if (go.GetComponent<Collider2D>() == null) go.AddComponent<BoxCollider2D>();
            return go.AddComponent<Enemy>().Set("_type", type).Set("_health", health);
        }

        /// <summary>
        /// The bullet goes on the Bullet layer with a trigger collider, so hits are delivered as
        /// trigger contacts, as the tests do with EngineHost.TouchTrigger.
        /// </summary>
        static void BulletPrefab(GameObject go)
        {
            go.layer = LayerMask.NameToLayer("Bullet");
            go.AddComponent<CircleCollider2D>().isTrigger = true;
            go.AddComponent<BulletBehavior>().Set("BulletName", Bullet).Set("BulletHitName", "Enemy Hit").Set("BulletSpeed", 10f)
                .Set("RigidBody", go.AddComponent<Rigidbody2D>()).Set("Sprite", go.AddComponent<SpriteRenderer>());
        }

        /// <summary>
        /// Four health, so the 10-point hits in the spawner tests kill a mid-tier outright.
        /// </summary>
        static void MidTier(GameObject go)
        {
            Body(go, EnemyType.MidTier, 4f);
            var shell = Child(go, "Shell");
            // The gun is a separate prefab that the brain receives as _gunPrefab. It holds ten
            // rounds, fires one bullet per shot and waits one second between shots, from a barrel
            // half a unit forward.
            var gun = EngineHost.Prefab("Enemy Gun", g =>
            {
                g.AddComponent<SpriteRenderer>().sprite = Pixel;
                g.AddComponent<EnemyGunBehavior>().Set("_gunBarrel", Child(g, "Barrel", 0.5f).transform).Set("_bulletName", Bullet)
                    .Set("_clipSize", 10).Set("_bulletsPerShot", 1).Set("_timeBetweenShots", 1f);
            });
            go.AddComponent<MidTierBrain>().Set("_shell", shell).Set("_headPivot", Child(shell, "Head Pivot", 0f, 0.5f))
                .Set("_gunPivot", Child(shell, "Gun Pivot", 0f, 0.25f)).Set("_gunPrefab", gun.GetComponent<EnemyGunBehavior>());
        }

        static void Squishy(GameObject go)
        {
            // The squishy's foot collider is its body's box collider, which the attack test keeps
            // touching the floor.
            Body(go, EnemyType.Squishy, 4f).Set("_footCollider", go.GetComponent<Collider2D>());
            go.AddComponent<SquishyBrain>().Set("_shotCharge", 1.5f).Set("_launchAnchor", Child(go, "Launch Anchor", 0f, 0.5f).transform).Set("_bulletName", Bullet);
        }

        static void Flyer(GameObject go)
        {
            go.AddComponent<CircleCollider2D>();
            // The CircleCollider2D added just above satisfies Body's collider check. The health
            // meter is assigned straight to Enemy's field, one unit above the flyer.
            Body(go, EnemyType.Flyer, 2f)._healthMeter = Child(go, "Health Meter", 0f, 1f).AddComponent<EnemyHealthMeter>();
            go.AddComponent<FlyBrain>().Set("_flyerAttackRange", 2f);
        }

        static void Heavy(GameObject go)
        {
            Body(go, EnemyType.Heavy, 8f);
            // Eight health and three units of gun energy. The barrel sits one unit forward and one
            // up, level with the eye.
            go.AddComponent<HeavyBrain>().Set("_eye", Child(go, "Eye", 0f, 1f).transform).Set("_gunBarrel", Child(go, "Barrel", 1f, 1f).transform)
                .Set("_bulletName", Bullet).Set("_reflectedShotName", Bullet).Set("_gunEnergy", 3f);
        }

        static void Boss1(GameObject go)
        {
            // 100 health, which the boss phase test spends as 26, 25, 25 and then 30, so the last
            // hit takes it from 24 to below zero.
            Body(go, EnemyType.Boss1, 100f);
            // The particle effect starts disabled. The explode effector sits beside it on the same
            // object.
            go.AddComponent<SpriteToParticlesAsset.SpriteToParticles>().enabled = false;
            go.AddComponent<SpriteToParticlesAsset.EffectorExplode>();
            var pack = Child(go, "Battery Pack", -1f, 1f);
            pack.AddComponent<BoxCollider2D>();
            var shield = Child(go, "Shield");
            shield.AddComponent<SpriteRenderer>();
            // The battery's Animator is fetched after Boss1BatteryPack has been added, because the
            // _batteryPack argument is evaluated first. The phase test reads a "Destroyed" flag
            // from that Animator.
            go.AddComponent<Boss1Brain>().Set("_eye", Child(go, "Eye", 0.5f, 1f).transform).Set("_gunBarrel", Child(go, "Barrel", 1f, 0.5f).transform)
                .Set("_shoulderGunBarrel", Child(go, "Shoulder Barrel", 0f, 2f).transform).Set("_healthMeter", Child(go, "Health Meter").transform)
                .Set("_batteryPack", pack.AddComponent<Boss1BatteryPack>()).Set("_battery", pack.GetComponent<Animator>())
                .Set("_shieldAnimator", shield.AddComponent<Animator>()).Set("_shoulderGunAnimator", Child(go, "Shoulder Gun").AddComponent<Animator>())
                .Set("_bulletName", Bullet).Set("_shoulderBulletName", Bullet).Set("_maxBatteryHealth", 10f).Set("_gunEnergy", 3f).Set("_minimumShotsPerAttack", 1)
                .Set("_maxRecoverTime", 1f).Set("_maxSquishyEnemies", 1).Set("_monsterSpeedMultiplier", 2f)
                .Set("_spawnChildren", new[] { new Boss1Brain.SpawnedChildSpec { Type = EnemyType.Squishy, SpawnOffset = new Vector2(2f, 0f) } });
        }

        static void Queen(GameObject go)
        {
            // 100 health, which the queen test takes away as 51 and then 49.
            Body(go, EnemyType.Queen, 100f);
            var beam = Child(go, "Beam").AddComponent<LineRenderer>();
            // A camera anchor with a nested camera transform.
            Child(Child(go, "Camera Anchor"), "Camera Transform");
            // There is one orb source, the crown three units up. The scythe damage of 0.5 matches
            // the half point that Hurts expects the hero to lose from her slash.
            go.AddComponent<QueenBrain>().Set("_healthMeter", Child(go, "Health Meter").transform).Set("_eye", Child(go, "Eye", 0f, 2f).transform)
                .Set("_beamSource", Child(go, "Beam Source", 0f, 2f).transform).Set("_orbSource", new[] { Child(go, "Crown", 0f, 3f).transform })
                .Set("_beamLine", beam).Set("_beamHit", Child(go, "Beam Hit")).Set("_orbProjectileName", Bullet).Set("_scytheDamage", 0.5f);
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so every test has its own data folder and its own
    /// empty _fired list.
    /// </summary>
    public class EnemyTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        readonly List<string> _fired = new List<string>();
        public void Dispose() => Game.Stop(_data);

        void Listen(params string[] triggers)
        {
            foreach (var trigger in triggers)
                TriggerSystem.instance.RegisterTriggerHandler(trigger, (actor, source, name, data) => _fired.Add(name));
        }

        /// <summary>
        /// Read fresh from GameState on every access, so asserts see the current stats.
        /// </summary>
        static GameStats Stats => GameState.instance.Stats;

        [Fact]
        public void AnExplosiveBoxTouchedBlowsAfterItsDelayBreakingWhatIsInRangeAndInSightAndAFallingBoxSmashesASquishy()
        {
            // These locals are filled inside the Enter callback and read after Enter returns.
            GameObject bomb = null, near = null, far = null, covered = null, glass = null, metal = null, crate = null;
            Foes.Enter(_data, objects =>
            {
                // The bomb is itself an Enemy with one health on the Monster layer. It explodes
                // one second after it is triggered, dealing up to 4 damage within radius 5 (full
                // damage within 1) to the Monster and Environmental layers only.
                bomb = Foes.Thing(objects, "Explosive Box", 6f, 2f, Foes.Monster);
                Foes.Body(bomb, EnemyType.Undefined, 1f);
                bomb.AddComponent<BoxExplosiveBehavior>().Set("_damageStrength", 4f).Set("_damageRadius", 5f).Set("_fullDamageRadius", 1f)
                    .Set("_explodeTime", 1f).Set("LayersToAffect", (LayerMask)(1 << Foes.Monster | 1 << Foes.Wall));
                (near, far, covered) = (Box(objects, 8f), Box(objects, 14f), Box(objects, 6f, -0.5f));
                Foes.Thing(objects, "Wall", 6f, 0.8f, Foes.Wall, RigidbodyType2D.Static);
                // Glass is 3 units above the bomb with 1 health. Metal is 3.5 units to the side
                // with 5 health, so it is past the full-damage radius.
                glass = WeakWall(objects, 6f, 5f, WeakWallBehavior.MaterialType.Glass, 1f);
                metal = WeakWall(objects, 9.5f, 2f, WeakWallBehavior.MaterialType.Metal, 5f);
                Foes.Spawns(objects, EnemyType.Squishy, -10f, 2f);
                crate = Foes.Thing(objects, "Box", -10f, 3f, Foes.Wall);
                // The crate hurts whatever it lands on when its speed is above 1. The test gives
                // it -5 straight down.
                crate.AddComponent<BoxBehavior>().Set("_rbody", crate.GetComponent<Rigidbody2D>()).Set("_damage", 1f).Set("_velThreshold", 1f);
            });
            var hero = Level.Player.GetComponent<Collider2D>();

            // The bomb is touched at t = 0, released at 0.5 and touched again. After 0.9 s it has
            // not gone off. After 1.1 s it has, so the delay runs from the first touch, and the
            // second touch, only 0.6 s earlier, did not restart it.
            EngineHost.Collide(hero, bomb.GetComponent<Collider2D>(), new Vector2(5.5f, 2f), Vector2.left);
            Foes.Run(0.5f);
            EngineHost.Untouch(hero, bomb.GetComponent<Collider2D>());
            EngineHost.Collide(hero, bomb.GetComponent<Collider2D>(), new Vector2(5.5f, 2f), Vector2.left);
            Foes.Run(0.4f);
            Assert.False(near.GetComponent<Enemy>().IsDead);
            Foes.Run(0.2f);

            Assert.True(near.GetComponent<Enemy>().IsDead);
            // The far crate is out of range, and the covered crate is shielded by the wall, so
            // both survive.
            Assert.False(far.GetComponent<Enemy>().IsDead || covered.GetComponent<Enemy>().IsDead);
            Assert.True(glass.GetComponent<WeakWallBehavior>().Health <= 0f);
            Assert.False(glass.GetComponent<Collider2D>().enabled);
            Assert.Equal(1, Stats.StatValueInt(GameStatId.NumBrokenWindows));
            var wall = metal.GetComponent<WeakWallBehavior>();
            // The metal wall is hurt but left standing. The next second brings it back to at least
            // its full 5 health.
            Assert.InRange(wall.Health, 1f, 4.9f);
            Foes.Run(1f);
            Assert.True(wall.Health >= 5f);

            var squishy = Foes.Live<SquishyBrain>().Single().GetComponent<Enemy>();
            crate.GetComponent<Rigidbody2D>().velocity = new Vector2(0f, -5f);
            // The contact is reported at the squishy's top with an upward normal, and the crate's
            // speed of 5 is above its threshold of 1.
            EngineHost.Collide(crate.GetComponent<Collider2D>(), squishy.GetComponent<Collider2D>(), new Vector2(-10f, 2.5f), Vector2.up);

            Assert.True(squishy.IsDead);
            Assert.Equal(1, Stats.StatValueInt(GameStatId.SmashedSquishyWithBox));
        }

        [Fact]
        public void ASpawnerMakesMidTiersUpToItsLimitOneShootsTheHeroAndOneKilledCountsFiresItsTriggerAndDropsItsPickup()
        {
            EnemySpawner spawner = null;
            // The spawn limit is 2, each "More Mids" fires once, and every creature it makes
            // carries the Drop pickup and the "Mid Down" death trigger.
            Foes.Enter(_data, objects => spawner = Foes.Spawns(objects, EnemyType.MidTier, -2f, 2f, 2, "More Mids")
                .Set("_dropPrefabPaths", new[] { Foes.Drop }).Set("_enemyDeathTrigger", "Mid Down"));
            Listen("Mid Down");
            Foes.Fire("More Mids");
            Foes.Fire("More Mids");

            var mids = Foes.Live<MidTierBrain>().Select(b => b.GetComponent<Enemy>()).ToArray();
            Assert.Equal(2, mids.Length);
            Assert.All(mids, m => Assert.Equal(spawner.name, m.SpawnerName));
            // Waits up to 120 steps for the first mid-tier bullet to appear in the pool.
            Assert.True(EngineHost.StepUntil(() => Foes.Live<BulletBehavior>().Length > 0, 120), "no mid-tier fired");
            var shot = Foes.Live<BulletBehavior>()[0];
            // The shot is moved onto the hero and its trigger contact is delivered directly. The
            // hero then reads 2.5, half a point below the 3 that the attack test's totals imply.
            shot.transform.position = Level.Player.transform.position;
            EngineHost.TouchTrigger(shot.GetComponent<Collider2D>(), Level.Player.GetComponent<Collider2D>());
            Assert.Equal(2.5f, GameState.instance.health);

            mids[0].TakeDamage(10f, Vector2.zero, DamageType.Bullet);
            // The kill is counted as soon as the damage lands, before the death animation event.
            Assert.Equal(1, Stats.StatValueInt(GameStatId.EnemiesKilled));
            AnimationEvent(mids[0], "DeathAnimationComplete");
            // The frames after the death event let Unity's deferred Destroy take effect. Only then
            // does the dead Enemy reference compare equal to null.
            Foes.Run(0.2f);
            Assert.True(mids[0] == null && mids[1] != null);
            Assert.Equal(new[] { "Mid Down" }, _fired);
            // Exactly one health pickup is live, named after its prefab with Unity's "(Clone)"
            // suffix.
            Assert.Equal(Foes.Drop + "(Clone)", Foes.Live<Item>().Single().name);
        }

        [Fact]
        public void ASpawnersAllDeadTriggerFiresOnlyWhenItsLastCreatureDies()
        {
            Foes.Enter(_data, objects => Foes.Spawns(objects, EnemyType.MidTier, -2f, 2f, 2, "More Mids")
                .Set("_creaturesDeadTrigger", "All Down"));
            Listen("All Down");
            Foes.Fire("More Mids");
            Foes.Fire("More Mids");
            var mids = Foes.Live<MidTierBrain>().Select(b => b.GetComponent<Enemy>()).ToArray();
            Assert.Equal(2, mids.Length);

            mids[0].TakeDamage(10f, Vector2.zero, DamageType.Bullet);
            AnimationEvent(mids[0], "DeathAnimationComplete");
            Foes.Run(0.2f);
            // One of two creatures is dead, so the all-dead trigger has not fired yet.
            Assert.Empty(_fired);

            mids[1].TakeDamage(10f, Vector2.zero, DamageType.Bullet);
            AnimationEvent(mids[1], "DeathAnimationComplete");
            Foes.Run(0.2f);
            Assert.Equal(new[] { "All Down" }, _fired);
        }

        [Fact]
        public void ASpawnerWithAnActiveLimitSpawnsAgainAfterItsCreatureDies()
        {
            // _spawnLimit 2 caps the total number spawned. _activeSpawnLimit 1 caps how many are
            // alive at once.
            Foes.Enter(_data, objects => Foes.Spawns(objects, EnemyType.MidTier, -2f, 2f, 2, "More Mids")
                .Set("_activeSpawnLimit", 1));
            // The first fire makes one mid. After it dies, the next fire makes the second, and the
            // third fire hits the total cap of 2, which is why exactly one mid-tier is live.
            Foes.Fire("More Mids");
            var first = Foes.Live<MidTierBrain>().Single().GetComponent<Enemy>();

            first.TakeDamage(10f, Vector2.zero, DamageType.Bullet);
            AnimationEvent(first, "DeathAnimationComplete");
            Foes.Run(0.2f);
            Foes.Fire("More Mids");
            Foes.Fire("More Mids");
            Assert.True(first == null);
            Assert.Single(Foes.Live<MidTierBrain>());
        }

        [Fact]
        public void TheFirstBossIsShieldedByItsBatteryPackUntilTheLaserBreaksItGoesThroughItsPhasesAndItsDeathSetsBeatFirstBoss()
        {
            Foes.Enter(_data, objects => Foes.Spawns(objects, EnemyType.Boss1, 12f, 2f));
            var boss = Foes.Live<Boss1Brain>().Single().GetComponent<Enemy>();
            var pack = boss.GetComponentInChildren<Boss1BatteryPack>();
            // The battery pack takes damage through its own four-argument TakeDamage. Plain bullet
            // hits pass no value in the second argument, while the laser passes 5.
            Action<float> hit = damage => pack.TakeDamage(damage, 0f, pack.transform.position, DamageType.Bullet);
            // The laser breaks the pack open, and 1.5 s of frames let the boss react before the
            // next hit.
            Action expose = () =>
            {
                pack.TakeDamage(0.5f, 5f, pack.transform.position, DamageType.Laser);
                Foes.Run(1.5f);
            };
            Foes.Run(0.5f);

            // With the pack intact, a 26-point hit leaves the boss at 100.
            hit(26f);
            Foes.Run(0.5f);
            Assert.Equal(100f, boss.CurrentHealth);
            expose();
            Assert.True(pack.Destroyed && pack.GetComponent<Animator>().GetBool("Destroyed"));
            hit(26f);
            Foes.Run(0.1f);
            // With the pack broken, 26 damage reaches the boss: 100 - 26 = 74. The pack is whole
            // again afterwards, and the boss is recharging.
            Assert.Equal(74f, boss.CurrentHealth);
            Assert.False(pack.Destroyed);
            Assert.True(boss.GetComponent<Animator>().GetBool("IsRecharging"));
            expose();
            hit(25f);
            Foes.Run(0.1f);
            // Health is now 49, below half, and the test expects a monster speed of 4.
            Assert.Equal(4f, boss.MonsterSpeed);
            expose();
            hit(25f);
            Foes.Run(0.1f);
            Assert.False(pack.Destroyed);
            // At 24 health the boss is alive, and the stat is still unset.
            Assert.False(Stats.StatIsSet(GameStatId.BeatFirstBoss));
            expose();
            hit(30f);
            Foes.Run(0.1f);

            Assert.True(boss.IsDead);
            AnimationEvent(boss, "DeathAnimationComplete");
            // BeatFirstBoss is set only once the death animation event is sent, not when the boss
            // dies.
            Assert.True(Stats.StatIsSet(GameStatId.BeatFirstBoss));
        }

        [Fact]
        public void TheFirstBossFiresItsMainGunAtTheHeroUntilItsEnergyIsSpentThenRoarsOutASquishy()
        {
            Foes.Enter(_data, objects => Foes.Spawns(objects, EnemyType.Boss1, 12f, 2f));
            var boss = Foes.Live<Boss1Brain>().Single();

            // Each of the two hits waits for the main gun's Fire trigger, sends the launch event
            // and delivers the bullet to the hero. The third-unit energy is then expected to be
            // spent, so the boss roars.
            Hurts(() => Attack(boss, "Fire", "Attack_FireLaunchProjectile", () => { }), () => { });
            Hurts(() => Attack(boss, "Fire", "Attack_FireLaunchProjectile", () => { }), () => { });
            Assert.True(EngineHost.StepUntil(() => boss.GetComponent<Animator>().GetBool("IsRoaring"), 180), "the boss did not roar");
            Assert.Empty(Foes.Live<SquishyBrain>());
            // The Squishy appears only with the roar's spawn event, not when the roar starts.
            AnimationEvent(boss, "Roar_SpawnSquishies");

            var squishy = Foes.Live<SquishyBrain>().Single().GetComponent<Enemy>();
            Assert.Equal("Squishy", squishy.SourcePrefab.name);
            Assert.False(boss.GetComponent<Animator>().GetBool("IsRoaring"));
        }

        [Fact]
        public void TheQueenSleepsUntilWokenFiresHerPhaseTriggersInTurnAsHerHealthFallsAndHerDeathSetsBeatQueen()
        {
            Foes.Enter(_data, objects =>
            {
                Foes.Spawns(objects, EnemyType.Queen, 10f, 2f);
                // A target anchor four units right of the queen, in the first phase's anchor
                // group.
                Foes.Child(objects.gameObject, "Anchor", 14f, 2f).AddComponent<TargetAnchor>().AnchorGroup = "Queen Anchor Phase 1";
            });
            var queen = Foes.Live<QueenBrain>().Single().GetComponent<Enemy>();
            Listen("END QUEEN PHASE 1", "BEGIN QUEEN PHASE 2", "END QUEEN PHASE 2", "BEGIN QUEEN PHASE 3");
            Foes.Run(1f);
            // Until she is woken, the queen does not move.
            Assert.Equal(Vector2.zero, queen.GetComponent<Rigidbody2D>().velocity);

            Foes.Fire("WAKE UP QUEEN PHASE 1");
            Foes.Run(0.05f);
            // One frame after waking she moves right at speed 2, towards the anchor at x 14.
            Assert.Equal(new Vector2(2f, 0f), queen.GetComponent<Rigidbody2D>().velocity);
            queen.TakeDamage(51f, Vector2.zero, DamageType.Bullet);
            Foes.Run(1f);
            // A single 51-point hit takes 100 down to 49. Within a second, four triggers fire in
            // this exact order: end of phase 1, start of 2, end of 2, start of 3.
            Assert.Equal(new[] { "END QUEEN PHASE 1", "BEGIN QUEEN PHASE 2", "END QUEEN PHASE 2", "BEGIN QUEEN PHASE 3" }, _fired);

            // 49 more takes her to zero, but BeatQueen waits for the death animation event.
            queen.TakeDamage(49f, Vector2.zero, DamageType.Bullet);
            Assert.False(Stats.StatIsSet(GameStatId.BeatQueen));
            AnimationEvent(queen, "DeathAnimationComplete");
            Assert.True(Stats.StatIsSet(GameStatId.BeatQueen));
        }

        [Fact]
        public void ABlackHoleOpensAWaveOfSquishiesOnItsTriggerIgnoringItDuringTheWave()
        {
            BlackHoleSpawnBehavior hole = null;
            Foes.Enter(_data, objects =>
            {
                var go = Foes.Child(objects.gameObject, "Black Hole", 20f, 2f);
                go.AddComponent<Animator>();
                // The wave size is 2, and the spawn anchor is the hole itself.
                hole = go.AddComponent<BlackHoleSpawnBehavior>().Set("_spawnAnchor", go.transform).Set("_trigger", "Open").Set("_waveSize", 2);
            });
            var portal = hole.GetComponent<Animator>();
            // This stands in for the spawn clip. When the animator's Spawn trigger is set, it is
            // cleared, so each request is answered once, and the clip's spawn event is sent.
            Action clips = () =>
            {
                if (!portal.GetBool("Spawn")) return;
                portal.ResetTrigger("Spawn");
                AnimationEvent(hole, "BeginSpawnEnemy");
            };
            // Counts live Squishies that came from this hole, identified by its name.
            Func<int> wave = () => Foes.Live<Enemy>().Count(e => e.SpawnerName == hole.name && e.Type == EnemyType.Squishy);

            // The first "Open" only wakes the hole. The second releases two Squishies and sends it
            // back to sleep. The third releases two more, for four in all.
            Foes.Fire("Open");
            Foes.Run(0.1f, clips);
            Assert.True(portal.GetBool("Awake"));
            Foes.Fire("Open");
            Foes.Run(1f, clips);
            Assert.Equal(2, wave());
            Assert.True(portal.GetBool("Sleep"));
            Foes.Fire("Open");
            Foes.Run(1f, clips);
            Assert.Equal(4, wave());
        }

        [Fact]
        public void ASquishyAHeavyAndAFlyerEachReachTheirAttackAndTheirBlowHurtsTheHero()
        {
            GameObject floor = null;
            Foes.Enter(_data, objects =>
            {
                floor = Foes.Thing(objects, "Floor", 0f, 0f, Foes.Wall, RigidbodyType2D.Static);
                // The floor is 40 units wide and runs under every enemy here.
                floor.GetComponent<BoxCollider2D>().size = new Vector2(40f, 1f);
                Foes.Spawns(objects, EnemyType.Squishy, -2f, 1f);
                Foes.Spawns(objects, EnemyType.Heavy, -4f, 2f);
                Foes.Spawns(objects, EnemyType.Flyer, 4f, 4f);
            });
            var squishy = Foes.Live<SquishyBrain>().Single();
            var (heavy, flyer) = (Foes.Live<HeavyBrain>().Single(), Foes.Live<FlyBrain>().Single());
            // The squishy's floor contact is made once. The ground callback then keeps it alive
            // each frame through StayTouching.
            EngineHost.Collide(squishy.GetComponent<Collider2D>(), floor.GetComponent<Collider2D>(), new Vector2(-2f, 0.5f), Vector2.up);
            Action ground = EngineHost.StayTouching;

            Hurts(() => Attack(squishy, "Fire", "FireWindUpComplete", ground), ground);
            // The heavy aims first, and only its fire clip produces the shot that Hurts delivers.
            Attack(heavy, "Aim", "Attacking_AimComplete", ground);
            Hurts(() => Attack(heavy, "Fire", "Attacking_FireLaunchProjectile", ground), ground);
            Hurts(() => Attack(flyer, "Attack", "AttackWindUpComplete", ground), ground);
            // Each of the three blows takes 0.5, so the hero goes from 3 to 1.5.
            Assert.Equal(1.5f, GameState.instance.health);
        }

        /// <summary>Waits for the brain to set its attack animation going (the animator takes the trigger) and sends the clip's event.</summary>
        static void Attack(Component brain, string parameter, string clipEvent, Action host)
        {
            var animator = brain.GetComponent<Animator>();
            // The host callback runs before each check, and the wait is limited to 180 steps.
            Assert.True(EngineHost.StepUntil(() => { host(); return animator.GetBool(parameter); }, 180), brain.name + " did not attack");
            // Clearing the trigger means a later Attack waits for the brain to set it again,
            // instead of seeing the old value.
            animator.ResetTrigger(parameter);
            AnimationEvent(brain, clipEvent);
        }

        /// <summary>The blow takes half a point from the hero, its shot (if any) delivered to him; then he recovers and is open to hits again.</summary>
        static void Hurts(Action blow, Action host)
        {
            float health = GameState.instance.health;
            blow();
            // Only a bullet that has not exploded counts as this blow's shot. Melee blows such as
            // the flyer's or the queen's slash leave none, and nothing is delivered.
            var shot = Foes.Live<BulletBehavior>().FirstOrDefault(b => !b.IsExploded);
            if (shot != null) EngineHost.TouchTrigger(shot.GetComponent<Collider2D>(), Level.Player.GetComponent<Collider2D>());
            // Exactly half a point must be lost, no more, so a double hit fails the test.
            Assert.Equal(health - 0.5f, GameState.instance.health);
            // The Recover event ends the hero's hurt reaction. The steps that follow wait until he
            // can be hit again, so the next Hurts starts clean.
            AnimationEvent(Level.Player, "Recover");
            Foes.Run(0.3f, host);
            Assert.True(EngineHost.StepUntil(() => { host(); return !Level.Player.IsInvincible; }), "the hero stays invincible");
        }

        [Fact]
        public void TheQueenWokenSlashesTheHeroInHerReachThenFiresOrbsFromHerCrown()
        {
            // The queen is six units from the hero's spawn point, close enough for her scythe to
            // reach him once woken.
            Foes.Enter(_data, objects => Foes.Spawns(objects, EnemyType.Queen, 6f, 2f));
            var queen = Foes.Live<QueenBrain>().Single();
            Action host = () => { };

            Hurts(() =>
            {
                Foes.Fire("WAKE UP QUEEN PHASE 1");
                // Waits up to 120 steps for the slash to take the hero below his starting 3.
                EngineHost.StepUntil(() => GameState.instance.health < 3f, 120);
            }, host);
            Hurts(() =>
            {
                Attack(queen, "Crown Intro", "CombatAnimationCallback", host);
                // After the crown clip's callback, waits up to 10 steps for an orb bullet, which
                // Hurts then delivers.
                EngineHost.StepUntil(() => Foes.Live<BulletBehavior>().Length > 0, 10);
            }, host);
        }

        static GameObject Box(Transform objects, float x, float y = 2f, float health = 1f)
        {
            // A crate is a breakable Enemy on the Monster layer tagged BOX, with a 0.8 box, so
            // explosions, bridges and lasers that hit monsters also hit it.
            var box = Foes.Thing(objects, "Crate", x, y, Foes.Monster);
            box.tag = "BOX";
            box.GetComponent<BoxCollider2D>().size = new Vector2(0.8f, 0.8f);
            Foes.Body(box, EnemyType.Undefined, health);
            box.AddComponent<BoxBreakableBehavior>();
            return box;
        }

        [Fact]
        public void ABridgeExtendsPastNothingButAMonsterInItsWayAGroundLaserStopsAtTheFirstWallAndAGridLayerToggles()
        {
            GameObject blocker = null, front = null, behind = null, laser = null, additive = null;
            Foes.Enter(_data, objects =>
            {
                // The bridge has three blocks and starts unpowered. Its Powered component is
                // switched on and off by triggers.
                var bridge = Foes.Child(objects.gameObject, "Bridge", 10f, 6f).AddComponent<ExtendingBridge>().Set("_isMagneticSurface", false).Set("_numberOfBlocks", 3);
                bridge.GetComponent<Powered>().Set("_hasPower", false).Set("_enableTrigger", "Bridge On").Set("_disableTrigger", "Bridge Off");
                // A 10-health crate stands at (12, 6) in the bridge's path.
                blocker = Box(objects, 12f, 6f, 10f);
                laser = Foes.Child(objects.gameObject, "Ground Laser", 4f, -3f);
                laser.AddComponent<LineRenderer>();
                laser.AddComponent<SpriteRenderer>();
                // The ground laser also starts unpowered and has its own on and off triggers. Its
                // receiver is a bare sprite object at the container's origin.
                laser.AddComponent<GroundLaserBehavior>().Set("_laserReceiver", Foes.Child(objects.gameObject, "Receiver").AddComponent<SpriteRenderer>().gameObject)
                    .GetComponent<Powered>().Set("_hasPower", false).Set("_enableTrigger", "Laser On").Set("_disableTrigger", "Laser Off");
                (front, behind) = (Box(objects, 7f, -3f, 10f), Box(objects, 12f, -3f, 10f));
                Foes.Thing(objects, "Wall", 10f, -3f, Foes.Wall, RigidbodyType2D.Static);
                // This object is a child of the container's parent, not of the test's container.
                // It is the layer the toggle switches.
                additive = Foes.Child(objects.parent.gameObject, "Additive");
                // The off trigger takes no parameter. The on trigger acts only when its parameter
                // is "A".
                Foes.Child(objects.gameObject, "Layer Toggle").AddComponent<Scripting.GridLayerToggle>()
                    .Set("_disableTrigger", new Scripting.GridLayerToggle.TriggerSpec { TriggerName = "Layer Off" })
                    .Set("_enableTrigger", new Scripting.GridLayerToggle.TriggerSpec { TriggerName = "Layer On", TriggerParameter = "A" });
            });
            // Blocks are sorted by BlockIndex, so position 2 is the block farthest along.
            var blocks = Foes.Live<RetractableBlock>().OrderBy(b => b.BlockIndex).ToArray();
            Action clips = () => EndClips(blocks);

            Foes.Fire("Bridge On");
            Foes.Run(1f, clips);
            // The third block is stopped by the crate and stays retracted with its collider off,
            // and the crate takes damage.
            Assert.Equal(new[] { true, true, false }, blocks.Select(b => b.Extended && b.GetComponent<Collider2D>().enabled));
            Assert.True(blocker.GetComponent<Enemy>().CurrentHealth < 10f);
            // With the crate lifted three units out of the way, the last block extends at (12, 6).
            blocker.transform.position += Vector3.up * 3f;
            Foes.Run(0.5f, clips);
            Assert.All(blocks, b => Assert.True(b.Extended));
            Assert.Equal(new Vector3(12f, 6f, 0f), blocks[2].transform.position);
            Foes.Fire("Bridge Off");
            Foes.Run(1f, clips);
            Assert.All(blocks, b => Assert.False(b.Extended || b.GetComponent<Collider2D>().enabled));

            Foes.Fire("Laser On");
            Foes.Run(1f);
            var beam = laser.GetComponent<LineRenderer>();
            Assert.True(beam.enabled);
            // The beam starts at x 4 and stops at the wall's near face, 10 - 0.5 = 9.5, so the
            // crate behind the wall is untouched.
            Assert.Equal(new Vector3(9.5f, -3f, 0f), beam.GetPosition(1));
            float hurt = front.GetComponent<Enemy>().CurrentHealth;
            Assert.True(hurt < 10f);
            Assert.Equal(10f, behind.GetComponent<Enemy>().CurrentHealth);
            Foes.Fire("Laser Off");
            Foes.Run(1f);
            Assert.False(beam.enabled);
            // With the laser off, the front crate takes no more damage.
            Assert.Equal(hurt, front.GetComponent<Enemy>().CurrentHealth);

            Foes.Fire("Layer Off");
            Assert.False(additive.activeSelf);
            // "B" does not match the "A" that the on trigger asks for, so the layer stays off.
            Foes.Fire("Layer On", "B");
            Assert.False(additive.activeSelf);
            Foes.Fire("Layer On", "A");
            Assert.True(additive.activeSelf);
        }

        /// <summary>Ends the extend or retract clip of each block whose animator differs from its state.</summary>
        static void EndClips(RetractableBlock[] blocks)
        {
            foreach (var block in blocks)
                if (block.GetComponent<Animator>().GetBool("Extended") != block.Extended)
                    AnimationEvent(block, block.Extended ? "AnimRetractComplete" : "AnimExtendComplete");
        }

        [Fact]
        public void ABridgeSwitchedOffMidExtensionAndOnAgainFinishesExtendingAndStillRetracts()
        {
            GameObject bridge = null;
            Foes.Enter(_data, objects =>
            {
                bridge = Foes.Child(objects.gameObject, "Bridge", 10f, 6f);
                bridge.AddComponent<ExtendingBridge>().Set("_isMagneticSurface", false).Set("_numberOfBlocks", 3);
                bridge.GetComponent<Powered>().Set("_hasPower", false).Set("_enableTrigger", "Bridge On").Set("_disableTrigger", "Bridge Off");
            });
            // The blocks are found once, before the bridge is switched off and on, and that same
            // array is used throughout.
            var blocks = Foes.Live<RetractableBlock>();
            Action clips = () => EndClips(blocks);

            Foes.Fire("Bridge On");
            Foes.Run(0.3f, clips);
            // The bridge is deactivated 0.3 s into extending and reactivated half a second later.
            // The blocks are then expected to finish extending and still retract on "Bridge Off".
            bridge.SetActive(false);
            Foes.Run(0.5f, clips);
            bridge.SetActive(true);
            Foes.Run(1.5f, clips);
            Assert.All(blocks, b => Assert.True(b.Extended));
            Foes.Fire("Bridge Off");
            Foes.Run(1.5f, clips);
            Assert.All(blocks, b => Assert.False(b.Extended));
        }

        static GameObject WeakWall(Transform objects, float x, float y, WeakWallBehavior.MaterialType material, float health)
        {
            // The wall is static on the Environmental layer, tagged WEAK_WALL and named after its
            // material, for example "Glass Wall".
            var wall = Foes.Thing(objects, material + " Wall", x, y, Foes.Wall, RigidbodyType2D.Static);
            wall.tag = "WEAK_WALL";
            // Health is regained at rate 0.1. The glow and the shards particle system sit on child
            // objects of the wall.
            wall.AddComponent<WeakWallBehavior>().Set("_material", material).Set("_health", health).Set("_healthRegainRate", 0.1f)
                .Set("_glow", Foes.Child(wall, "Glow").AddComponent<SpriteRenderer>()).Set("_glassParticle", Foes.Child(wall, "Shards").AddComponent<ParticleSystem>());
            return wall;
        }
    }
}
