/*
 * Stand-in for Rewired's controller maps: a map belongs to a controller, a map category and a
 * layout, and its element maps bind a controller element (by identifier name) to an action. An
 * element map takes the part of the element's range it is given and adds it to the action with
 * the sign of its contribution. Maps can be changed, and are plain serializable data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    [Serializable]
    public class ActionElementMap
    {
        public int actionId;
        public string elementIdentifierName;
        public AxisRange axisRange;
        public Pole axisContribution;

        internal float Value(Controller controller)
        {
            float v = controller.GetAxis(elementIdentifierName);
            float part = axisRange == AxisRange.Full ? v : axisRange == AxisRange.Positive ? Math.Max(v, 0f) : Math.Max(-v, 0f);
            return axisContribution == Pole.Negative ? -part : part;
        }
    }

    [Serializable]
    public class ControllerMap
    {
        public ControllerType controllerType;
        public int categoryId;
        public int layoutId;
        [SerializeField] List<ActionElementMap> _elementMaps = new List<ActionElementMap>();

        public ControllerMap(ControllerType controllerType, int categoryId, int layoutId = 0)
        {
            this.controllerType = controllerType; this.categoryId = categoryId; this.layoutId = layoutId;
        }

        public Controller controller { get; internal set; }
        public bool enabled { get; set; } = true;
        public IList<ActionElementMap> AllMaps => _elementMaps;

        public IEnumerable<ActionElementMap> ElementMapsWithAction(int actionId) => _elementMaps.Where(m => m.actionId == actionId);

        public ActionElementMap CreateElementMap(int actionId, Pole axisContribution, string elementIdentifierName, AxisRange axisRange = AxisRange.Positive)
        {
            var map = new ActionElementMap { actionId = actionId, axisContribution = axisContribution, elementIdentifierName = elementIdentifierName, axisRange = axisRange };
            _elementMaps.Add(map);
            return map;
        }

        public bool DeleteElementMap(ActionElementMap map) => _elementMaps.Remove(map);

        internal ControllerMap CopyFor(Controller target)
        {
            var copy = new ControllerMap(controllerType, categoryId, layoutId) { controller = target };
            foreach (var m in _elementMaps) copy.CreateElementMap(m.actionId, m.axisContribution, m.elementIdentifierName, m.axisRange);
            return copy;
        }
    }
}
