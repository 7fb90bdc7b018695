/*
 * Tests that build scenes inside EngineHost.Build, advance them with EngineHost.Step and check the
 * results: a parallax tile map that follows and pans, and a switch that fires named triggers and
 * saves its state. Each test class resets EngineHost in its constructor and in Dispose, so objects
 * from one test never carry into the next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using GallaLia.Host;
using Xunit;

namespace GallaLia.Tests
{
    public class DeltaMapTests : IDisposable
    {
        public DeltaMapTests() => EngineHost.Reset();
        public void Dispose() => EngineHost.Reset();

        [Fact]
        public void LayersSlideByTheirParallaxFromTheFollowedObjectAndPanShiftsTheView()
        {
            DeltaMap map = null;
            DeltaTileLayer far = null, play = null;
            var hero = new GameObject("Hero");
            EngineHost.Build(() =>
            {
                map = new GameObject("Map").AddComponent<DeltaMap>();
                var grid = new GameObject("Grid", typeof(Grid));
                grid.transform.SetParent(map.transform);
                far = Layer(grid.transform, "Far", new Vector3(0.5f, 0.25f, 0f), true);
                play = Layer(grid.transform, "Play", Vector3.zero, false);
                far.TileMap.SetTile(new Vector3Int(-2, 0, 0), ScriptableObject.CreateInstance<Tile>());
                play.TileMap.SetTile(new Vector3Int(3, 4, 0), ScriptableObject.CreateInstance<Tile>());
            });
            hero.transform.position = new Vector3(10f, 4f, 0f);

            // The hero is placed before it is followed, and a single step lets the map apply that
            // position.
            map.FollowObject(hero.transform);
            EngineHost.Step(1f / 60f);

            // The far layer's position is the hero position scaled by its parallax: 10 × 0.5 = 5
            // and 4 × 0.25 = 1.
            Assert.Equal(new Vector3(5f, 1f, 0f), far.transform.localPosition);
            // With parallax turned off, the play layer stays at the origin.
            Assert.Equal(Vector3.zero, play.transform.localPosition);
            // The expected offset (-2, 0) is the cell of the tile placed on the far layer.
            Assert.Equal(new Vector2Int(-2, 0), map.MapOffset);

            map.Pan(new Vector2(2f, 0f));
            EngineHost.Step(1f / 60f);

            // A pan of 2 moves the far layer by 1, from 5 to 6, which is half the pan and matches
            // its 0.5 parallax.
            Assert.Equal(new Vector3(6f, 1f, 0f), far.transform.localPosition);
            // The map itself moves opposite to the pan.
            Assert.Equal(new Vector3(-2f, 0f, 0f), map.transform.position);
        }

        static DeltaTileLayer Layer(Transform parent, string name, Vector3 parallax, bool useParallax)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            var layer = go.AddComponent<DeltaTileLayer>();
            // The chained Set calls fill the named fields and return the layer. The tile map field
            // gets the Tilemap on the same object.
            return layer.Set("_tileMap", go.GetComponent<Tilemap>()).Set("_parallaxSlide", parallax).Set("_useParallax", useParallax);
        }
    }

    public class SwitchTests : IDisposable
    {
        /// <summary>
        /// Every handler registered in Switch appends to this list, so it records each fired
        /// trigger and its parameter in order.
        /// </summary>
        readonly List<(string trigger, object data)> _fired = new List<(string, object)>();

        public SwitchTests() => EngineHost.Reset();
        public void Dispose() => EngineHost.Reset();

        [Fact]
        public void FlippedByItsInteractableItFiresItsTriggersAndItsStateComesBackInANewObject()
        {
            SwitchBehavior lever = Switch(false);
            var robot = new GameObject("Robot", typeof(BoxCollider2D));
            var interactable = lever.GetComponent<Interactable>();
            EngineHost.Step(1f / 60f);

            // The robot's collider touches the lever's trigger collider before it becomes active
            // and interacts.
            EngineHost.TouchTrigger(robot.GetComponent<BoxCollider2D>(), lever.GetComponent<BoxCollider2D>());
            interactable.BecomeActive(robot);
            // The lever starts off, so three flips go on, off, on, and the lever ends switched on.
            interactable.Interact(robot, Interactable.InteractionDirection.Center);
            interactable.Interact(robot, Interactable.InteractionDirection.Center);
            interactable.Interact(robot, Interactable.InteractionDirection.Center);

            Assert.Equal(new (string, object)[] { ("Door Open", "a"), ("Door Close", "b"), ("Door Open", "a") }, _fired);
            string saved = lever.Save();

            // The copy starts off, so a true "On" parameter can only come from the restored state.
            SwitchBehavior copy = Switch(false);
            copy.Restore(copy.SaveVersion, saved);
            // One step runs before the Animator is read.
            EngineHost.Step(1f / 60f);

            Assert.True(copy.GetComponent<Animator>().GetBool("On"));
            Assert.Equal(saved, copy.Save());
        }

        SwitchBehavior Switch(bool isOn)
        {
            SwitchBehavior lever = null;
            EngineHost.Build(() =>
            {
                // Only the first call creates the TriggerSystem and registers its handlers, so a
                // second lever in the same test reuses it and no trigger is recorded twice.
                if (TriggerSystem.instance == null)
                {
                    var triggers = new GameObject("Triggers").AddComponent<TriggerSystem>();
                    triggers.RegisterTriggerHandler("Door Open", (actor, source, trigger, data) => _fired.Add((trigger, data)));
                    triggers.RegisterTriggerHandler("Door Close", (actor, source, trigger, data) => _fired.Add((trigger, data)));
                }
                var go = new GameObject("Switch", typeof(BoxCollider2D));
                go.GetComponent<BoxCollider2D>().isTrigger = true;
                lever = go.AddComponent<SwitchBehavior>()
                    .Set("_triggerOnName", "Door Open").Set("_triggerOnParameter", "a")
                    .Set("_triggerOffName", "Door Close").Set("_triggerOffParameter", "b").Set("_isOn", isOn);
            });
            return lever;
        }
    }
}
