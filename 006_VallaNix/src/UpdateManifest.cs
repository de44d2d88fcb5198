namespace VallaNix;

public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public List<UpdatePackage> Packages { get; set; } = [];
    public List<UpdateComponent> Components { get; set; } = [];
}

public sealed class UpdatePackage
{
    public string Runtime { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public Uri? ResolvedUri { get; set; }
}

public sealed class UpdateComponent
{
    public string Product { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Runtime { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public Uri? ResolvedUri { get; set; }
}
