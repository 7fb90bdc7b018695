/*
 * Extension forms of the SaveUtils helpers (list.AddValue, data.ProcessSavedValues,
 * value.ParseValue), each forwarding to the static SaveUtils method of the same name.
 */
using System;
using System.Collections.Generic;

namespace GallaLia.Data
{
    public static class SaveUtilsExtensions
    {
        public static void AddValue<TValue>(this List<string> dataList, string key, TValue value) where TValue : Enum => SaveUtils.AddValue(key, value, ref dataList);
        public static void AddValue(this List<string> dataList, string key, bool value) => SaveUtils.AddValue(key, value, ref dataList);
        public static void AddValue(this List<string> dataList, string key, float value) => SaveUtils.AddValue(key, value, ref dataList);
        public static void AddValue(this List<string> dataList, string key, int value) => SaveUtils.AddValue(key, value, ref dataList);
        public static void AddValue(this List<string> dataList, string key, string value) => SaveUtils.AddValue(key, value, ref dataList);
        public static void AddValue(this List<string> dataList, string key, string[] value) => SaveUtils.AddValue(key, value, ref dataList);

        public static void ProcessSavedValues(this string data, Func<string, string> keyLookup, Action<string, string> handler) => SaveUtils.ProcessSavedValues(data, keyLookup, handler);

        public static void ParseValue<T>(this string value, ref T property) where T : Enum => SaveUtils.ParseValue(ref property, value);
        public static void ParseValue(this string value, ref bool property) => SaveUtils.ParseValue(ref property, value);
        public static void ParseValue(this string value, ref float property) => SaveUtils.ParseValue(ref property, value);
        public static void ParseValue(this string value, ref int property) => SaveUtils.ParseValue(ref property, value);
        public static void ParseValue(this string value, ref string property) => SaveUtils.ParseValue(ref property, value);
        public static void ParseValue(this string value, ref string[] property) => SaveUtils.ParseValue(ref property, value);
    }
}
