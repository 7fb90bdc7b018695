using System;
using UnityEngine;
using FMODUnity;

namespace GallaLia {

/**
 *		LockBehavior
 *			Handles the actions that occur when the player interacts with a lock.
 *
 *		Locks:
 *			When the player approaches a Locked Door, the key id of the lock is compared
 *			to the player's key ring. If there is a match, the door is unlocked
 *			(becomes passable).
 *
 */
public class LockBehavior : MonoBehaviour, ISavedComponent {

	[Serializable]
	private class SavedData {
		public int I;
	}

	private const float DENY_DELAY = 0.5f;
	private const float MESSAGE_DELAY = 2f;
	
	[Header("Instance Properties")]
	[SerializeField, Tooltip("The Key ID needed to unlock the door")]
	private int _keyIndex;

	[SerializeField]
	private string _toggleTrigger;

	[SerializeField]
	private string _unlockTrigger;

	[SerializeField]
	private string _lockTrigger;

	[Header("Object Hookups")]
	[SerializeField]
	private DoorBehavior _door = null;

	[Header("Audio")]
	// The sound that plays when the door is opened
	[SerializeField, EventRef]
	private string unlockSoundEvent;	
	// The sound that plays when the door is denied because the player lacks the correct key.
	[SerializeField, EventRef]
	private string deniedSoundEvent;

	public int KeyIndex {
		get { return _keyIndex; }
	}

	private float _lastDenied = 0;
	private bool _isShowingDeniedMessage = false;
	private bool _started = false;

	public int SaveVersion {
		get { return 1; }
	}
	public string Save () {
		SavedData data = new SavedData {
			I = _keyIndex
		};
		return JsonUtility.ToJson(data);
	}
	public void Restore (int version, string data) {
		SavedData unpack = JsonUtility.FromJson<SavedData>(data);
		_keyIndex = unpack.I;
	}
	public void PostRestore () {
	}

	// Use this for initialization
	void Start () {
		if (_toggleTrigger.Length > 0) {
			TriggerSystem.instance.RegisterTriggerHandler(_toggleTrigger, OnTriggerLockToggle);
		}
		if (_lockTrigger.Length > 0) {
			TriggerSystem.instance.RegisterTriggerHandler(_lockTrigger, OnTriggerLock);
		}
		if (_unlockTrigger.Length > 0) {
			TriggerSystem.instance.RegisterTriggerHandler(_unlockTrigger, OnTriggerUnlock);
		}
		_started = true;
	}

	private void OnEnable () {
		if (_started) { Start(); }
	}

	public void SetKeyIndex (int index) {
		_keyIndex = index;
	}

	private void OnDisable() {
		if (_toggleTrigger == null) { return; }
		if (_toggleTrigger.Length > 0) {
			TriggerSystem.instance.RemoveTriggerHandler(_toggleTrigger, OnTriggerLockToggle);
		}
		if (_lockTrigger.Length > 0) {
			TriggerSystem.instance.RemoveTriggerHandler(_lockTrigger, OnTriggerLock);
		}
		if (_unlockTrigger.Length > 0) {
			TriggerSystem.instance.RemoveTriggerHandler(_unlockTrigger, OnTriggerUnlock);
		}
	}

	private void OnTriggerLockToggle (GameObject actor, GameObject source, string triggerName, System.Object data) {
		if (_door.Unlocked) {
			_door.Lock();
		} else {
			_door.Unlock();
		}
	}
	private void OnTriggerLock (GameObject actor, GameObject source, string triggerName, System.Object data) {
		if (_door.Unlocked) {
			_door.Lock();
		}
	}

	private void OnTriggerUnlock (GameObject actor, GameObject source, string triggerName, System.Object data) {
		_door.Unlock();
	}

	/*
	 * Action Handlers
	 */
	private void OnTriggerEnter2D (Collider2D otherCollider) {
		if (!_door.HasPower || _door.Unlocked) { return; }
		if (!otherCollider.CompareTag("Player")) { return; }

		// Do we have the key?
		if (GameplayManager.instance.HasKey(_keyIndex)) {
			// Unlock the door
			GameplayManager.instance.UI.ShowUnlockDoorNotification(_door.gameObject, _keyIndex);
			_door.Unlock();
			AudioManager.PlaySFX(unlockSoundEvent, gameObject);
			GameplayManager.instance.UI.Hud.BlinkKey(_keyIndex);
		} else if ((_lastDenied+DENY_DELAY) < Time.time) {
			AudioManager.PlaySFX(deniedSoundEvent, gameObject);
			_door.UnlockFailed(_keyIndex);
			GameplayManager.instance.UI.ShowLockedDoorNotification(_door.gameObject, _keyIndex);
			if (!_isShowingDeniedMessage) {
				StartCoroutine(ShowLockedMessage());
			}
			_lastDenied = Time.time;
		}

	}

	private System.Collections.IEnumerator ShowLockedMessage () {
		_isShowingDeniedMessage = true;
		GameplayManager.instance.UI.ShowStatusDialog("ui/door_locked");
		yield return new WaitForSeconds(MESSAGE_DELAY);
		while (Time.time - _lastDenied < DENY_DELAY) {
			yield return new WaitForSeconds(Time.time - _lastDenied);
		}
		_isShowingDeniedMessage = false;
		GameplayManager.instance.UI.RemoveStatusMessage("ui/door_locked");
	}
}

} // End namespace
