/*
 * Marks a transform as a follow target, with a group name and a priority that defaults to 1.
 */
using UnityEngine;

/// <summary>
/// This is a basic class to designate a particular transform is viable for objects to
/// follow.
/// </summary>
public class TargetAnchor : MonoBehaviour
{
    [SerializeField]
    public string AnchorGroup;
    [SerializeField]
    public int Priority = 1;
}
