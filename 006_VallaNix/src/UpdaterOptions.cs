namespace VallaNix;

public sealed class UpdaterOptions
{
    public string? ManifestUrl { get; set; }
    public bool RequireHttps { get; set; } = true;
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(30);
    public string? TelemetryUrl { get; set; }
    public string CacheDir { get; set; } = string.Empty;
    public string BackupDir { get; set; } = string.Empty;
    public string InstallDir { get; set; } = string.Empty;
    public string CoreInstallDir { get; set; } = string.Empty;
    public string CurrentVersionFile { get; set; } = ".garrobex-version";
    public bool AllowDowngrade { get; set; }
    public string ServiceName { get; set; } = "GarrobexEngineV2";
    public string CoreServiceName { get; set; } = "GarrobexCore";
    public string[] PreserveFiles { get; set; } = [];
    public string[] CorePreserveFiles { get; set; } = [];
    public List<UpdaterComponentOptions> Components { get; set; } = [];

    public UpdaterComponentOptions? FindComponent(string product)
    {
        return Components.FirstOrDefault(component => component.Product.Equals(product, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class UpdaterComponentOptions
{
    public string Product { get; set; } = string.Empty;
    public string InstallDir { get; set; } = string.Empty;
    public string[] PreserveFiles { get; set; } = [];
    public string? ServiceName { get; set; }
    public string ExpectedExecutable { get; set; } = string.Empty;
    public string[] ProcessNames { get; set; } = [];
    public int StopOrder { get; set; } = 50;
    public int StartOrder { get; set; } = 50;
    public string? PayloadSubdirectory { get; set; }
}
