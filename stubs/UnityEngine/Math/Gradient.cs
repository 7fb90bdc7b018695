// Stand-in for the Unity engine's Gradient, written for this project.
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient
    {
    }
}
