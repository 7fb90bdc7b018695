/*
 * Stores a serialized destination level name set in the inspector.
 */
using UnityEngine;

namespace GallaLia {
public class LevelExitDemoHelper: MonoBehaviour {
	[SerializeField]
	private string _demoDestination;
}

} // End namespace
