// Stand-in for Azure as the WorkerEngine reaches it over HTTPS: Entra ID, Resource Manager, Resource Graph, Azure Files, the Log
// Analytics data collector, Teams webhooks, and the product maker's backend (which always refuses). State is in memory.
using System.Text.Json.Nodes;
using AzureStandIn;

// appsettings.json is read from beside the built program, whatever the working directory
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

var identity = new Identity(app.Configuration);
var journals = new Journals();
var arm = new Arm(identity, journals, app.Configuration.GetValue("ResourceGraphPageSize", 1000));
var files = new Files();

// Azure Files (the storage SDK's requests)
app.Use(async (context, next) =>
{
    if (Files.IsFileRequest(context.Request))
    {
        await files.Handle(context.Request).ExecuteAsync(context);
    }
    else
    {
        await next();
    }
});

// Entra ID
app.MapPost("/{tenant}/oauth2/v2.0/token", identity.IssueToken);

// Azure Resource Manager (and Resource Graph, which lives under /providers); a catch-all also matches the bare prefix
app.Map("/subscriptions/{**rest}", arm.Handle);
app.Map("/providers/{**rest}", arm.Handle);
app.Map("/tenants/{**rest}", arm.Handle);

// What the stand-in saw, for tests to read back
app.MapGet("/standin/runcommands", () => journals.RunCommands.Answer());
app.MapGet("/standin/messages", () => journals.Messages.Answer());

// Log Analytics HTTP data collector
app.MapPost("/api/logs", async (HttpRequest request) =>
{
    // No SharedKey signature is checked here, unlike the Log Analytics data collector.
    var (body, valid) = await Reply.ReadJson(request);
    if (!valid || body == null)
    {
        return Reply.Error(400, "InvalidDataFormat", "The request body is not valid JSON.");
    }
    journals.Logs.Add(new JsonObject
    {
        ["logType"] = request.Headers["Log-Type"].ToString(),
        ["timeGeneratedField"] = request.Headers["time-generated-field"].ToString(),
        ["body"] = body
    });
    return Results.StatusCode(200);
});
app.MapGet("/api/logs", () => journals.Logs.Answer());

// Microsoft Teams incoming webhook
app.MapPost("/teams/{**path}", async (HttpRequest request) =>
{
    var (body, valid) = await Reply.ReadJson(request);
    if (!valid || body == null)
    {
        return Results.Text("Bad payload received by generic incoming webhook.", "text/plain", statusCode: 400);
    }
    journals.Teams.Add(body);
    return Results.Text("1", "text/plain");
});
app.MapGet("/teams", () => journals.Teams.Answer());

// The product maker's licence and scripts backend: it must never accept
app.Map("/licence/{**path}", () => Results.Text("{\"error\":\"refused\"}", "application/json", statusCode: 403));
app.Map("/scripts/{**path}", () => Results.Text("{\"error\":\"refused\"}", "application/json", statusCode: 403));

app.Run();
