/*
 * Data for an asset that maps each sprite to a replacement animation, meaning a sprite list and a
 * playback speed, held in a serializable dictionary named Dictiontary.
 */
using UnityEngine;
using RotaryHeart.Lib.SerializableDictionary;

namespace GallaLia
{
	[System.Serializable]
	public class SpriteAnimation
	{
		public float AnimationSpeed;
		public Sprite[] Sprites;
	}

	[System.Serializable]
	public class AnimationSubstitutionDictionary : SerializableDictionaryBase<Sprite, SpriteAnimation> { }

	[CreateAssetMenu(fileName = "AnimationSubstitutions", menuName = "Animation Substitutions", order = 1)]
	public class AnimationSubstitutions : ScriptableObject
	{
		[SerializeField]
		public AnimationSubstitutionDictionary Dictiontary;
	}
}
