/*
 * Caches layer indices and layer bit masks, looked up by name, behind static properties. Every
 * accessor calls Initialize first. Initialize fills all the fields on its first call and returns
 * at once after that, so the name lookups run only once. Properties without _MASK are single layer
 * indices, for comparing with a GameObject's layer. The _MASK properties are bit sets, for physics
 * queries that take a layer mask.
 */
using UnityEngine;

public static class Layers
{
    /// <summary>
    /// Single layer indices returned by NameToLayer.
    /// </summary>
    private static int _heroLayer;
    private static int _laserLayer;
    private static int _monsterLayer;
    private static int _bulletLayer;
    private static int _backgroundLayer;
    private static int _defaultLayer;
    private static int _uiLayer;
    private static int _environmentalLayer;
    private static int _queenPhaseTransition;

    /// <summary>
    /// Bit masks with one bit set for each layer they include.
    /// </summary>
    private static int _heroOnlyLayerMask;
    private static int _enemyTargetLayerMask;
    private static int _hardSurfaceLayerMask;
    private static int _laserTargetLayerMask;
    private static int _doorBlockerLayerMask;
    private static int _heroOrMonsterMask;
    private static int _explosionTargetMask;
    private static int _targetsAndBlockers;

    /// <summary>
    /// Stays false until every field below has been filled, so the first property read triggers the
    /// full lookup.
    /// </summary>
    private static bool _initialized = false;

    public static int DEFAULT { get { Initialize(); return _defaultLayer; } }
    public static int UI { get { Initialize(); return _uiLayer; } }
    public static int HERO { get { Initialize(); return _heroLayer; } }
    public static int LASER { get { Initialize(); return _laserLayer; } }
    public static int MONSTER { get { Initialize(); return _monsterLayer; } }
    public static int BULLET { get { Initialize(); return _bulletLayer; } }
    public static int ENVIRONMENTAL { get { Initialize(); return _environmentalLayer; } }
    public static int QUEEN_PHASE_TRANSITION { get { Initialize(); return _queenPhaseTransition; } }
    public static int BACKGROUND { get { Initialize(); return _backgroundLayer; } }
    public static int HERO_ONLY_LAYER_MASK { get { Initialize(); return _heroOnlyLayerMask; } }
    public static int HARD_SURFACES_MASK { get { Initialize(); return _hardSurfaceLayerMask; } }
    public static int ENEMY_TARGET_LAYER_MASK { get { Initialize(); return _enemyTargetLayerMask; } }
    public static int LASER_TARGET_LAYER_MASK { get { Initialize(); return _laserTargetLayerMask; } }
    public static int DOOR_BLOCKER_LAYER_MASK { get { Initialize(); return _doorBlockerLayerMask; } }
    public static int HERO_OR_MONSTER_MASK { get { Initialize(); return _heroOrMonsterMask; } }
    public static int EXPLOSION_TARGET_MASK { get { Initialize(); return _explosionTargetMask; } }
    public static int TARGETS_AND_BLOCKERS_MASK { get { Initialize(); return _targetsAndBlockers; } }

    /// <summary>
    /// True only for the Default and Environmental layers, the same two that make up
    /// HARD_SURFACES_MASK. For example, a Hero-layer object returns false.
    /// </summary>
    public static bool IsWallOrFloor(int layer)
    {
        Initialize();
        return layer == _defaultLayer || layer == _environmentalLayer;
    }

    private static void Initialize()
    {
        if(_initialized)
        {
            return;
        }

        // NameToLayer returns -1 for a name that isn't defined in the project's layer settings, so
        // a missing layer is stored as -1 instead of raising an error.
        _defaultLayer = LayerMask.NameToLayer("Default");
        _heroLayer = LayerMask.NameToLayer("Hero");
        _laserLayer = LayerMask.NameToLayer("Laser");
        _monsterLayer = LayerMask.NameToLayer("Monster");
        _bulletLayer = LayerMask.NameToLayer("Bullet");
        _uiLayer = LayerMask.NameToLayer("UI");
        _environmentalLayer = LayerMask.NameToLayer("Environmental");
        _queenPhaseTransition = LayerMask.NameToLayer("Queen Phase Transition");
        _backgroundLayer = LayerMask.NameToLayer("Background");
        // GetMask sets one bit per named layer. For example, if Hero were layer 8 and Monster
        // layer 9, HERO_OR_MONSTER_MASK would be 256 | 512 = 768.
        _heroOnlyLayerMask = LayerMask.GetMask("Hero");
        _hardSurfaceLayerMask = LayerMask.GetMask("Environmental", "Default");
        _enemyTargetLayerMask = LayerMask.GetMask("Environmental", "Default", "Hero");
        _laserTargetLayerMask = LayerMask.GetMask("Default", "Monster", "Bullet", "Environmental");
        _doorBlockerLayerMask = LayerMask.GetMask("Hero", "Monster", "Environmental");
        _heroOrMonsterMask = LayerMask.GetMask("Hero", "Monster");
        _explosionTargetMask = LayerMask.GetMask("Hero", "Monster", "Environmental");
        _targetsAndBlockers = LayerMask.GetMask("Hero", "Monster", "Environmental", "Default");

        // Set only after all lookups are done, so every later call returns early and uses the
        // cached values.
        _initialized = true;
    }
}
