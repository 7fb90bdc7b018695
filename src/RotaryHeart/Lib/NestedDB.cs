/*
 * Sample ScriptableObject asset, created through the "Nested DB" asset menu entry, holding three
 * levels of serializable dictionaries. String keys map to Example entries, each entry maps int
 * keys to NestedExample values, and each of those maps QueryTriggerInteraction values to strings.
 * Each dictionary is a concrete non-generic subclass of SerializableDictionaryBase, so Unity can
 * serialize it as a field.
 */
using UnityEngine;
using RotaryHeart.Lib.SerializableDictionary;
using System;

namespace RotaryHeart.Lib
{
    [CreateAssetMenu(fileName = "NestedDB.asset", menuName = "Nested DB")]
    public class NestedDB : ScriptableObject
    {
        /// <summary>
        /// The ID attribute carries the string "id", which matches the name of Example's id field.
        /// </summary>
        [SerializeField]
        [ID("id")]
        public MainDict nested;
    }

    [Serializable]
    public class Example
    {
        public string id;
        public QueryTriggerInteraction enumVal;
        public NestedDict nestedData;
    }

    [Serializable]
    public class NestedExample
    {
        public GameObject prefab;
        public float speed;
        public Color color;
        public Nested2Dict deepNested;
    }

    [Serializable]
    public class MainDict : SerializableDictionaryBase<string, Example>
    {

    }

    [Serializable]
    public class NestedDict : SerializableDictionaryBase<int, NestedExample>
    {

    }

    [Serializable]
    public class Nested2Dict : SerializableDictionaryBase<QueryTriggerInteraction, string>
    {

    }
}
