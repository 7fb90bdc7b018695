/*
 * Lists the terrain kinds: metal and elevator.
 */
using UnityEngine;

public enum TerrainType { Metal, Elevator };
