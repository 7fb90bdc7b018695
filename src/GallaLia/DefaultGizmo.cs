/*
 * Empty component that runs in edit mode.
 */
using UnityEngine;

namespace GallaLia
{
    [ExecuteInEditMode]
    public class DefaultGizmo : MonoBehaviour
    {
    }
}
