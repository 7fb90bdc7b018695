/*
 * Property attribute for enum fields that can optionally store a string in enumName.
 */
using UnityEngine;

public class EnumFlagsAttribute : PropertyAttribute {
    public EnumFlagsAttribute() { }
    public EnumFlagsAttribute(string name) { this.enumName = name; }
    public string enumName;
}
