using UnityEngine;

public class GameManager : MonoBehaviour
{
	public static GameManager instance;
	
	protected void Awake ()
	{
		instance = this;
		DontDestroyOnLoad (gameObject);
	}
}
