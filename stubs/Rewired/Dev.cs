/*
 * Stand-in for Rewired's Rewired.Dev attributes: the category and friendly names that the
 * generated constants (src/RewiredConsts) attach to action and player ids.
 */
using System;

namespace Rewired.Dev
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ActionIdFieldInfo : Attribute { public string categoryName; public string friendlyName; }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PlayerIdFieldInfo : Attribute { public string friendlyName; }
}
