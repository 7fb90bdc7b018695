/*
 * A static lookup table that maps each listed enemy type to an asset bundle path and the name of
 * the prefab inside it, so an enemy's assets can be found from its type alone.
 */
using System.Collections.Generic;

namespace GallaLia {
	public class EnemyTypeInfo {
		/// <summary>
		/// Bundle path, which types can share: ShieldSquishy and Squishy both use
		/// "enemies/squishy".
		/// </summary>
		public string AssetBundle;
		/// <summary>
		/// Prefab name within AssetBundle; it may differ from the type name, as "Mid-Tier" shows.
		/// </summary>
		public string Prefab;


		/// <summary>
		/// Holds ten entries. Indexing with an unlisted type throws KeyNotFoundException. Readonly
		/// only stops reassigning the field, not changing entries.
		/// </summary>
		public static readonly Dictionary<EnemyType, EnemyTypeInfo> Enemies =
			new Dictionary<EnemyType, EnemyTypeInfo>() {
				{
					EnemyType.MidTier,
					new EnemyTypeInfo {
						AssetBundle = "enemies/mid-tier",
						Prefab = "Mid-Tier"
					}
				},
				{
					EnemyType.Squishy,
					new EnemyTypeInfo {
						AssetBundle = "enemies/squishy",
						Prefab = "Squishy"
					}
				},
				{
					EnemyType.Flyer,
					new EnemyTypeInfo {
						AssetBundle = "enemies/flyer",
						Prefab = "Flyer"
					}
				},
				{
					EnemyType.Heavy,
					new EnemyTypeInfo {
						AssetBundle = "enemies/heavy",
						Prefab = "Heavy"
					}
				},
				{
					EnemyType.ShieldSquishy,
					new EnemyTypeInfo {
						AssetBundle = "enemies/squishy",
						Prefab = "Shield Squishy"
					}
				},
				{
					EnemyType.Spawner,
					new EnemyTypeInfo {
						AssetBundle = "enemies/spawner",
						Prefab = "Spawner"
					}
				},
				{
					EnemyType.Boss1,
					new EnemyTypeInfo {
						AssetBundle = "enemies/boss1",
						Prefab = "Boss1"
					}
				},
				{
					EnemyType.Boss2,
					new EnemyTypeInfo {
						AssetBundle = "enemies/boss2",
						Prefab = "Boss2"
					}
				},
				{
					EnemyType.Boss3,
					new EnemyTypeInfo {
						AssetBundle = "enemies/boss3",
						Prefab = "Boss3"
					}
				},
				{
					EnemyType.Queen,
					new EnemyTypeInfo {
						AssetBundle = "enemies/queen",
						Prefab = "Queen"
					}
				}
			};
	}
}
