/*
 * Reveals a TextMeshPro label one character at a time. Start hides all characters and runs a
 * coroutine that waits until the app is ready and the common asset bundles report loaded, waits
 * one more frame, then shows one more character per delay in real time.
 */
using GallaLia.Core;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;

[Preserve, RequireComponent(typeof(TextMeshProUGUI))]
public class Typewriter : MonoBehaviour
{
    [SerializeField, Tooltip("Delay between characters")]
    private float _waitForSeconds = 0.125f;

    private TextMeshProUGUI _txtField;

    private void Start()
    {
        _txtField = GetComponent<TextMeshProUGUI>();
        _txtField.maxVisibleCharacters = 0;

        StartCoroutine(PlayText());
    }

    private IEnumerator PlayText()
    {
        yield return new WaitUntil(() => { return AppManager.IsReady; });
        yield return new WaitUntil(AssetBundleManager.Instance.EnsureCommonAssetBundles);

        yield return null;

        for (int i = 1; i <= _txtField.text.Length; i++)
        {
            _txtField.maxVisibleCharacters = i;
            yield return new WaitForSecondsRealtime(_waitForSeconds);
        }
    }
}
