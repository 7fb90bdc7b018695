/*
 * Field attributes and an inspector-state base class for the serializable dictionary library.
 * DrawKeyAsPropertyAttribute is a bare marker, IDAttribute stores one string set by its
 * constructor, and DrawableDictionary holds a list, references and an expanded flag.
 */
using System;
using UnityEngine;

namespace RotaryHeart.Lib.SerializableDictionary
{
    [AttributeUsage(AttributeTargets.Field)]
    public class DrawKeyAsPropertyAttribute : System.Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class IDAttribute : System.Attribute
    {
        private string _id;
        public string Id { get { return _id; } }

        public IDAttribute(string id)
        {
            _id = id;
        }
    }

    [System.Serializable]
    public class ReorderableList // Forward declaration for Unity builds
    {
    }

    public abstract class DrawableDictionary
    {
        [HideInInspector]
        public ReorderableList reorderableList = null;

        [HideInInspector]
        public RequiredReferences reqReferences;
        
        /// <summary>
        /// Unlike the two fields above, this one is not hidden, so the inspector shows it.
        /// </summary>
        public bool isExpanded = false;
    }
}
