// Stand-in for the Azure Functions in-process host (what `func start` does for a compiled .NET function app, which cannot be
// installed here): loads the function app, its local.settings.json "Values" and host.json, serves each HTTP-triggered function
// on /api/<FunctionName> and the Durable Functions status URLs, on 127.0.0.1:7071, with no key checks (as a local host).
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.WebApiCompatShim;
using Microsoft.AspNetCore.Routing;
using Microsoft.Azure.WebJobs;
using Microsoft.Azure.WebJobs.Host.Config;
using Microsoft.Azure.WebJobs.Extensions.DurableTask;

var asm = Assembly.Load(args.Length > 0 ? args[0] : "RALBETIX.iDAPv2.Azure.Functions");           // the function app assembly
var dir = Path.GetDirectoryName(asm.Location);
var baseUrl = Environment.GetEnvironmentVariable("FUNCTIONS_HOST_URL") ?? "http://127.0.0.1:7071";
var settings = Path.Combine(dir, "local.settings.json");                  // local.settings.json "Values" -> environment
if (File.Exists(settings))
    foreach (var p in JsonDocument.Parse(File.ReadAllText(settings)).RootElement.GetProperty("Values").EnumerateObject())
        Environment.SetEnvironmentVariable(p.Name, p.Value.ToString());

Environment.SetEnvironmentVariable("CONTAINER_NAME", null);               // else Durable thinks it runs in Linux Consumption
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(baseUrl);
builder.Logging.AddFilter("Azure.Core", LogLevel.Error).AddFilter("DurableTask", LogLevel.Warning).AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var hostJson = Path.Combine(dir, "host.json");                            // host.json -> "AzureFunctionsJobHost:*" config
if (File.Exists(hostJson))
    builder.Configuration.AddInMemoryCollection(new ConfigurationBuilder().AddJsonFile(hostJson).Build().AsEnumerable()
        .Select(kv => new KeyValuePair<string, string>("AzureFunctionsJobHost:" + kv.Key, kv.Value))
        .Append(new("AzureWebJobsConfigurationSection", "AzureFunctionsJobHost")));
builder.Host.ConfigureWebJobs(b =>
{
    b.AddHttp(o => o.SetResponse = (req, result) => req.HttpContext.Items["$return"] = result);
    b.AddDurableTask();
});
builder.Services.AddSingleton<ITypeLocator>(new TypeLocator(asm));
builder.Services.AddSingleton<IWebHookProvider>(new WebHookProvider(baseUrl));
builder.Services.AddMvcCore().AddNewtonsoftJson();
var app = builder.Build();

// /api/{route}: one endpoint per [HttpTrigger] function, as the Functions host registers them.
foreach (var m in asm.GetTypes().SelectMany(t => t.GetMethods()).Where(m => m.GetCustomAttribute<FunctionNameAttribute>() != null))
{
    var trigger = m.GetParameters().FirstOrDefault(p => p.GetCustomAttribute<HttpTriggerAttribute>() != null);
    if (trigger == null) continue;
    var attr = trigger.GetCustomAttribute<HttpTriggerAttribute>();
    var name = m.GetCustomAttribute<FunctionNameAttribute>().Name;
    // When the trigger names no methods, this stub maps only these seven verbs, so a request with
    // any other verb, such as TRACE, finds no endpoint; the Functions host lets a trigger with
    // null Methods answer every method.
    var methods = attr.Methods?.Select(x => x.ToUpperInvariant()).ToArray() ?? ["GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS"];
    // The "/api/" prefix is fixed in this stub, so a routePrefix set under extensions.http in
    // host.json changes nothing here, unlike the Functions host, which puts routes under that
    // prefix.
    app.MapMethods("/api/" + (attr.Route ?? name), methods, async (HttpContext ctx) =>
    {
        ctx.Items["MS_AzureWebJobs_HttpRouteData"] = ctx.GetRouteData().Values.ToDictionary(kv => kv.Key, kv => kv.Value);
        await ctx.RequestServices.GetRequiredService<IJobHost>().CallAsync(name, new Dictionary<string, object> { [trigger.Name] = ctx.Request });
        var result = ctx.Items["$return"];
        if (result is HttpResponseMessage msg) await WriteAsync(ctx, msg);
        else if (result is IActionResult ar) await ar.ExecuteResultAsync(new ActionContext(ctx, ctx.GetRouteData(), new ActionDescriptor()));
        else if (result != null) await new ObjectResult(result).ExecuteResultAsync(new ActionContext(ctx, ctx.GetRouteData(), new ActionDescriptor()));
        else ctx.Response.StatusCode = 204;
    });
}
// /runtime/webhooks/{extension}/...: hand the request to the extension's own HTTP handler (Durable's management API).
app.Map("/runtime/webhooks/{extension}/{**rest}", async (HttpContext ctx, string extension) =>
{
    var handler = ctx.RequestServices.GetServices<IExtensionConfigProvider>().FirstOrDefault(e => WebHookProvider.Name(e) == extension.ToLowerInvariant())
        as IAsyncConverter<HttpRequestMessage, HttpResponseMessage>;
    if (handler == null) { ctx.Response.StatusCode = 404; return; }
    await WriteAsync(ctx, await handler.ConvertAsync(new HttpRequestMessageFeature(ctx).HttpRequestMessage, ctx.RequestAborted));
});
app.Run();

static async Task WriteAsync(HttpContext ctx, HttpResponseMessage msg)
{
    ctx.Response.StatusCode = (int)msg.StatusCode;
    foreach (var h in msg.Headers.Concat(msg.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
        if (h.Key != "Transfer-Encoding") ctx.Response.Headers[h.Key] = h.Value.ToArray();
    if (msg.Content != null) await msg.Content.CopyToAsync(ctx.Response.Body);
}

class TypeLocator(Assembly asm) : ITypeLocator
{
    public IReadOnlyList<Type> GetTypes() => asm.GetExportedTypes();
}

class WebHookProvider(string baseUrl) : IWebHookProvider
{
    public static string Name(object ext) => ext.GetType().Name.Replace("ExtensionConfigProvider", "").Replace("Extension", "").ToLowerInvariant();
    public Uri GetUrl(IExtensionConfigProvider ext) => new($"{baseUrl}/runtime/webhooks/{Name(ext)}");
}
