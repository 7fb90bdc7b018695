/*
 * Keeps one GameManager across scene loads; Awake destroys any later duplicate's GameObject.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
	public static GameManager instance;
	
	protected void Awake ()
	{
		if (instance != null && instance != this)
		{
			Destroy (gameObject);
			return;
		}
		instance = this;
		DontDestroyOnLoad (gameObject);
	}
}
