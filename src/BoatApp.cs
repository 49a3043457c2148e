using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace BoatAppNative
{
    internal static class Data
    {
        /// <summary>
        /// Looks up a key without throwing: a null dictionary or a missing key both give null, and
        /// the typed readers below build on this.
        /// </summary>
        public static object V(Dictionary<string, object> d, string k)
        {
            return d != null && d.ContainsKey(k) ? d[k] : null;
        }

        public static string S(Dictionary<string, object> d, string k)
        {
            return Convert.ToString(V(d, k));
        }

        public static int I(Dictionary<string, object> d, string k)
        {
            // A missing key or a null value reads as 0; any other value goes through
            // Convert.ToInt32.
            return V(d, k) == null ? 0 : Convert.ToInt32(d[k]);
        }

        public static bool B(Dictionary<string, object> d, string k)
        {
            return V(d, k) != null && Convert.ToBoolean(d[k]);
        }

        public static List<Dictionary<string, object>> Rows(object x)
        {
            // Null gives an empty list; otherwise every element must be a Dictionary<string,
            // object>, or Cast throws InvalidCastException.
            return x == null ? new List<Dictionary<string, object>>() : ((System.Collections.IEnumerable)x).Cast<Dictionary<string, object>>().ToList();
        }

        public static Dictionary<string, object> Map(params object[] pairs)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            // Arguments alternate key, value; an odd count throws at pairs[i + 1], and a repeated
            // key keeps its last value.
            for (int i = 0; i < pairs.Length; i += 2) o[(string)pairs[i]] = pairs[i + 1];
            return o;
        }

        public static string Date(Dictionary<string, object> d, string k)
        {
            DateTime dt;
            // A missing or unparseable value shows a dash instead of a date.
            return DateTime.TryParse(S(d, k), out dt) ? dt.ToString("dd.MM.yyyy") : "—";
        }

        public static string Days(Dictionary<string, object> d)
        {
            var state = S(d, "state");
            if (state == "overdue") return "Просрочено";
            if (state == "shortage") return "Недостача";
            // The state checks come first, so an overdue or shortage row never shows a day count.
            if (V(d, "days_remaining") == null) return "Срок не задан";
            int days = I(d, "days_remaining");
            int mod100 = days % 100;
            // Picks the Russian plural by the last digits: 21 gives "день", 3 gives "дня", and 12
            // gives "дней" because 11 to 14 take "дней".
            string unit = mod100 >= 11 && mod100 <= 14 ? "дней" : days % 10 == 1 ? "день" : days % 10 >= 2 && days % 10 <= 4 ? "дня" : "дней";
            return (unit == "день" ? "Остался " : "Осталось ") + days + " " + unit;
        }
    }

    internal class ApiError : Exception
    {
        public int Status;
        public ApiError(int status, string message) : base(message) { Status = status; }
    }
}
