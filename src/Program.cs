/*
 * Hosts the bridge as a minimal web API over singleton services, so every request sees the same
 * discovery, camera, audio and receiver state.
 */
using OMTVCam.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<DiscoveryService>().AddSingleton<VirtualCameraService>()
    .AddSingleton<AudioService>().AddSingleton<ReceiverService>();

var app = builder.Build();
var discovery = app.Services.GetRequiredService<DiscoveryService>();
var receiver = app.Services.GetRequiredService<ReceiverService>();
// Each change in the discovered source list is written into the receiver's event log.
discovery.SourcesChanged += sources => receiver.LogEvent($"{sources.Count} source(s) available");

app.MapGet("/api/sources", () => discovery.GetSources());
app.MapPost("/api/sources/scan", () => discovery.FreshScan());
// A refused connect answers 400 with the newest log entry as its body, and that entry holds the
// reason.
app.MapPost("/api/connect/{id}", (string id) =>
    receiver.Connect(id) ? Results.Ok(receiver.GetStatus()) : Results.BadRequest(receiver.GetEventLog(1).LastOrDefault()));
app.MapPost("/api/disconnect", () => { receiver.Disconnect(); return receiver.GetStatus(); });
app.MapGet("/api/status", () => receiver.GetStatus());
app.MapGet("/api/log", (int? n) => receiver.GetEventLog(n ?? 50));

app.Run();
