// Stand-in for the TelraLin server's request parsing: query strings and form bodies.
using System;
using System.Collections.Generic;

namespace TelraLin.Stubs.TelraLinServer
{
    internal static class HttpUtil
    {
        /// <summary>"a=1&amp;b=2" as a case-insensitive map; '+' is a space, %XX is decoded as UTF-8.</summary>
        public static Dictionary<string, string> ParseForm(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").Split('&'))
            {
                if (pair.Length == 0) { continue; }
                int eq = pair.IndexOf('=');
                string name = Decode(eq < 0 ? pair : pair.Substring(0, eq));
                string value = eq < 0 ? "" : Decode(pair.Substring(eq + 1));
                if (!result.ContainsKey(name)) { result[name] = value; }
            }
            return result;
        }

        public static string Decode(string text) => Uri.UnescapeDataString((text ?? "").Replace('+', ' '));

        /// <summary>The query part of a raw URL ("" when there is none).</summary>
        public static string QueryOf(string rawUrl)
        {
            int q = (rawUrl ?? "").IndexOf('?');
            return q < 0 ? "" : rawUrl.Substring(q + 1);
        }

        public static string PathOf(string rawUrl)
        {
            string path = rawUrl ?? "";
            int q = path.IndexOf('?');
            if (q >= 0) { path = path.Substring(0, q); }
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                int slash = path.IndexOf('/', "http://".Length);
                path = slash < 0 ? "/" : path.Substring(slash);
            }
            return Uri.UnescapeDataString(path);
        }
    }
}
