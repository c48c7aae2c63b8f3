/*
 * Reads typed values from parsed JSON objects held as string-keyed dictionaries, giving null,
 * false or a caller default instead of throwing on missing or mistyped data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelreTec
{
    internal static class Json
    {
        public static Dictionary<string, object> Nesne(object o)
        {
            // Null or any non-dictionary value becomes a new empty dictionary, so lookups can
            // chain without null checks.
            return o as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static object Al(Dictionary<string, object> d, string ad)
        {
            object v;
            // A missing key and a stored null both yield null.
            return d != null && d.TryGetValue(ad, out v) ? v : null;
        }

        public static string Metin(Dictionary<string, object> d, string ad)
        {
            object v = Al(d, ad);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double Sayi(Dictionary<string, object> d, string ad, double yoksa)
        {
            object v = Al(d, ad);
            if (v == null || v is bool) return yoksa;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return yoksa; }
        }

        public static bool Mantik(Dictionary<string, object> d, string ad)
        {
            object v = Al(d, ad);
            // Only a real boolean true counts; the string "true" gives false.
            return v is bool && (bool)v;
        }
    }
}
