/*
 * Passes a flash colour and amount to the renderer as _FlashColor and _FlashAmount through a
 * MaterialPropertyBlock, so the shader can tint this renderer without copying its material. Start
 * writes the initial values. SetFlashAmount and SetFlashColor write a new value immediately.
 * Update watches the public fields, for example when an animation changes them, and writes only
 * when they differ from the last values it recorded.
 */
using UnityEngine;

[RequireComponent(typeof(Renderer))]
public class Flasher : MonoBehaviour
{
    public Color FlashColor;
    [Range(0f, 1f)]
    public float FlashAmount;
    Renderer _renderer;
    MaterialPropertyBlock _matProps;
    Color _lastFlashColor;
    float _lastFlashAmount;

    // Use this for initialization
    void Awake () {
        _renderer = GetComponent<Renderer>();
        _matProps = new MaterialPropertyBlock();
    }

    void Start()
    {
        _lastFlashColor = FlashColor;
        _lastFlashAmount = FlashAmount;
        // Reading the current block first keeps any other properties already set on this renderer
        // when the block is written back.
        _renderer.GetPropertyBlock(_matProps);
        _matProps.SetColor("_FlashColor", FlashColor);
        _matProps.SetFloat("_FlashAmount", FlashAmount);
        _renderer.SetPropertyBlock(_matProps);
    }

    public void SetFlashAmount(float amount)
    {
        FlashAmount = amount;
        _renderer.GetPropertyBlock(_matProps);
        _matProps.SetColor("_FlashColor", FlashColor);
        _matProps.SetFloat("_FlashAmount", FlashAmount);
        _renderer.SetPropertyBlock(_matProps);
    }

    public void SetFlashColor(Color color)
    {
        FlashColor = color;
        _renderer.GetPropertyBlock(_matProps);
        _matProps.SetColor("_FlashColor", FlashColor);
        _matProps.SetFloat("_FlashAmount", FlashAmount);
        _renderer.SetPropertyBlock(_matProps);
    }
	
	// Update is called once per frame
	void Update ()
	{
        // Any float change triggers a write. For example, FlashAmount animated from 0 to 0.5
        // differs from _lastFlashAmount 0, so the block is rewritten once and the stored values
        // are updated.
        if( Mathf.Abs(_lastFlashAmount - FlashAmount) > Mathf.Epsilon || _lastFlashColor != FlashColor)
        {
            _lastFlashAmount = FlashAmount;
            _lastFlashColor = FlashColor;
            _renderer.GetPropertyBlock(_matProps);
            _matProps.SetColor("_FlashColor", FlashColor);
            _matProps.SetFloat("_FlashAmount", FlashAmount);
            _renderer.SetPropertyBlock(_matProps);
        }
	}
}
