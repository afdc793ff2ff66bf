using Dorvitix.Core.Hosting;
using Microsoft.AspNetCore.Http.Extensions;

// The start: does the desktop shell's part. Opens the data, rebuilds a missing search index and
// serves every request through LocalApi on a loopback address.
string? Option(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;

var version = typeof(Program).Assembly.GetName().Version!.ToString(3);
using var host = new DesktopHost(Option("--data"), Option("--user"), version, startUpdates: true);
if (host.Search.IsIndexMissing) Console.WriteLine($"search index rebuilt: {host.Search.RebuildIndex()} speeches");
host.Api.ZoomChanged += zoom => Console.WriteLine($"zoom: {zoom}");
host.Updates.InstallerReady += path => Console.WriteLine($"installer: {path}");
Console.WriteLine($"data: {host.Paths.DataDirectory}");

var app = WebApplication.Create();
app.Run(async context =>
{
    var request = context.Request;
    var answer = await host.Api.HandleAsync(request.Method, new Uri(request.GetEncodedUrl()),
        new StreamReader(request.Body).ReadToEndAsync);
    context.Response.StatusCode = answer.Status;
    context.Response.ContentType = answer.ContentType;
    await context.Response.Body.WriteAsync(answer.Body);
});
app.Run(Option("--urls") ?? "http://127.0.0.1:5080");
