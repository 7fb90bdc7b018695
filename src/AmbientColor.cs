/*
 * Forces the scene's ambient light to AmbientLight every frame, and resets it to DefaultLightColor
 * when the component is disabled.
 */
using UnityEngine;

public class AmbientColor : MonoBehaviour
{
    public Color AmbientLight;
    public Color DefaultLightColor = Color.white;
	
	// Update is called once per frame
	void Update () {
		RenderSettings.ambientLight = AmbientLight;
	}

    void OnDisable()
    {
        RenderSettings.ambientLight = DefaultLightColor;
    }
}
