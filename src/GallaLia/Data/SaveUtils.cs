/*
 * Turns typed setting values into escaped "key=value" text entries and back again. AddValue always
 * appends an entry to a caller's list, while AddChangedValue appends one only when the value
 * differs from a reference value, so a save can hold just the settings that changed.
 * ProcessSavedValues splits a comma-joined string of entries, decodes each one, maps its key
 * through a caller's lookup and passes the key and raw text to a handler, which can restore the
 * typed field with a matching ParseValue overload. Vectors, quaternions and colours are stored as
 * comma-joined floats, and the escaping in EncodeSaveValue keeps those commas from breaking the
 * split between entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GallaLia.Data
{
    public static class SaveUtils
    {
        /// <summary>
        /// "&amp;" is escaped first so that the ampersands added by "&amp;sep;" and "&amp;eq;" are
        /// not escaped a second time; for example, key "a,b" with value "x=1" becomes
        /// "a&amp;sep;b=x&amp;eq;1", which contains exactly one raw "=" and no raw comma.
        /// </summary>
        public static string EncodeSaveValue(string key, string value)
        {
            var eKey = key.Replace("&", "&amp;").Replace(",", "&sep;").Replace("=", "&eq;");
            var eValue = value.Replace("&", "&amp;").Replace(",", "&sep;").Replace("=", "&eq;");
            return $"{eKey}={eValue}";
        }
        
        /// <summary>
        /// Joins elements with ∫, the same character ParseValue(ref string[]) splits on, so an
        /// element that itself contains ∫ comes back as two elements; an empty array gives "".
        /// </summary>
        public static string EncodeValue(string[] value)
        {
            return string.Join("∫", value);
        }
        
        /// <summary>
        /// Invariant culture always writes "." as the decimal mark, so it can't clash with the ","
        /// between components; for example, (1.5, -2) gives "1.5,-2", and EncodeSaveValue later
        /// escapes those commas.
        /// </summary>
        public static string EncodeValue(Vector2 value)
        {
            var valueStr = new string[]
            {
                value.x.ToString(CultureInfo.InvariantCulture),
                value.y.ToString(CultureInfo.InvariantCulture),
            };
            
            return string.Join(",", valueStr);
        }
        
        public static string EncodeValue(Vector3 value)
        {
            var valueStr = new string[]
            {
                value.x.ToString(CultureInfo.InvariantCulture),
                value.y.ToString(CultureInfo.InvariantCulture),
                value.z.ToString(CultureInfo.InvariantCulture),
            };
            
            return string.Join(",", valueStr);
        }
        
        /// <summary>
        /// Components are written in x, y, z, w order, the same order ParseValue(ref Quaternion)
        /// reads them back.
        /// </summary>
        public static string EncodeValue(Quaternion value)
        {
            var valueStr = new string[]
            {
                value.x.ToString(CultureInfo.InvariantCulture),
                value.y.ToString(CultureInfo.InvariantCulture),
                value.z.ToString(CultureInfo.InvariantCulture),
                value.w.ToString(CultureInfo.InvariantCulture),
            };
            
            return string.Join(",", valueStr);
        }

        public static string EncodeValue(Color value)
        {
            var valueStr = new string[]
            {
                value.r.ToString(CultureInfo.InvariantCulture),
                value.g.ToString(CultureInfo.InvariantCulture),
                value.b.ToString(CultureInfo.InvariantCulture),
                value.a.ToString(CultureInfo.InvariantCulture),
            };
            
            return string.Join(",", valueStr);
        }

        /// <summary>
        /// Succeeds only when the entry splits into exactly two parts on "="; output from
        /// EncodeSaveValue always does, because every other "=" is escaped. On failure both outs
        /// are null. "k=" gives key "k" and value "". Unescaping runs in reverse order with
        /// "&amp;amp;" last, so an encoded "&amp;amp;eq;" turns back into the literal text
        /// "&amp;eq;", not "=".
        /// </summary>
        public static bool DecodeSaveValue(string data, out string key, out string value)
        {
            var result = false;
            key = null;
            value = null;
            var sp = data.Split('=');
            if (sp.Length == 2)
            {
                result = true;
                key = sp[0].Replace("&eq;", "=").Replace("&sep;", ",").Replace("&amp;", "&");
                value = sp[1].Replace("&eq;", "=").Replace("&sep;", ",").Replace("&amp;", "&");
            }

            return result;
        }

        
        /// <summary>
        /// Each ParseValue overload writes its result into the caller's field through ref; the
        /// float-based overloads parse with invariant culture to match the encoders.
        /// </summary>
        public static void ParseValue(ref string property, string value)
        {
            property = value;
        }
        
        public static void ParseValue(ref float property, string value)
        {
            property = float.Parse(value, CultureInfo.InvariantCulture);
        }

        public static void ParseValue(ref int property, string value)
        {
            // Throws FormatException on non-numeric text and OverflowException outside the int
            // range; nothing is caught here.
            property = int.Parse(value);
        }

        public static void ParseValue(ref bool property, string value)
        {
            // Accepts "True" or "False" in any letter case, which covers bool.ToString output, and
            // throws on anything else.
            property = bool.Parse(value);
        }

        /// <summary>
        /// An empty string gives a one-element array holding "", not an empty array.
        /// </summary>
        public static void ParseValue(ref string[] property, string value)
        {
            property = value.Split('∫');
        }

        /// <summary>
        /// Expects at least four comma-separated floats once DecodeSaveValue has turned "&amp;sep;"
        /// back into ","; fewer parts throw IndexOutOfRangeException, and fields assigned before
        /// that point keep their new values.
        /// </summary>
        public static void ParseValue(ref Color property, string value)
        {
            var sp = value.Split(',');
            property.r = float.Parse(sp[0], CultureInfo.InvariantCulture);
            property.g = float.Parse(sp[1], CultureInfo.InvariantCulture);
            property.b = float.Parse(sp[2], CultureInfo.InvariantCulture);
            property.a = float.Parse(sp[3], CultureInfo.InvariantCulture);
        }

        public static void ParseValue(ref Quaternion property, string value)
        {
            var sp = value.Split(',');

            property.x = float.Parse(sp[0], CultureInfo.InvariantCulture);
            property.y = float.Parse(sp[1], CultureInfo.InvariantCulture);
            property.z = float.Parse(sp[2], CultureInfo.InvariantCulture);
            property.w = float.Parse(sp[3], CultureInfo.InvariantCulture);
        }

        public static void ParseValue(ref Vector3 property, string value)
        {
            var sp = value.Split(',');
            
            property.x = float.Parse(sp[0], CultureInfo.InvariantCulture);
            property.y = float.Parse(sp[1], CultureInfo.InvariantCulture);
            property.z = float.Parse(sp[2], CultureInfo.InvariantCulture);
        }

        public static void ParseValue(ref Vector2 property, string value)
        {
            var sp = value.Split(',');

            property.x = float.Parse(sp[0], CultureInfo.InvariantCulture);
            property.y = float.Parse(sp[1], CultureInfo.InvariantCulture);
        }
        
        /// <summary>
        /// Enum.Parse is case-sensitive here and accepts a member name, a number, or a flags list
        /// such as "A, B", which is the form ToString writes.
        /// </summary>
        public static void ParseValue<T>(ref T property, string value) where T : Enum
        {
            property = (T) Enum.Parse(typeof(T), value);
        }
        
        /// <summary>
        /// The AddChangedValue overloads append an entry only when value differs from sourceValue,
        /// so unchanged settings leave no entry; this overload compares through Equals on the boxed
        /// enums.
        /// </summary>
        public static void AddChangedValue<TValue> (string key, TValue value, TValue sourceValue, ref List<string> dataList) where TValue : Enum
        {
            if (!sourceValue.Equals(value))
            {
                dataList.Add(EncodeSaveValue(key, value.ToString()));
            }
        }

        public static void AddChangedValue(string key, bool value, bool sourceValue, ref List<string> dataList)
        {
            if (sourceValue != value)
            {
                dataList.Add(EncodeSaveValue(key, value.ToString()));
            }
        }

        public static void AddChangedValue(string key, int value, int sourceValue, ref List<string> dataList)
        {
            if (sourceValue != value)
            {
                dataList.Add(EncodeSaveValue(key, value.ToString()));
            }
        }

        /// <summary>
        /// Mathf.Approximately keeps tiny rounding differences from counting as changes.
        /// </summary>
        public static void AddChangedValue(string key, float value, float sourceValue, ref List<string> dataList)
        {
            if (!Mathf.Approximately(value, sourceValue))
            {
                dataList.Add(EncodeSaveValue(key, value.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Clearing a string to null or "" therefore writes no entry at all.
        /// </summary>
        public static void AddChangedValue(string key, string value, string sourceValue, ref List<string> dataList)
        {
            if (!String.IsNullOrEmpty(value) && value != sourceValue)      // don't count empty values as changed
            {
                dataList.Add(EncodeSaveValue(key, value));
            }
        }

        /// <summary>
        /// The length check catches cases the joined text hides; for example, [] and [""] both join
        /// to "" but have lengths 0 and 1, so an entry is written.
        /// </summary>
        public static void AddChangedValue(string key, string[] value, string[] sourceValue, ref List<string> dataList)
        {
            var valueJoined = String.Join("∫", value);
            var sourceValueJoined = String.Join("∫", sourceValue);
            if (value.Length != sourceValue.Length || valueJoined != sourceValueJoined)
            {
                dataList.Add(EncodeSaveValue(key, valueJoined));
            }
        }

        /// <summary>
        /// Unity's == for Vector2, Vector3 and Quaternion treats values that differ only by a tiny
        /// amount as equal, so very small changes are not recorded.
        /// </summary>
        public static void AddChangedValue(string key, Vector2 value, Vector2 sourceValue, ref List<string> dataList)
        {
            if (value != sourceValue)
            {
                dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
            }
        }

        public static void AddChangedValue(string key, Vector3 value, Vector3 sourceValue, ref List<string> dataList)
        {
            if (value != sourceValue)
            {
                dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
            }
        }

        public static void AddChangedValue(string key, Quaternion value, Quaternion sourceValue, ref List<string> dataList)
        {
            if (value != sourceValue)
            {
                dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
            }
        }

        public static void AddChangedValue(string key, Color value, Color sourceValue, ref List<string> dataList)
        {
            if (value != sourceValue)
            {
                dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
            }
        }
        
        /// <summary>
        /// The AddValue overloads always append, except the non-generic Enum overload, which skips
        /// null, and the string and string[] overloads, which skip empty values.
        /// </summary>
        public static void AddValue<TValue> (string key, TValue value, ref List<string> dataList) where TValue : Enum
        {
            dataList.Add(EncodeSaveValue(key, value.ToString()));
        }
        
        public static void AddValue (string key, Enum value, ref List<string> dataList)
        {
            if (value != null)
            {
                dataList.Add(EncodeSaveValue(key, value.ToString()));
            }
        }

        public static void AddValue(string key, bool value, ref List<string> dataList)
        {
            dataList.Add(EncodeSaveValue(key, value.ToString()));
        }

        public static void AddValue(string key, float value, ref List<string> dataList)
        {
            dataList.Add(EncodeSaveValue(key, value.ToString(CultureInfo.InvariantCulture)));
        }

        public static void AddValue(string key, int value, ref List<string> dataList)
        {
            dataList.Add(EncodeSaveValue(key, value.ToString()));
        }

        public static void AddValue(string key, string value, ref List<string> dataList)
        {
            if (!String.IsNullOrEmpty(value))
            {
                dataList.Add(EncodeSaveValue(key, value));
            }
        }

        public static void AddValue(string key, string[] value, ref List<string> dataList)
        {
            if (value.Length > 0)
            {
                dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
            }
        }

        public static void AddValue(string key, Vector2 value, ref List<string> dataList)
        {
            dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
        }

        public static void AddValue(string key, Vector3 value, ref List<string> dataList)
        {
            dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
        }

        public static void AddValue(string key, Quaternion value, ref List<string> dataList)
        {
            dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
        }

        public static void AddValue(string key, Color value, ref List<string> dataList)
        {
            dataList.Add(EncodeSaveValue(key, EncodeValue(value)));
        }

        /// <summary>
        /// Lets saved keys be numeric indexes into a key table; with table ["a","b","c"], "2" gives
        /// "c", while "3", "-1" or "volume" are returned unchanged. It fits the keyLookup parameter
        /// of ProcessSavedValues through a lambda.
        /// </summary>
        public static string ListIndexKeyLookup(string key, IReadOnlyList<string> keyLookup)
        {
            if (Int32.TryParse(key, out var keyIndex) && keyIndex >= 0 && keyIndex < keyLookup.Count)
            {
                key = keyLookup[keyIndex];
            }

            return key;
        }

        /// <summary>
        /// Splitting on raw commas works because encoded entries carry their commas as "&amp;sep;".
        /// Pieces without exactly one "=", including the single empty piece from "", are skipped
        /// silently. For example, "a=1,b=x&amp;sep;y" calls handler("a","1") and then
        /// handler("b","x,y").
        /// </summary>
        public static void ProcessSavedValues(string data, Func<string, string> keyLookup, Action<string, string>handler)
        {
            var values = data.Split(',');

            foreach (var value in values)
            {
                if (DecodeSaveValue(value, out var key, out var dataValue))
                {
                    key = keyLookup(key);
                    handler(key, dataValue);
                }
            }
        }
    }
}
