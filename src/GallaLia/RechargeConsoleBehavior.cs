/*
 * Turns a powered, interactable console into a refill station for the player. When the player
 * comes into range of a powered console it becomes active. Using its center interaction restores
 * health, jetpack fuel, grenades and the ammo of every gun in GameState, then resets the heat or
 * bullet display of the current gun on the HUD.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
	[RequireComponent(typeof(Powered))]
	[RequireComponent(typeof(Interactable))]
	public class RechargeConsoleBehavior : MonoBehaviour
	{
		/// <summary>
		/// Set only by the activate and deactivate callbacks. Refill does nothing while it is
		/// false.
		/// </summary>
		private bool inRange = false;
		private Interactable interactable;
		private GameState gameState;

		[FMODUnity.EventRef]
		public string pressSoundEvent;

        private Powered _powered;

		void Awake()
        {
            gameState = GameState.instance;
            interactable = GetComponent<Interactable>();
            interactable.activate.AddListener(ActivateForActor);
            interactable.deactivate.AddListener(DeactivateForActor);
            interactable.AddInteraction(Interactable.InteractionDirection.Center, Refill);
            interactable.ShowOnSingleOption = false;
            _powered = GetComponent<Powered>();
		}

		private void ActivateForActor(GameObject actor)
		{
            if(_powered.HasPower && actor.CompareTag("Player"))
            {
                inRange = true;
                interactable.BecomeActive(GameplayManager.instance.Player.gameObject);
            }
		}

		private void DeactivateForActor(GameObject actor)
		{
            // Only the tag is checked here, not power, so the console still deactivates when the
            // player leaves after power is lost.
            if (actor.CompareTag("Player"))
            {
                inRange = false;
                interactable.BecomeInactive(GameplayManager.instance.Player.gameObject);
            }
		}

		private void Refill(GameObject actor, Interactable.InteractionDirection dir)
		{
            if (!inRange || !_powered.HasPower)
                return;
            if (inRange && _powered.HasPower && actor.CompareTag("Player"))
			{
                AudioManager.PlaySFX(pressSoundEvent, gameObject);

                Player player = actor.GetComponent<Player>();

                ResetPlayerVariables(player);
				ResetHud(player);
			}
		}

		void ResetPlayerVariables(Player player)
		{
            GameplayManager w = GameplayManager.instance;
			w.AddHealth(gameState.maxHealth);
            w.AddJetpackFuel(gameState.MaxJetpackFuel);
            w.AddGrenades(gameState.MaxGrenades);

			var wepDictCopy = GameState.instance.guns;

			foreach (KeyValuePair<string, int> entry in wepDictCopy)
			{
                player.SetMaxAmmoOfGun(entry.Key);
			}
		}

		void ResetHud(Player player)
		{
            Hud hud = GameplayManager.instance.UI.Hud;

			// Heat-based guns are cooled to zero and their overheated display cleared. Other guns
			// show full ammo on the HUD.
			if(player.CurrentGun.UseHeat)
			{
				hud.SetWeaponOverheated(false);
				player.CurrentGun.CurrentHeat = 0.0f;
			}
			else
			{
				hud.Bullets = player.CurrentGun.MaxAmmo;
			}
		}

	}
}
