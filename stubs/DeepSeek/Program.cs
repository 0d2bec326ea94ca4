// A plain stand-in for the outside language-model chat service (POST /chat/completions) that
// MyApp's AI name fill calls; it is not the service. It answers from the request alone: each spec
// of the prompt's numbered list gets the name the prompt's own two-letter class-group rule gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DeepSeek.StandIn
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static int s_requests;

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5055;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("DeepSeek stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); Reply(ctx, 400, e.Message); }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            // GET /count: how many chat requests were answered, so a run can tell whether it called the service.
            if (ctx.Request.HttpMethod == "GET" && path == "/count") { Reply(ctx, 200, s_requests.ToString()); return; }
            if (ctx.Request.HttpMethod != "POST" || !path.EndsWith("/chat/completions")) { Reply(ctx, 404, "not found"); return; }
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0) { Reply(ctx, 401, "{\"error\":{\"message\":\"no api key\"}}"); return; }

            string body;
            using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
            Dictionary<string, object> req = (Dictionary<string, object>)Json.DeserializeObject(body);
            StringBuilder prompt = new StringBuilder();
            foreach (object m in (object[])req["messages"]) prompt.Append(((Dictionary<string, object>)m)["content"]).Append('\n');

            Dictionary<string, string> answer = Answer(prompt.ToString());
            int n = Interlocked.Increment(ref s_requests);
            Console.WriteLine("#" + n + " specs: " + string.Join(" | ", answer.Keys));

            var reply = new Dictionary<string, object>
            {
                { "id", "standin-" + n },
                { "object", "chat.completion" },
                { "model", req.ContainsKey("model") ? req["model"] : "" },
                { "choices", new object[] { new Dictionary<string, object>
                    {
                        { "index", 0 },
                        { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", ModelText(answer) } } },
                        { "finish_reason", "stop" }
                    } } }
            };
            Reply(ctx, 200, Json.Serialize(reply));
        }

        // Reads the rule line "前2位字母=品类(DW万能断路器/DZ塑壳/.../HD-HS-HR隔离开关/RT熔断器)" and the
        // standard name list "名称用标准品类词:a/b/c..." from the prompt, then names each numbered spec.
        private static Dictionary<string, string> Answer(string prompt)
        {
            Dictionary<string, string> groups = new Dictionary<string, string>();
            Match rule = Regex.Match(prompt, @"前2位字母=品类\(([^)\n]*)\)");
            foreach (string item in rule.Groups[1].Value.Split('/'))
            {
                Match g = Regex.Match(item.Trim(), @"^([A-Z]{2}(?:-[A-Z]{2})*)(.+)$");
                if (!g.Success) continue;
                foreach (string code in g.Groups[1].Value.Split('-')) groups[code] = g.Groups[2].Value.Trim();
            }
            Match std = Regex.Match(prompt, @"标准品类词[::]([^\n]*)");
            string[] names = std.Success ? std.Groups[1].Value.TrimEnd('。', '等').Split('/') : new string[0];

            Dictionary<string, string> answer = new Dictionary<string, string>();
            int list = prompt.IndexOf("规格列表");
            foreach (Match m in Regex.Matches(list < 0 ? prompt : prompt.Substring(list), @"^\d+\.\s*(.+?)\s*$", RegexOptions.Multiline))
            {
                string spec = m.Groups[1].Value;
                string word;
                string code = spec.Length >= 2 ? spec.Substring(0, 2).ToUpperInvariant() : "";
                answer[spec] = groups.TryGetValue(code, out word) ? StandardName(word, names) : "";
            }
            return answer;
        }

        // The rule's short word (塑壳, 热继) written as the first standard name that holds its characters in order.
        private static string StandardName(string word, string[] names)
        {
            foreach (string name in names)
            {
                int i = 0;
                foreach (char c in name) if (i < word.Length && c == word[i]) i++;
                if (i == word.Length) return name.Trim();
            }
            return word;
        }

        // The JSON object as a model types it: only quotes and backslashes escaped (the serializer
        // would also write < > ' & as \u00XX, which a model's plain text does not hold).
        private static string ModelText(Dictionary<string, string> answer)
        {
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> kv in answer) pairs.Add(Quote(kv.Key) + ":" + Quote(kv.Value));
            return "{" + string.Join(",", pairs) + "}";
        }

        private static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        private static void Reply(HttpListenerContext ctx, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = text.StartsWith("{") ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
