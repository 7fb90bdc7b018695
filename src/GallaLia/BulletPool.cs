/*
 * Keeps reusable bullet and hit-effect instances in per-name stacks so that firing does not
 * instantiate objects at runtime. InitBulletPool and InitHitPool fill the stacks with inactive
 * copies under one shared container object. GetBullet and GetHit pop instances off, and
 * ReturnBullet and ReturnHit push them back after resetting motion and position. Pools never grow
 * on demand: an empty stack makes the getters log an error and return null. Reset destroys every
 * pooled instance and the container, so the Init methods must run again before any Get call
 * succeeds.
 */
using GallaLia.Core;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;

namespace GallaLia
{
    public class BulletPool
    {
        /// <summary>
        /// Holds one prefab per bullet name so ReturnBullet can copy its tunable values back onto a
        /// reused bullet. Reset does not clear this dictionary, so registrations survive it.
        /// </summary>
        private readonly Dictionary<string, BulletBehavior> _prefabs = new Dictionary<string, BulletBehavior>();
        /// <summary>
        /// Holds the idle bullets for each name. A bullet handed out by GetBullet is not in its
        /// stack until ReturnBullet pushes it back.
        /// </summary>
        private readonly Dictionary<string, Stack<BulletBehavior>> _bulletPools = new Dictionary<string, Stack<BulletBehavior>>();
        private readonly Dictionary<string, Stack<BulletHitBehavior>> _bulletHits = new Dictionary<string, Stack<BulletHitBehavior>>();

        /// <summary>
        /// Created lazily by whichever Init method runs first, and shared by both bullets and hits.
        /// </summary>
        private Transform _bulletContainer;

        public void Reset()
        {
            // This loop reaches only instances still sitting in the stacks, so it destroys idle
            // bullets only.
            foreach (string bulletName in _bulletPools.Keys)
            {
                var bulletPool = _bulletPools[bulletName];
                while (bulletPool.Count > 0)
                {
                    GameObject.Destroy(bulletPool.Pop().gameObject);
                }
            }
            // The dictionary is cleared after the loop so it is not modified while its keys are
            // being enumerated.
            _bulletPools.Clear();

            foreach (string hitName in _bulletHits.Keys)
            {
                var hitPool = _bulletHits[hitName];
                while (hitPool.Count > 0)
                {
                    GameObject.Destroy(hitPool.Pop().gameObject);
                }
            }
            _bulletHits.Clear();

            if (_bulletContainer != null)
            {
                // Destroying the container also destroys any children still parented under it.
                GameObject.Destroy(_bulletContainer.gameObject);
                _bulletContainer = null;
            }
        }

        /// <summary>
        /// Instantiates count inactive copies of prefab and pushes them onto the stack for
        /// prefab.BulletName, creating that stack on first use. A second call for the same name
        /// adds to the existing stack. For example, count 3 and then count 2 leaves 5 instances,
        /// named "X 0" to "X 2" and then "X 0" and "X 1" again, where X is the bullet name.
        /// </summary>
        public void InitBulletPool(Transform container, BulletBehavior prefab, int count)
        {
            if (_bulletContainer == null)
            {
                _bulletContainer = new GameObject("Bullet Container").transform;
                _bulletContainer.SetParent(container);
            }

            // The first prefab registered for a name is the one kept. Later prefabs with the same
            // BulletName are still instantiated but are not recorded here.
            if (!_prefabs.ContainsKey(prefab.BulletName))
            {
                _prefabs.Add(prefab.BulletName, prefab);
            }

            Stack<BulletBehavior> bulletStack;
            if (!_bulletPools.TryGetValue(prefab.BulletName, out bulletStack))
            {
                // count only sets the initial capacity; the stack can hold more than that.
                bulletStack = new Stack<BulletBehavior>(count);
                _bulletPools.Add(prefab.BulletName, bulletStack);
            }

            string bulletName = prefab.BulletName;
            for (int i = 0; i < count; i++)
            {
                BulletBehavior bullet = GameObject.Instantiate(prefab, _bulletContainer);
                bullet.name = bulletName + " " + i;
                bullet.transform.position = Vector3.zero;
                // Instances are stored inactive, and GetBullet activates them on the way out.
                bullet.gameObject.SetActive(false);
                // The stack is last-in first-out, so the most recently created or returned bullet
                // is the next one handed out.
                bulletStack.Push(bullet);
            }
        }

        /// <summary>
        /// Creates a pool for a given hit type if it doesn't already exist
        /// </summary>
        public void InitHitPool(BulletHitBehavior prefab, int count)
        {
            if (_bulletContainer == null)
            {
                // This branch gives the new container no parent, so it sits at the scene root.
                _bulletContainer = new GameObject("Bullet Container").transform;
            }

            string behaviorName = prefab.BulletHitName;
            Stack<BulletHitBehavior> hitStack;
            if (!_bulletHits.TryGetValue(behaviorName, out hitStack))
            {
                hitStack = new Stack<BulletHitBehavior>(count);
                _bulletHits.Add(behaviorName, hitStack);
            }

            for (int i = 0; i < count; i++)
            {
                BulletHitBehavior hit = GameObject.Instantiate(prefab, _bulletContainer);
                hit.name = behaviorName + " " + i;
                hit.transform.position = Vector3.zero;
                hit.gameObject.SetActive(false);
                hitStack.Push(hit);
            }
        }

        /// <summary>
        /// Gets a bullet of the given name from a dictionary of pooled bullets
        /// </summary>
        public BulletBehavior GetBullet(string bulletName, Vector3 position)
        {
            // Returns null with a logged error in two cases: the name was never passed to
            // InitBulletPool, or every instance for that name is currently out.
            Stack<BulletBehavior> behaviorStack;
            if (_bulletPools.TryGetValue(bulletName, out behaviorStack))
            {
                BulletBehavior behaviorInstance = null;

                if (behaviorStack.Count > 0)
                {
                    behaviorInstance = behaviorStack.Pop();
                } else
                {
                    Debug.LogError("Bullet was null; consider expanding bullet pool");
                    return null;
                }

                behaviorInstance.gameObject.SetActive(true);
                behaviorInstance.transform.position = position;

                // Particles are restarted on each reuse. Clearing the trail removes points
                // recorded during the bullet's earlier flight, so no trail is drawn from where it
                // was before.
                ParticleSystem bulletParticle = behaviorInstance.Particles;
                if (bulletParticle)
                {
                    bulletParticle.Play();
                }

                TrailRenderer bulletTrail = behaviorInstance.Trail;
                if (bulletTrail)
                {
                    bulletTrail.Clear();
                }

                return behaviorInstance;
            }
            else
            {
                Debug.LogErrorFormat("Bullet name {0} not found in bullet pool.", bulletName);
            }

            return null;
        }

        /// <summary>
        /// Returns a bullet to the the pool and resets it to a "starting" state.
        /// </summary>
        public void ReturnBullet(BulletBehavior bullet)
        {
            // Zeroes velocity, moves the bullet to the origin and clears its rotation before it
            // goes back onto the stack.
            bullet.RigidBody.velocity = Vector3.zero;
            bullet.transform.position = Vector3.zero;
            bullet.transform.rotation = Quaternion.identity;

            // reset bullet to prefab values that will "object pool" which might be tweaked externally e.g. for DuelWeapon demo feature
            BulletBehavior prefab;
            // If the bullet's name has no registered prefab, the tunable values keep whatever they
            // were last set to.
            if (_prefabs.TryGetValue(bullet.BulletName, out prefab))
            {
                bullet.BulletLife = prefab.BulletLife;
                bullet.BulletSpeed = prefab.BulletSpeed;
                bullet.MaxDistance = prefab.MaxDistance;
                bullet.ParticleLife = prefab.ParticleLife;
                bullet.ShakeDuration = prefab.ShakeDuration;
                bullet.ShakePower = prefab.ShakePower;
            }

            // The dictionary indexer throws KeyNotFoundException when no pool exists for the name,
            // for example after Reset.
            _bulletPools[bullet.BulletName].Push(bullet);
        }

        #region Hits

        /// <summary>
        /// Gets a hit of the given name from a dictionary of pooled hits
        /// </summary>
        public BulletHitBehavior GetHit(string bhName)
        {
            // Fails in the same two cases as GetBullet. Unlike GetBullet, the popped instance is
            // returned as stored, without being activated or positioned.
            if (_bulletHits.ContainsKey(bhName))
            {
                if (_bulletHits[bhName].Count == 0)
                {
                    Debug.LogError("Bullet hit was null; consider expanding hit pool");
                    return null;
                }
                return _bulletHits[bhName].Pop();
            }
            else
            {
                Debug.LogErrorFormat("Bullet hit {0} not found in bullet pool.", bhName);
            }

            return null;
        }

        /// <summary>
        /// Returns a hit to the the pool and resets transform to zero.
        /// </summary>
        public void ReturnHit(BulletHitBehavior hit)
        {
            hit.RigidBody.velocity = Vector2.zero;
            hit.transform.position = Vector3.zero;
            // Throws KeyNotFoundException if no hit pool exists for the name. The hit is
            // deactivated here, so it waits inactive for the next GetHit.
            _bulletHits[hit.BulletHitName].Push(hit);
            hit.gameObject.SetActive(false);
        }

        #endregion
    }
}
