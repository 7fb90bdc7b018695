using System;
using GallaLia.Host;
using Rewired;
using UnityEngine;
using Xunit;

namespace GallaLia.Tests
{
    /// <summary>The player's jobs (19-23, 32) in a running level, driven by keys, the mouse and a pad.</summary>
    public class PlayerTests : IDisposable
    {
        const string Deck = "Deck";
        static readonly Vector3 Spawn = new Vector3(4f, 2f, 0f);
        readonly string _data = Game.NewDataFolder();
        BoxCollider2D _floor;

        public void Dispose() => Game.Stop(_data);

        /// <summary>Starts the game and enters the deck: the hero on a floor, the scene's camera wired to the gameplay manager.</summary>
        void Enter(Action<Transform> objects = null)
        {
            Game.Start(_data);
            Level.Register();
            Level.AddLevel(Deck, container =>
            {
                Level.Spawner(container, "Spawn", Spawn, "", true);
                container.root.GetComponentInChildren<GameplayManager>().Set("_camera", GameObject.Find("Main Camera").GetComponent<Camera>());
                _floor = Box(container, "Floor", new Vector2(Spawn.x, Spawn.y - 0.5f), new Vector2(40f, 1f));
                objects?.Invoke(container);
            });
            Level.Load(Deck);
            // The hero prefab's capsule, as the prefab holds it.
            var capsule = Level.Player.GetComponent<CapsuleCollider2D>();
            capsule.size = new Vector2(1f, 2.67f);
            capsule.offset = new Vector2(0f, 1.33f);
            new GameObject("Physics Contacts").AddComponent<PhysicsContacts>();
            EngineHost.Collide(capsule, _floor, Spawn, Vector2.up);
            Frames(2);
        }

        static BoxCollider2D Box(Transform parent, string name, Vector2 center, Vector2 size, string layer = "Default")
        {
            var go = Level.Child(parent.gameObject, name);
            go.layer = LayerMask.NameToLayer(layer);
            go.transform.position = center;
            var box = go.AddComponent<BoxCollider2D>();
            box.size = size;
            return box;
        }

        static void Frames(int n = 1)
        {
            for (int i = 0; i < n; i++) EngineHost.Step(1f / 60f);
        }

        static void Key(string key, bool pressed, int frames = 2)
        {
            ReInput.SetElementState(ReInput.controllers.Keyboard, key, pressed);
            Frames(frames);
        }

        static Vector2 Velocity => Level.Player.GetComponent<Rigidbody2D>().velocity;
        static Animator HeroAnimator => Level.Player.GetComponent<Animator>();

        [Fact]
        public void KeysMoveJumpAndCrouchTheHeroAndTheMouseAndRightStickAim()
        {
            Enter(objects => Box(objects, "Low Ceiling", new Vector2(Spawn.x, Spawn.y + 2.4f), new Vector2(3f, 1f)));
            float speed = GameState.instance.PlayerSpeed;

            Key("D", true);
            Assert.Equal(new Vector2(speed, 0f), Velocity);
            Assert.True(HeroAnimator.GetBool("Moving Horizontally"));
            Key("D", false);
            Key("A", true);
            Assert.Equal(-speed, Velocity.x);
            Key("A", false);
            Assert.Equal(0f, Velocity.x);

            Key("Space", true);
            Assert.Equal(45f, Velocity.y);
            Assert.True(HeroAnimator.GetBool("Jump"));
            Key("Space", false);
            Assert.Equal(-Physics2D.gravity.y / 10f, Velocity.y, 4);
            EngineHost.Untouch(Level.Player.GetComponent<CapsuleCollider2D>(), _floor);
            Key("Space", true);
            Assert.Equal(-Physics2D.gravity.y / 10f, Velocity.y, 4);
            Key("Space", false);
            EngineHost.Collide(Level.Player.GetComponent<CapsuleCollider2D>(), _floor, Spawn, Vector2.up);
            Level.Player.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            Frames(2);

            var capsule = Level.Player.GetComponent<CapsuleCollider2D>();
            Key("Left Control", true);
            Key("D", true);
            Assert.True(Level.Player.IsCrouching);
            Assert.Equal(2.67f * 2f / 3f, capsule.size.y, 4);
            Assert.Equal(speed * 0.67f, Velocity.x, 4);
            Key("D", false);
            Key("Left Control", false);
            Assert.True(Level.Player.IsCrouching);

            Input.mousePosition = new Vector3(100f, 540f, 0f);
            Frames(2);
            Assert.True(Level.Player.AimDir.x < 0f);
            Assert.True(Level.Player.GetComponent<SpriteRenderer>().flipX);
            var pad = ReInput.ConnectJoystick("Pad");
            ReInput.SetElementState(pad, "Right Stick X", 0.8f);
            ReInput.SetElementState(pad, "Right Stick Y", -0.6f);
            Frames(2);
            Assert.True(Level.Player.AimDir.x > 0f && Level.Player.AimDir.y > 0f);
            Assert.False(Level.Player.GetComponent<SpriteRenderer>().flipX);
        }

        /// <summary>The engine's physics step: the contacts the host reported stay, after the scripts' FixedUpdate, as Unity's simulation sends them.</summary>
        class PhysicsContacts : MonoBehaviour
        {
            void FixedUpdate() => EngineHost.StayTouching();
        }
    }
}
