// Stand-in for the outside FundamentalLib library: a small loopback HTTP/1.1 server with GET/POST handler tables.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace FundamentalLib;

public static class PicoHttpServer
{
    public class BytesWithContentType
    {
        public byte[] bytes;
        public string contentType;
    }

    delegate object Handler(NameValueCollection query, string body);

    // Read by reflection (AgentAPI.LiveRoutes): path -> delegate whose Target holds the caller's delegate in 'func'.
    static readonly ConcurrentDictionary<string, Handler> gets = new();
    static readonly ConcurrentDictionary<string, Handler> posts = new();
    // Nothing in this stand-in serves files or resources; the tables exist so the reflection finds them.
    static readonly ConcurrentDictionary<string, string> servingFiles = new();
    static readonly ConcurrentDictionary<string, (Assembly asm, string prefix)> servingResources = new();

    static HttpListener listener;

    class PlainHandler<TResult>
    {
        public Func<TResult> func;
        public object Run(NameValueCollection query, string body) => func();
    }

    class QueryHandler<TQuery, TResult>
    {
        public Func<TQuery, TResult> func;
        public TQuery template;
        public object Run(NameValueCollection query, string body) => func(ParseQuery(template, query));
    }

    class PostHandler<TQuery, TBody, TResult>
    {
        public Func<TQuery, TBody, TResult> func;
        public TQuery template;
        public object Run(NameValueCollection query, string body) => func(ParseQuery(template, query), (TBody)(object)body);
    }

    public static void AddGetHandler(string path, Func<string> f) => gets[path] = new PlainHandler<string> { func = f }.Run;
    public static void AddGetHandler(string path, Func<BytesWithContentType> f) => gets[path] = new PlainHandler<BytesWithContentType> { func = f }.Run;
    public static void AddGetHandler<T>(string path, T template, Func<T, string> f) => gets[path] = new QueryHandler<T, string> { func = f, template = template }.Run;
    public static void AddGetHandler<T>(string path, T template, Func<T, BytesWithContentType> f) => gets[path] = new QueryHandler<T, BytesWithContentType> { func = f, template = template }.Run;
    public static void AddPostTextHandler<T>(string path, T template, Func<T, string, BytesWithContentType> f) => posts[path] = new PostHandler<T, string, BytesWithContentType> { func = f, template = template }.Run;

    // Builds the query argument through the template type's constructor: query value converted to the
    // parameter type, or the template's own value when missing or unparsable.
    static T ParseQuery<T>(T template, NameValueCollection query)
    {
        var type = template?.GetType() ?? typeof(T);
        var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
        if (ctor == null) return template;
        var ps = ctor.GetParameters();
        var args = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            var p = ps[i];
            var fallback = template == null ? null : type.GetProperty(p.Name)?.GetValue(template);
            args[i] = Convert(query[p.Name], p.ParameterType, out var v) ? v : fallback;
        }
        return (T)ctor.Invoke(args);
    }

    static bool Convert(string s, Type t, out object value)
    {
        value = null;
        if (s == null) return false;
        if (t == typeof(string)) { value = s; return true; }
        try
        {
            value = TypeDescriptor.GetConverter(t).ConvertFromInvariantString(s.Trim());
            return value != null || !t.IsValueType;
        }
        catch { return false; }
    }

    public static void Listen(int port)
    {
        lock (gets)
        {
            if (listener != null) throw new InvalidOperationException("PicoHttpServer is already listening");
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
        }
        var l = listener;
        new Thread(() =>
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch { if (!l.IsListening) break; continue; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }) { IsBackground = true, Name = "PicoHttpServer:" + port }.Start();
    }

    static void Serve(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            string raw = req.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            string path = Uri.UnescapeDataString(q < 0 ? raw : raw[..q]);
            var query = HttpUtility.ParseQueryString(q < 0 ? "" : raw[(q + 1)..], Encoding.UTF8);
            bool isPost = req.HttpMethod == "POST";
            if (!(isPost ? posts : gets).TryGetValue(path, out var h))
            {
                Write(res, (isPost ? gets : posts).ContainsKey(path) ? 405 : 404, "text/plain; charset=utf-8",
                    Encoding.UTF8.GetBytes($"{req.HttpMethod} {path}: no such route"));
                return;
            }
            string body = null;
            if (isPost)
                using (var sr = new StreamReader(req.InputStream, Encoding.UTF8))
                    body = sr.ReadToEnd();
            object result;
            try { result = h(query, body); }
            catch (Exception e)
            {
                Write(res, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(e.Message));
                return;
            }
            if (result is BytesWithContentType b)
                Write(res, 200, b.contentType ?? "application/octet-stream", b.bytes ?? Array.Empty<byte>());
            else
            {
                var s = result as string ?? "";
                bool json = s.Length > 0 && (s[0] == '{' || s[0] == '[');
                Write(res, 200, json ? "application/json; charset=utf-8" : "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(s));
            }
        }
        catch
        {
            try { res.Abort(); } catch { }
        }
    }

    static void Write(HttpListenerResponse res, int status, string contentType, byte[] bytes)
    {
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }
}
