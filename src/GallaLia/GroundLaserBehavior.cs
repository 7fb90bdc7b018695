/*
 * Projects a powered beam in the object's facing direction, draws it with a LineRenderer, and
 * damages heroes, monsters and bullets that stand in it. Start sets up the ray once. It also makes
 * a one-off cast against the Default layer and places the receiver sprite at the far end. After
 * that, each powered Update casts again, takes the first hard surface as the endpoint, and counts
 * down a damage timer. The shared hit buffer and endpoint index carry each cast's results from
 * UpdateLaserEndPoint into CheckDamage within the same frame. Power events from the required
 * Powered component switch the beam on and off, and Save/Restore round-trip damage, rate, timer
 * and colour as JSON.
 */
using RotaryHeart.Lib.SerializableDictionary;
using System;
using UnityEngine;

namespace GallaLia
{
    [RequireComponent(typeof(Powered))]
    public class GroundLaserBehavior : MonoBehaviour, ISavedComponent
    {
        /// <summary>
        /// Inspector-editable map from each LaserColor to the gradient painted on the beam. Start
        /// looks up the entry for _color, so every colour in use needs a gradient assigned.
        /// </summary>
        [Serializable]
        private class ColorTable : SerializableDictionaryBase<LaserColor, Gradient> { }

        [SerializeField]
        [Tooltip("How much damage the laser does per-tick")]
        private float _damage = 1.0f;
        [SerializeField]
        [Tooltip("How frequently (in seconds) does the laser apply damage")]
        private float _damageRate = 0.25f;

        [Header("Statics")]

        [SerializeField]
        private ColorTable _colors = new ColorTable()
        {
            {LaserColor.Green,null },
            {LaserColor.Red,null },
            {LaserColor.Blue,null },
            {LaserColor.Purple,null },
            {LaserColor.Yellow,null },
            {LaserColor.Pink,null },
            {LaserColor.Orange,null },
            {LaserColor.White,null }
        };
        [SerializeField]
        private LaserColor _color;
        [SerializeField]
        private GameObject _laserReceiver;

        private LineRenderer _laser;
        private Ray2D _ray;
        private Powered _powered;
        private Vector2 _rayOrigin;
        private Vector2 _rayEnd;
        private float _damageTick;
        /// <summary>
        /// Shared between UpdateLaserEndPoint and CheckDamage; at most 32 hits per cast are kept.
        /// </summary>
        private RaycastHit2D[] _hits = new RaycastHit2D[32];
        private LayerMask _damageTargetMask;
        private LayerMask _allHitsMask;
        private int _hitsCount;
        /// <summary>
        /// Index in _hits of the hit that ends the beam, or _hitsCount when nothing stops it.
        /// CheckDamage only damages hits before this index.
        /// </summary>
        private int _endpointIdx;

        /// <summary>
        /// Saved through SavedData.C, which JsonUtility writes as the underlying int, so reordering
        /// these values changes what old saves restore.
        /// </summary>
        [Serializable]
        enum LaserColor : int { Green, Red, Blue, Purple, Yellow, Pink, Orange, White }

        private void Awake()
        {
            _powered = GetComponent<Powered>();

            _powered.PowerApplied.AddListener(PowerApplied);
            _powered.PowerRemoved.AddListener(PowerRemoved);
        }

        private void Start()
        {
            _laser = GetComponent<LineRenderer>();
            _laser.sortingOrder = 10;

            // Rotating right by minus z about the back axis is the same as rotating by z about
            // forward, so this is the object's local right; a z of 90 gives (0, 1).
            Vector2 RayDirection = (Quaternion.AngleAxis(-transform.rotation.eulerAngles.z, Vector3.back) * Vector2.right);
            _rayOrigin = transform.position;
            // Moving the origin 0.25 units behind the pivot lets the cast start inside this
            // object's own collider; UpdateLaserEndPoint skips that zero-distance hit.
            _rayOrigin -= RayDirection * 0.25f;
            _ray = new Ray2D(_rayOrigin, RayDirection);
            _damageTargetMask = LayerMask.GetMask(new string[] { "Hero", "Monster", "Bullet" });
            _allHitsMask = Layers.HARD_SURFACES_MASK | _damageTargetMask;

            LayerMask endPointMask = LayerMask.GetMask(new string[] { "Default" });
            // Both masks are Default here, so the first solid Default collider fixes the end used
            // to place the receiver, whether or not power is on.
            UpdateLaserEndPoint(endPointMask, endPointMask);

            _laser.enabled = _powered.HasPower;

            _laser.colorGradient = _colors[_color];

            // Backs the receiver off the endpoint by half this sprite's size along the beam; for
            // direction (1, 0) and size (2, 1) the offset is (-1, 0).
            _laserReceiver.transform.position = _rayEnd + Vector2.Scale(-_ray.direction, GetComponent<SpriteRenderer>().bounds.size) * 0.5f;
            // The receiver sprite is mirrored opposite to the emitter sprite on both axes.
            _laserReceiver.GetComponent<SpriteRenderer>().flipX = !_laser.gameObject.GetComponent<SpriteRenderer>().flipX;
            _laserReceiver.GetComponent<SpriteRenderer>().flipY = !_laser.gameObject.GetComponent<SpriteRenderer>().flipY;
        }

        private void Update()
        {
            if (!_powered.HasPower)
                return;

            if (!_laser.enabled)
                return;

            // Targets are in the hit mask but not in the endpoint mask, so the beam passes through
            // them and stops only at a hard surface.
            UpdateLaserEndPoint(_allHitsMask, Layers.HARD_SURFACES_MASK);

            _damageTick -= Time.deltaTime;
            // CheckDamage resets the timer only when it hits a target, so with nothing in the beam
            // the check repeats every frame and a newcomer is hit at once.
            if (_damageTick <= 0.0f)
            {
                CheckDamage();
            }
        }

        private void UpdateLaserEndPoint(LayerMask hitsMask, LayerMask endpointMask)
        {
            // Casts out to 200 units; the loop below takes the first qualifying hit in buffer
            // order as the beam's end.
            int Hits = Physics2D.RaycastNonAlloc(_ray.origin, _ray.direction, _hits, 200, hitsMask);
            _laser.SetPosition(0, _rayOrigin);
            _hitsCount = Mathf.Min(Hits, _hits.Length);
            bool hitFound = false;
            for (int i = 0; i < _hitsCount; i++)
            {
                RaycastHit2D Hit = _hits[i];
                if (Hit.collider == null)
                    continue;
                // skip the parent game object of this laser
                if (Hit.fraction < Mathf.Epsilon && Hit.collider.gameObject == gameObject)
                    continue;
                if (Hit.collider.isTrigger)
                    continue;
                // Shifts 1 by the collider's layer number to test that layer against the mask
                // bits.
                if (((1 << Hit.collider.gameObject.layer) & endpointMask) != 0)
                {
                    _rayEnd = Hit.point;
                    _endpointIdx = i;
                    hitFound = true;
                    break;
                }
            }
            if (!hitFound)
            {                                       // if the laser doesn't hit anything far enough for the camera to pickup, draw it anyway so the player sees something
                // Every kept hit stays eligible for damage, and the beam is drawn 30 units out
                // even though the cast reaches 200.
                _endpointIdx = _hitsCount;
                Vector3 FarAwayPoint = _ray.GetPoint(30);
                _rayEnd = new Vector2(FarAwayPoint.x, FarAwayPoint.y);
            }

            _laser.SetPosition(1, new Vector3(_rayEnd.x, _rayEnd.y, 0.0f));
        }

        private void CheckDamage()
        {
            if (!_laser.enabled)
                return;

            // A rate near zero turns damage off entirely.
            if (_damageRate < Mathf.Epsilon)
                return;

            // process hits in order, stopping if the laser reaches the impact point (thus doesn't actually hit anything more after)
            for (int i = 0; i < _endpointIdx; i++)
            {
                RaycastHit2D Hit = _hits[i];
                if (Hit.collider == null)
                    continue;
                if (Hit.collider.isTrigger)
                    continue;
                // Skips hits at the ray origin, which includes this object's own collider.
                if (Hit.fraction < Mathf.Epsilon)
                    continue;
                if ((_damageTargetMask & (1 << Hit.collider.gameObject.layer)) != 0)
                {
                    // Every target before the endpoint is hit in the same tick. The message goes
                    // to the collider's object and is dropped quietly if nothing there handles
                    // TakeDamage.
                    Hit.collider.SendMessage("TakeDamage", new DamageEventData { damageAmount = _damage, sourcePosition = Hit.point, damageType = DamageType.Laser }, SendMessageOptions.DontRequireReceiver);
                    _damageTick = _damageRate;
                }
            }
        }

        // Events

        private void PowerApplied(GameObject actor, GameObject source, string trigger)
        {
            _laser.enabled = true;
            // Zeroed so the first Update after power returns deals damage immediately.
            _damageTick = 0.0f;
        }

        private void PowerRemoved(GameObject actor, GameObject source, string trigger)
        {
            _laser.enabled = false;
        }

        /// <summary>
        /// The field names are the JSON keys, so renaming one leaves that value unread in older
        /// saves.
        /// </summary>
        [Serializable]
        private class SavedData
        {
            public float D; // damage
            public float R; // damage rate
            public float T; // damage tick
            public LaserColor C; // color
        }

        // ISavedComponent

        public int SaveVersion => 1;

        public string Save()
        {
            return JsonUtility.ToJson(new SavedData
            {
                D = _damage,
                R = _damageRate,
                T = _damageTick,
                C = _color
            });
        }

        /// <summary>
        /// The version argument is not used, and fields missing from the JSON come back as
        /// defaults. A restored _color reaches the beam only through the gradient lookup in Start.
        /// </summary>
        public void Restore(int version, string data)
        {
            SavedData Saved = JsonUtility.FromJson<SavedData>(data);

            _damage = Saved.D;
            _damageRate = Saved.R;
            _damageTick = Saved.T;
            _color = Saved.C;
        }

        public void PostRestore()
        {

        }
    }
}
