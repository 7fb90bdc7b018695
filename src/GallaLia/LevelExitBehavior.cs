/*
 * Runs a powered level exit door. When the player enters its trigger with enough ship parts and
 * power, it shows an exit prompt, and the interactable becomes active for the player. Using the
 * door starts its open animation, freezes the player and clears the prompt. The
 * OnDoorAnimationOpened callback then starts a checkpoint save under a saving overlay, after which
 * the screen fades to black and either loads the chosen destination level or, with an empty
 * destination, wins the game. Inspector settings round-trip through Save and Restore as
 * index-keyed values.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using FMODUnity;
using GallaLia.Data;

namespace GallaLia {

[RequireComponent(typeof(Powered))]
public class LevelExitBehavior: MonoBehaviour, ISavedComponent {

	/*
	 *	Serialized types
	 *
	 */
	[Serializable]
	public class ExitSpec {
		/// <summary>
		/// A destination applies once GameState holds at least this many ship parts.
		/// </summary>
		public int MinShipParts;
		public string DestinationLevel;
	}

	/*
	 *	Instance inspector serialization
	 *
	 */
	[Header("Instance Properties")]
	[SerializeField, Tooltip("Default destination if none of the specific destinations match.")]
	private string _destinationLevel = "";
	[SerializeField]
	private ExitSpec[] _destinations;
	[SerializeField, Tooltip("Sound that plays when the door opens as the player comes into range."), EventRef]
	private string _doorOpenSound;
	[SerializeField, Tooltip("Sound that plays when the door closes as the player walks away."), EventRef]
	private string _doorCloseSound;
	[SerializeField, Tooltip("Sound that plays when the player uses the door."), EventRef]
	private string _doorUseSound;
	[SerializeField, Tooltip("Minimum number of ship parts to open the exit.")]
	private int _minimumScore;
	[SerializeField]
	private bool _startOpen;

	/*
	 *	Precalculated values based on instance properties
	 *
	 */
	public string DestinationLevel {
		// Chooses the entry with the highest MinShipParts not above the current count; ties keep
		// the earlier entry because the comparison is strict. With thresholds 0 'A', 5 'B', 10 'C'
		// and 7 parts, the result is 'B'. If no entry qualifies, the default _destinationLevel is
		// returned. Negative thresholds never qualify, because they cannot beat the starting -1.
		get {
			if (_destinations.Length > 0) {
				int currentParts = GameState.instance.ShipParts;
				int currentBestFit = -1;
				string currentBestLevel = "";
				for (int i = 0; i < _destinations.Length; i++) {
					int requiredParts = _destinations[i].MinShipParts;
					if (_destinations[i].MinShipParts <= currentParts && requiredParts > currentBestFit) {
						currentBestLevel = _destinations[i].DestinationLevel;
						currentBestFit = _destinations[i].MinShipParts;
					}
				}
				if (currentBestFit > -1) {
					return currentBestLevel;
				}
			}
			// An empty result sends the exit down the victory path instead of a level load.
			return _destinationLevel;
		}
	}

	
	/// <summary>
	/// Set once the player uses the door, so the enter trigger stops showing the prompt again.
	/// </summary>
	private bool _triggered = false;
	private Animator _animator;
	/// <summary>
	/// True from the start of the checkpoint save until its completion callback; FinishExiting
	/// waits on it.
	/// </summary>
	private bool _isSaving;
	private bool _isActorAvailable;
	private Interactable _interactable;
	private Powered _powered;
	/// <summary>
	/// Unscaled time when saving began, used to keep the saving overlay up for at least two
	/// seconds.
	/// </summary>
	private float _saveStartTime;

	// Use this for initialization
	public void Start() {
		_triggered = false;

		_interactable = GetComponent<Interactable>();
		_powered = GetComponent<Powered>();
		// The interactable's activate and deactivate events track whether the player is at the
		// door; only Player-tagged actors are handled.
		_interactable.activate.AddListener(ActivateForActor);
		_interactable.deactivate.AddListener(DeactivateForActor);
		// Registers Act as the only interaction, on the center direction.
		_interactable.AddInteraction(Interactable.InteractionDirection.Center, Act);
		_interactable.ShowOnSingleOption = false;

		_animator = GetComponent<Animator>();
		// The door starts closed unless _startOpen jumps the animator straight to the OpenIdle
		// state.
		_animator.SetBool("Open", false);

		if (_startOpen) {
			_animator.Play("OpenIdle");
		}
	}

	public void SetDestination(string destinationLevel) {
		_destinationLevel = destinationLevel;
	}

	private bool MeetsExitConditions() {
		return GameState.instance.ShipParts >= _minimumScore;
	}

	private void ActivateForActor(GameObject actor) {
		if (actor.CompareTag("Player")) {
			_isActorAvailable = true;
			// The interaction becomes available only while both the ship-part minimum and power
			// are met; otherwise the player can stand at the door without it activating.
			if (MeetsExitConditions() && _isActorAvailable && _powered.HasPower) {
				_interactable.BecomeActive(GameplayManager.instance.Player.gameObject);
			}
		}
	}

	private void DeactivateForActor(GameObject actor) {
		if (actor.CompareTag("Player")) {
			_isActorAvailable = false;
			_interactable.BecomeInactive(actor);
		}
	}

	/// <summary>
	/// Unpowered doors ignore use. Otherwise the door opens and the player is frozen, with movement
	/// restricted until TransitionScene lifts it. The prompt matching the current destination, exit
	/// or victory, is removed.
	/// </summary>
	private void Act(GameObject actor, Interactable.InteractionDirection dir) {
		if (!_powered.HasPower) {
			return;
		}
		_triggered = true;
		if (!String.IsNullOrEmpty(_doorOpenSound)) {
			AudioManager.PlaySFX(_doorOpenSound, 1f);
		}
		_animator.SetBool("Open", true);
		GameplayManager.instance.Player.FreezeInPlace();
		GameplayManager.instance.Player.RestrictMovement = true;
		if (!string.IsNullOrEmpty(DestinationLevel)) {
			string dialog = "ui/levelexit";
			GameplayManager.instance.UI.RemoveStatusMessage(dialog);
		} else {
			GameplayManager.instance.UI.RemoveStatusMessage("ui/victory");
		}
	}

	/// <summary>
	/// Plays the use sound, then after the end of the frame starts a checkpoint save under the
	/// saving overlay. It then hands off to OnExitAnimationComplete without waiting for the save to
	/// finish.
	/// </summary>
	private System.Collections.IEnumerator RunTransitionToLevel () {
		if (!String.IsNullOrEmpty(_doorUseSound)) {
			AudioManager.PlaySFX(_doorUseSound, 1f);
		}
		// Wait for end of frame before saving
		yield return new WaitForEndOfFrame();
		// The time is taken before the save starts, so the overlay minimum includes the save's own
		// duration.
		_saveStartTime = Time.unscaledTime;
		GameplayManager.instance.UI.ShowSavingOverlay();
		_isSaving = true;
		// The callback clears _isSaving; until it runs, FinishExiting holds back the fade.
		SaveGameManager.Instance.SaveGame("checkpoint", () => {
			_isSaving = false;
		});

		OnExitAnimationComplete();
	}

	// Called by Animation
	public void OnDoorAnimationOpened() {
		StartCoroutine(RunTransitionToLevel());
	}
	// Called by Animation
	public void OnExitAnimationComplete() {
		StartCoroutine(FinishExiting());
	}

	private System.Collections.IEnumerator FinishExiting() {
		// Waits for the save, then pads the overlay to two seconds: a save taking 0.5 s adds a 1.5
		// s wait, and one taking 3 s adds none.
		yield return new WaitUntil(() => !_isSaving);
		float saveLength = Time.unscaledTime - _saveStartTime;
		if (saveLength < 2f) {
			yield return new WaitForSeconds(2f - saveLength);
		}
		GameplayManager.instance.UI.HideSavingOverlay();
		// TransitionScene is handed to FadeToBlack, and it performs the actual level change or
		// win.
		GameplayManager.instance.UI.FadeToBlack(TransitionScene);
	}

	/*
	*	Action Handler
	*/
	private void OnTriggerEnter2D(Collider2D otherCollider) {
		if (!otherCollider.CompareTag("Player")) { return; }
		if (_triggered) { return; }
		// Prompts show only before the door has been used and only when ship parts and power
		// suffice. The exit prompt gets the destination's key, 'ui/level_' followed by the level
		// name.
		if (MeetsExitConditions() && _powered.HasPower) {
			string destination = DestinationLevel;
			if (!string.IsNullOrEmpty(destination)) {
				string[] stringParams = new string[] { "ui/level_" + destination };
				GameplayManager.instance.UI.ShowStatusDialog("ui/levelexit", stringParams);
			} else {
				GameplayManager.instance.UI.ShowStatusDialog("ui/victory");
			}
		}
	}

	private void OnTriggerExit2D(Collider2D otherCollider) {
		if (!otherCollider.CompareTag("Player")) { return; }
		// Removes the prompt and plays the close sound only under the same conditions that showed
		// the prompt, so an exit that was never eligible stays silent.
		if (MeetsExitConditions() && _powered.HasPower) {
			if (!string.IsNullOrEmpty(DestinationLevel)) {
				string dialog = "ui/levelexit";
				GameplayManager.instance.UI.RemoveStatusMessage(dialog);
			} else {
				GameplayManager.instance.UI.RemoveStatusMessage("ui/victory");
			}
			if (!String.IsNullOrEmpty(_doorCloseSound)) {
                AudioManager.PlaySFX(_doorCloseSound, 1f);
			} 
			// Deactivates the interaction only while the interactable still reports the player at
			// the door.
			if (_isActorAvailable) {
				_interactable.BecomeInactive(GameplayManager.instance.Player.gameObject);
			}
		}
	}

	/// <summary>
	/// Lifts the movement restriction and stores the gameplay state before leaving.
	/// DestinationLevel is read again here, so a ship-part change since the prompt can alter the
	/// target. With a destination, the current level is recorded as the source for the next one
	/// before loading.
	/// </summary>
	private void TransitionScene () {
		GameplayManager.instance.Player.RestrictMovement = false;
		GameplayManager.instance.UpdateSavedState();
		string destination = DestinationLevel;
		if (!string.IsNullOrEmpty(destination)) {
			GameState.instance.LevelSource = SceneManager.instance.CurrentLevel;
			GameplayManager.instance.BeginLevelTransition();
			SceneManager.instance.LoadAndStartGameLevel(destination);
		} else {
			GameplayManager.instance.Win();
		}
	}

	public void InitAsPlayerStartLocation () {
		ContextualAnimationManager.instance.ActivateAnimation(ContextualAnimationType.ENTER_VIA_DOOR);
	}

	/*
	 *	Save and Load
	 *
	 */
	private static readonly List<string> SaveKeyLookup = new List<string> {
		"_destinationLevel",
		"_destinations",
		"_doorOpenSound",
		"_doorCloseSound",
		"_doorUseSound",
		"_minimumScore",
		"_startOpen"
	};

	/// <summary>
	/// Shortens known field names to their position in SaveKeyLookup, so '_minimumScore' is written
	/// as '5'; names absent from the list are written unchanged. Restore maps keys back through the
	/// same list, so its entries must keep their order for existing saves to load.
	/// </summary>
	private static string TranslateKey(string key) {
		int index = SaveKeyLookup.IndexOf(key);
		if (index >= 0) {
			key = index.ToString();
		}
		return key;
	}

	public int SaveVersion {
		get { return 1; }
	}

	/// <summary>
	/// Each ExitSpec becomes its own JSON string, and the array is encoded as one value;
	/// UnpackDestinations reverses this and replaces the whole array.
	/// </summary>
	private string PackDestinations() {
		string[] packages = new string[_destinations.Length];
		for (int i = 0; i < _destinations.Length; i++) {
			packages[i] = JsonUtility.ToJson(_destinations[i]);
		}
		return SaveUtils.EncodeValue(packages);
	}

	private void UnpackDestinations(string specString) {
		string[] packages = null;
		SaveUtils.ParseValue(ref packages, specString);
		_destinations = new ExitSpec[packages.Length];
		for (int i = 0; i < packages.Length; i++) {
			_destinations[i] = JsonUtility.FromJson<ExitSpec>(packages[i]);
		}
	}

	public string Save() {
		// Values are appended in a fixed order and joined with commas into one string.
		var savedData = new List<string>(SaveKeyLookup.Count);
		SaveUtils.AddValue(TranslateKey("_destinationLevel"), _destinationLevel, ref savedData);
		string packData = PackDestinations();
		SaveUtils.AddValue(TranslateKey("_destinations"), packData, ref savedData);
		SaveUtils.AddValue(TranslateKey("_doorOpenSound"), _doorOpenSound, ref savedData);
		SaveUtils.AddValue(TranslateKey("_doorCloseSound"), _doorCloseSound, ref savedData);
		SaveUtils.AddValue(TranslateKey("_doorUseSound"), _doorUseSound, ref savedData);
		SaveUtils.AddValue(TranslateKey("_minimumScore"), _minimumScore, ref savedData);
		SaveUtils.AddValue(TranslateKey("_startOpen"), _startOpen, ref savedData);
		return string.Join(",", savedData);
	}

	public void Restore(int version, string data) {
		// Keys are translated back to field names before the switch; unrecognised keys fall
		// through without effect.
		SaveUtils.ProcessSavedValues(data, key => SaveUtils.ListIndexKeyLookup(key, SaveKeyLookup), (key, value) => {
			switch (key) {
				case "_destinationLevel":
					SaveUtils.ParseValue(ref _destinationLevel, value);
					break;
				case "_destinations":
					string packData = "";
					SaveUtils.ParseValue(ref packData, value);
					UnpackDestinations(packData);
					break;
				case "_doorOpenSound":
					SaveUtils.ParseValue(ref _doorOpenSound, value);
					break;
				case "_doorCloseSound":
					SaveUtils.ParseValue(ref _doorCloseSound, value);
					break;
				case "_doorUseSound":
					SaveUtils.ParseValue(ref _doorUseSound, value);
					break;
				case "_minimumScore":
					SaveUtils.ParseValue(ref _minimumScore, value);
					break;
				case "_startOpen":
					SaveUtils.ParseValue(ref _startOpen, value);
					break;
			}
		});
	}

	public void PostRestore() {
	}
}

} // End namespace
