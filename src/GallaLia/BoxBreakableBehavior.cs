/*
 * Makes an Enemy behave as a breakable box. Damage calls are forwarded to the Enemy, and
 * TookDamage plays the damage animation. Once the Enemy reports dead, Update plays the break
 * animation (small or large variant) and calls Die.
 */
using UnityEngine;

namespace GallaLia
{
	[RequireComponent(typeof(Enemy))]
	public class BoxBreakableBehavior : MonoBehaviour {
		[Header("Instance Parameters")] 
		[SerializeField]
		bool _smallBox = true;

		Enemy _enemy;
		Animator _animator;

		// Use this for initialization
		void Start()
		{
			_enemy = GetComponent<Enemy>();
			_animator = GetComponent<Animator>();

			// The animator reads the level's gravity, so Start requires GameplayManager.instance
			// to exist.
			_animator.SetFloat("Gravity", GameplayManager.instance.Gravity);
		}

		void BreakBox()
		{
			_animator.SetTrigger("Hit");
			_animator.SetBool("SmallBox", _smallBox);
			_enemy.Die ();
		}

		public void TakeDamage(DamageEventData damageInfo)
		{
			_enemy.TakeDamage(damageInfo.damageAmount, damageInfo.sourcePosition, damageInfo.damageType);
		}

		public void TakeDamage(float damage, Vector2 sourcePosition, DamageType damageType)
		{
			_enemy.TakeDamage(damage, sourcePosition, damageType);
		}
		
	    	// Update is called once per frame
		void Update ()
		{
			if (_enemy.IsDead)
			{
				BreakBox();
			}
		}

		public void TookDamage()
		{
			_animator.SetTrigger("Damage");
		}
	}
}
