/*
 * Wraps one shared JavaScriptSerializer that accepts up to 64 MiB of JSON text, plus lookup
 * helpers that turn a missing key or a null dictionary into a default value.
 */
namespace MoriaModLauncher {
    using System;
    using System.Collections.Generic;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Jednoduchý JSON helper s omezenou velikostí.
    /// </summary>
    internal static class Json {
        private static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public static Dictionary<string, object> Parse(string s) { return S.DeserializeObject(s) as Dictionary<string, object>; }
        public static string Write(object o) { return S.Serialize(o); }
        /// <summary>
        /// Defaults: Str gives "", Bool gives false unless the value is a real boolean true, and
        /// Long gives -1 for a missing, null or unconvertible value.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
        public static bool Bool(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }
        public static long Long(Dictionary<string, object> d, string k) { object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return -1; try { return Convert.ToInt64(v); } catch { return -1; } }
    }
}
