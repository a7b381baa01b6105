// Stand-in for a Consul agent's KV store, as no Consul server can be had here. It listens on
// 127.0.0.1 (port 8500 unless given as the first argument), keeps in memory what PUT /v1/kv/<key>
// sends, and answers GET /v1/kv/<key> as the Consul client reads it, 404 when the key is missing.
using System.Net;
using System.Text.Json;

var store = new Dictionary<string, (byte[] Value, int Index)>();
var listener = new HttpListener();
var port = args.FirstOrDefault() ?? "8500";
// Both names, as the listener matches the Host header: the Consul client's default is localhost.
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Consul KV stand-in listening on 127.0.0.1:{port}");

while (true)
{
    var context = await listener.GetContextAsync();
    var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
    var key = path.StartsWith("/v1/kv/") ? path["/v1/kv/".Length..] : null;
    byte[] answer = [];
    if (key != null && context.Request.HttpMethod == "PUT")
    {
        using var body = new MemoryStream();
        await context.Request.InputStream.CopyToAsync(body);
        store[key] = (body.ToArray(), store.Count + 1);
        answer = "true"u8.ToArray();
    }
    else if (key != null && store.TryGetValue(key, out var entry))
    {
        context.Response.Headers["X-Consul-Index"] = entry.Index.ToString();
        answer = JsonSerializer.SerializeToUtf8Bytes(new[] { new { LockIndex = 0, Key = key, Flags = 0, entry.Value, CreateIndex = entry.Index, ModifyIndex = entry.Index } });
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    await context.Response.OutputStream.WriteAsync(answer);
    context.Response.Close();
}
