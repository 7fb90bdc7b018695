/*
 * Static Show and Hide return at once without acting, so startup code can call them from any
 * thread.
 */
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GallaLia.Core
{
    public class LoadingStatus : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI _textField;


        public static void Show(string statusText)
        {
        }

        public static void Hide()
        {
        }
    }
}
