/*
 * Holds one serializable line of dialog with its speaker.
 */
using System;
using UnityEngine;

namespace GallaLia
{
    [System.Serializable]
    public class DialogEntry
    {
        public string CharacterName;
        public string DialogBody;
    }
}
