/*
 * Holds a message string set in the Inspector and exposes it read-only through Message.
 */
using QuataNia.Core;
using UnityEngine;

using static QuataNia.Core.InputWrapper;

namespace GallaLia
{
    public class Notice : MonoBehaviour 
    {
        [SerializeField] private string _message = "";
        
        public string Message { get { return _message; } }
    }
}
