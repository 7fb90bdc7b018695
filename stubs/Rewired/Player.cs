/*
 * Stand-in for Rewired's Player: the controllers assigned to it with its maps for each, and its
 * actions read through the enabled maps of connected controllers (the sum of what their element
 * maps give, within -1..1). Maps can be enabled by category, replaced, or reset to the defaults of
 * the input configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rewired
{
    public sealed class Player
    {
        public int id { get; }
        public ControllerHelper controllers { get; }

        internal Player(int id) { this.id = id; controllers = new ControllerHelper(); }

        public float GetAxis(int actionId)
        {
            float sum = 0f;
            foreach (var map in controllers.maps.GetAllMaps())
                if (map.enabled && map.controller.isConnected)
                    foreach (var m in map.ElementMapsWithAction(actionId)) sum += m.Value(map.controller);
            return Math.Clamp(sum, -1f, 1f);
        }

        public sealed class ControllerHelper
        {
            readonly List<Controller> _controllers = new List<Controller>();
            internal ControllerHelper() { maps = new MapHelper(this); }

            public MapHelper maps { get; }
            public IEnumerable<Controller> Controllers => _controllers;

            internal void Add(Controller c) { _controllers.Add(c); maps.LoadDefaultMaps(c); }
            internal void Remove(Controller c) { _controllers.Remove(c); maps.RemoveMaps(c); }
        }

        public sealed class MapHelper
        {
            readonly ControllerHelper _owner;
            readonly List<ControllerMap> _maps = new List<ControllerMap>();
            internal MapHelper(ControllerHelper owner) { _owner = owner; }

            public IEnumerable<ControllerMap> GetAllMaps() => _maps;
            public IEnumerable<ControllerMap> GetMaps(Controller controller) => _maps.Where(m => m.controller == controller);
            public ControllerMap GetMap(Controller controller, int categoryId, int layoutId = 0)
                => _maps.FirstOrDefault(m => m.controller == controller && m.categoryId == categoryId && m.layoutId == layoutId);

            public void SetMapsEnabled(bool state, int categoryId) { foreach (var m in _maps) if (m.categoryId == categoryId) m.enabled = state; }

            /// <summary>Puts a copy of the map on the controller, in place of its map of the same category and layout.</summary>
            public void AddMap(Controller controller, ControllerMap map)
            {
                RemoveMaps(controller, map.categoryId, map.layoutId);
                _maps.Add(map.CopyFor(controller));
            }

            public void LoadDefaultMaps(ControllerType controllerType)
            {
                foreach (var c in _owner.Controllers.Where(c => c.type == controllerType)) LoadDefaultMaps(c);
            }

            internal void LoadDefaultMaps(Controller controller)
            {
                RemoveMaps(controller);
                _maps.AddRange(ReInput.defaultMaps.Where(d => d.controllerType == controller.type).Select(d => d.CopyFor(controller)));
            }

            internal void RemoveMaps(Controller controller, int? categoryId = null, int layoutId = 0)
                => _maps.RemoveAll(m => m.controller == controller && (categoryId == null || (m.categoryId == categoryId && m.layoutId == layoutId)));
        }
    }
}
