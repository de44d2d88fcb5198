using VallaNix;

var builder = Host.CreateApplicationBuilder(args);
if (OperatingSystem.IsWindows())
{
    builder.Services.AddWindowsService(options => options.ServiceName = "VallaNix");
}

builder.Services.AddSingleton(builder.Configuration.GetSection("Updater").Get<UpdaterOptions>() ?? new UpdaterOptions());
builder.Services.AddSingleton<HttpClient>();
builder.Services.AddSingleton<ManifestClient>();
builder.Services.AddSingleton<ServiceControl>();
builder.Services.AddSingleton<UpdateTelemetryClient>();
builder.Services.AddSingleton<FileSystemUpdateInstaller>();
builder.Services.AddSingleton<TunnelUpdater>();
builder.Services.AddHostedService<UpdateWorker>();

builder.Build().Run();
