/*
 * Every lookup goes through Get, so a null dictionary and a missing key look the same; each typed
 * reader then chooses a result for that case. String gives null, Array gives an empty array, and
 * Number throws a FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace WelteTo {
    // JSON between the page, the host and the update service: objects read as
    // Dictionary<string, object>, arrays as object[].
    public static class Json {
        static JavaScriptSerializer Serializer() {
            // No length cap: results carry PNGs in base64.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        }
        public static string Encode(object value) { return Serializer().Serialize(value); }
        public static Dictionary<string, object> Object(string text) {
            if (string.IsNullOrEmpty(text)) return null;
            // Text that is valid JSON but not an object, such as an array or a number, also gives
            // null, as does malformed text.
            try { return Serializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
        static object Get(Dictionary<string, object> dict, string key) {
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? value : null;
        }
        public static string String(Dictionary<string, object> dict, string key) { return Get(dict, key) as string; }
        public static double Number(Dictionary<string, object> dict, string key) {
            object value = Get(dict, key);
            // Strings and booleans are IConvertible too, so they are excluded explicitly; "3" is
            // rejected, while 3 or 3.5 is accepted.
            if (!(value is IConvertible) || value is string || value is bool) throw new FormatException("“" + key + "”不是数字。");
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A missing key and a value that is not an array both give an empty array.
        /// </summary>
        public static object[] Array(Dictionary<string, object> dict, string key) { return Get(dict, key) as object[] ?? new object[0]; }
    }
}
