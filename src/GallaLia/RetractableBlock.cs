/*
 * A block that extends or retracts to follow its Powered component, with the Animator carrying out
 * each change. TryExtend and TryRetract only change the power. The power events then call
 * UpdatePowered, which sets the "Extended" animator bool and marks a transition as in progress.
 * The animation callbacks then settle _extended and the collider, and they reverse the animation
 * if the power flipped again partway through. Save stores the extended flag, bridge id and block
 * index, and PostRestore must run after Restore to bring the animator, collider and power back in
 * line.
 */
using FMODUnity;
using UnityEngine;
using System.Collections.Generic;
using GallaLia.Data;

namespace GallaLia
{
	[RequireComponent(typeof(Powered))]
	public class RetractableBlock : MonoBehaviour, ISavedComponent
	{
		[Header("Instance Properties")]
		public string _bridgeId = "";
		public int _blockIndex = -1;

		[Header("Object Hookups")]
		[SerializeField] private Powered _powered;
		[SerializeField] private Animator _anim;
		[SerializeField] private Collider2D _collider;

		[Header("Audio")]
		[SerializeField, EventRef] private string ExtendSoundEvent;
		[SerializeField, EventRef] private string RetractSoundEvent;

		public bool HasPower => _powered.HasPower;
		public string BridgeId { get => _bridgeId; set => _bridgeId = value; }
		public int BlockIndex { get => _blockIndex; set => _blockIndex = value; }
		public bool Extended => _extended;

		private bool _extended;
		private bool _isExtending;
		private ContactFilter2D _contactFilter;

		/// <summary>
		/// All blocks share one static buffer, so each overlap check sees at most the first 16
		/// overlapping colliders.
		/// </summary>
		private static Collider2D[] _overlapColliders = new Collider2D[16];

		/// <summary>
		/// Replaces a field name with its position in SaveKeyLookup, so "_bridgeId" becomes "1",
		/// and leaves unknown names unchanged. Restore maps the index back through the same list,
		/// so reordering that list changes what old saves decode to.
		/// </summary>
		private static string TranslateKey(string key)
		{
			var key_index = SaveKeyLookup.IndexOf(key);
			if (key_index >= 0)
				key = key_index.ToString();
			return key;
		}
		#region Save Serialization
		public int SaveVersion { get => 3; }
		public string Save()
		{
			List<string> save_data = new List<string>(SaveKeyLookup.Count);
			SaveUtils.AddValue(TranslateKey(nameof(_extended)), _extended, ref save_data);
			SaveUtils.AddValue(TranslateKey(nameof(_bridgeId)), _bridgeId, ref save_data);
			SaveUtils.AddValue(TranslateKey(nameof(_blockIndex)), _blockIndex, ref save_data);
			return string.Join(",", save_data);
		}
		public void Restore(int version, string data)
		{
			SaveUtils.ProcessSavedValues(data, (key) => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup),
					(key, value) =>
					{
						switch (key)
						{
							case nameof(_extended):
								SaveUtils.ParseValue(ref _extended, value);
								break;
							case nameof(_bridgeId):
								SaveUtils.ParseValue(ref _bridgeId, value);
								break;
							case nameof(_blockIndex):
								SaveUtils.ParseValue(ref _blockIndex, value);
								break;
						}
					});
		}
		/// <summary>
		/// Applies the restored state straight to the animator and collider without an animation.
		/// UpdatePowered then starts a transition if the saved state differs from the current
		/// power.
		/// </summary>
		public void PostRestore()
		{
			_anim.SetBool("Extended", _extended);
			if(_extended)
				ActivateColliders();

			UpdatePowered();
		}

		private static readonly List<string> SaveKeyLookup = new List<string>(){
			nameof(_extended),
			nameof(_bridgeId),
			nameof(_blockIndex),
		};
		#endregion

		void Awake()
		{
			// Replaces any serialized Animator reference with the Animator on this object.
			_anim = GetComponent<Animator>();
		}

		void Start()
		{
			_powered.PowerApplied.AddListener(PowerApplied);
			_powered.PowerRemoved.AddListener(PowerRemoved);

			_contactFilter.SetLayerMask(LayerMask.GetMask("Hero", "Monster", "Environmental"));

			_isExtending = false;
			_extended = _powered.HasPower;
			_anim.SetBool("Extended", _powered.HasPower);
			_collider.enabled = _extended;

			UpdatePowered();
		}

		public bool TryExtend()
		{
			// A block that is already powered reports success without checking for overlaps.
			if (_powered.HasPower)
				return true;

			// The collider is switched on only for this query and switched off again afterwards.
			// The solid collider returns only when AnimExtendComplete runs.
			_collider.enabled = true;
			int overlaps = _collider.OverlapCollider(_contactFilter, _overlapColliders);
			int hit_count = 0;
			for (int i = 0; i < overlaps; ++i)
			{
				var hit = _overlapColliders[i];
				// Other retractable blocks never block extension. Anything else in the three
				// layers takes 0.5 crushing damage and counts as a blocker.
				var isBlock = hit.GetComponent<RetractableBlock>() != null;
				if (!isBlock)
				{
					++hit_count;
					hit.gameObject.SendMessage("TakeDamage", new DamageEventData{ damageAmount = 0.5f, sourcePosition = transform.position, damageType = DamageType.Crushing }, SendMessageOptions.DontRequireReceiver);
				}
			}

			_collider.enabled = false;

			// A single blocker is enough to refuse extension, but the damage has already been sent
			// by this point.
			if (hit_count == 0)
			{
				_powered.SetHasPower(true);
				return true;
			}

			return false;
		}

		public bool TryRetract()
		{
			if (!_powered.HasPower)
				return true;

			_powered.SetHasPower(false);
			return true;
		}

		void PowerApplied(GameObject actor, GameObject source, string triggerName)
		{
			UpdatePowered();
		}

		void PowerRemoved(GameObject actor, GameObject source, string triggerName)
		{
			UpdatePowered();
		}

		void UpdatePowered()
		{
			// _extended changes only in the animation callbacks, so a mismatch here means the
			// animator still has to move toward the current power state.
			if (_extended != _powered.HasPower)
			{
				// plays anims
				_isExtending = true;
				_anim.SetBool("Extended", _powered.HasPower);
			}
		}

		// Called during animation
		public void AnimExtendComplete()
		{
			// If power dropped during extension, the animator is sent back and _isExtending stays
			// true. The collider stays off, and AnimRetractComplete finishes the reversal.
			if(_isExtending)
			{
				_extended = true;
				if (!_powered.HasPower)
				{
					_anim.SetBool("Extended", false);
				}
				else
				{
					_isExtending = false;
					ActivateColliders();
				}
			}
		}

		public void AnimRetractComplete()
		{
			// This mirrors AnimExtendComplete: power that returns during a retraction re-extends
			// the block, and only a completed retraction turns the collider off.
			if (_isExtending)
			{
				_extended = false;
				if (_powered.HasPower)
				{
					_anim.SetBool("Extended", true);
				}
				else
				{
					_isExtending = false;
					_collider.enabled = false;
				}
			}
		}

		void ActivateColliders()
		{
			_collider.enabled = true;
		}
	}
}
