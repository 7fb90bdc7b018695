/*
 * Gives an Enemy an explosive fuse. A player collision, TookDamage or IsHit starts an _explodeTime
 * countdown, and ExplodeWithoutTime cuts it to 0.1 s. When the countdown ends, the box kills its
 * own Enemy, shakes the camera and runs Died, which is also hooked to the Enemy's Died event. Died
 * damages unobstructed objects on LayersToAffect within _damageRadius.
 */
using System.Collections.Generic;
using UnityEngine;


namespace GallaLia
{
	[RequireComponent(typeof(Enemy))]
	public class BoxExplosiveBehavior: MonoBehaviour
	{
		[Header("Instance Properties")]
		[SerializeField]
		float _damageStrength = 20f;

		[SerializeField]
		float _damageRadius = 20f;

		[SerializeField]
		float _fullDamageRadius = 5f;

		[SerializeField]
		float _minDamage = .5f;

		[Header("Statics")]
		[SerializeField]
		LayerMask LayersToAffect = 0;

		[SerializeField]
		float _explodeTime = 3f;

		bool IsTriggered;
		readonly Collider2D[] _colliderBuffer = new Collider2D[ColliderBufferSize];
		private static RaycastHit2D[] _lineTestResults = new RaycastHit2D[8];
		/// <summary>
		/// OverlapCircleNonAlloc fills at most 32 colliders, so any further colliders in range are
		/// not damaged.
		/// </summary>
		private const int ColliderBufferSize = 32;
		float _remainingExplodeTime;
		Animator _anim;
		Enemy _enemy;

		void Start()
		{
			_remainingExplodeTime = _explodeTime;
			_anim = GetComponent<Animator>();
			_enemy = GetComponent<Enemy>();
			_enemy.Died += Died;
		}

		void Update()
		{
			if (IsTriggered)
			{
				TickDown();
			}
		}

		void TickDown()
		{
			// Returns once the countdown has ended, so the blast runs only once even though
			// IsTriggered stays true.
			if (_remainingExplodeTime <= 0)
			{
				return;
			}

			_remainingExplodeTime -= Time.deltaTime;

			if (_remainingExplodeTime <= 0)
			{
				// Adding 1000 to MaxHealth makes the hit exceed any remaining health.
				_enemy.TakeDamage(_enemy.MaxHealth + 1000f, _enemy.MaxHealth + 1000f, transform.position,
					DamageType.Explosion);
				GameplayManager.instance.CameraControl.CameraShake(0.2f, 0.2f);
				Died(_enemy);
			}
		}

		public void IsHit()
		{
			if (IsTriggered)
			{
				return;
			}
			_anim.SetTrigger("Touched");
			IsTriggered = true;
		}

		void OnCollisionEnter2D(Collision2D c)
		{
			if (c.collider.CompareTag("Player"))
			{
				IsHit();
			}
		}

		public void TookDamage()
		{
			IsHit();
		}

		public void ExplodeWithoutTime()
		{
			IsHit();
			_remainingExplodeTime = 0.1f;
		}
		
		public void Died(Enemy deadEnemy)
		{
			_enemy.Died -= Died;
			Vector2 center = GetComponent<Rigidbody2D>().worldCenterOfMass;

			var collidersToCheck = Physics2D.OverlapCircleNonAlloc(center, _damageRadius, _colliderBuffer, LayersToAffect);
			// Keyed by GameObject, so an object with several colliders in range is damaged only
			// once.
			HashSet<int> alreadyDamaged = new HashSet<int>();
			for (int i = 0; i < collidersToCheck; i++)
			{
				var collider = _colliderBuffer[i];
				if (alreadyDamaged.Contains(collider.gameObject.GetInstanceID()))
				{
					continue;
				}

				alreadyDamaged.Add(collider.gameObject.GetInstanceID());
				
				// Only hard surfaces count as cover. Any hit other than this box or the target
				// blocks the damage.
				var linecastNonAlloc = Physics2D.LinecastNonAlloc(center, collider.bounds.center, _lineTestResults, Layers.HARD_SURFACES_MASK);
				bool CheckFailed = false;
				for (int ray = 0; ray < linecastNonAlloc; ray++)
				{
					var raycastHit2D = _lineTestResults[ray];
					if (raycastHit2D.collider.gameObject == this.gameObject || raycastHit2D.collider == collider)
					{
						//when linecasting from the centerOfMass of this rigidbody to an enemy or some other collider hit, 
						//don't count self or the collider being hit as an obstruction to damage
						continue;
					}
					CheckFailed = true;
					break;
				}

				if (CheckFailed) continue;
				
				var damageRatio = 1f;

				

				// Measured center of mass to center of mass, so each affected object needs a
				// Rigidbody2D.
				var delta = collider.GetComponent<Rigidbody2D>().worldCenterOfMass - center;
				var distance = delta.magnitude;
				if(distance > _fullDamageRadius && _damageRadius > _fullDamageRadius)
                {
					// this makes explosions lethal (or more damaging) near the source: damage falls off by square of distance
                    // note: damage at edge of full damage radius is same as damage at zero distance
					damageRatio = 1f-(distance - _fullDamageRadius) / (_damageRadius - _fullDamageRadius);
					damageRatio *= damageRatio;
                }
				// Take the defaults (strength 20, radius 20, full-damage radius 5, minimum 0.5).
				// At 12.5 units the ratio is 1 − 7.5/15 = 0.5, which squares to 0.25, so damage is
				// 0.5 + 19.5 × 0.25 ≈ 5.4. At 20 units, damage is 0.5.
				var damage = _minDamage + (_damageStrength - _minDamage) * damageRatio;
				DamageEventData deed = new DamageEventData
				{
					damageAmount = damage,
					sourcePosition = transform.position,
					damageType = DamageType.Explosion,
				};
				// Both messages carry the same data, so a receiver handling either name takes the
				// damage.
				collider.gameObject.SendMessage("TakeDamage", deed, SendMessageOptions.DontRequireReceiver);
				collider.gameObject.SendMessage("TakeEnvironmentDamage", deed, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
}
