/*
 * The WebSocket side of the bridge, of which only the JSON string escaping is held here; the
 * discovery reply builds its JSON with it.
 */
using System.Text;

namespace RemoteInputBridge
{
    public static class WsServer
    {
        /// <summary>
        /// Escapes a value for use between JSON quotes: quote and backslash get a backslash, and
        /// control characters become \u00XX, so any machine name keeps the reply valid JSON.
        /// </summary>
        public static string EscapeJson(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
