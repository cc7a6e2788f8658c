using Landevio.Agent.Config;
using Landevio.Agent.Service;
using Landevio.Agent.Setup;

if (args.Contains("--setup"))
{
    await SetupWizard.RunAsync(Console.In, Console.Out, Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
    return;
}

// The content root is the executable's folder, so the service (started in System32) and a console
// run both read the appsettings.json that sits beside the agent.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddWindowsService(o => o.ServiceName = "LandevioAgent");
builder.Services.Configure<AgentConfig>(builder.Configuration.GetSection("Agent"));
builder.Services.AddHostedService<Worker>();
await builder.Build().RunAsync();
