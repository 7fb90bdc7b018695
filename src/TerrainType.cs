/*
 * Lists the terrain kinds: metal and elevator.
 */
using Protolib;
using UnityEngine;

public enum TerrainType { Metal, Elevator };
