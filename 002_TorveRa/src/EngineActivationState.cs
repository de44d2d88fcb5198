namespace TorveRa;

/// <summary>Opções de sincronização do Engine.</summary>
internal sealed record SyncOptions(
    int IntervalMinutes,
    int BatchSize
);

/// <summary>Opções do Engine remoto.</summary>
internal sealed record RemoteEngineActivationOptions(
    string Url,
    string ApiVersion,
    string ApiKey
);

internal sealed record GestoresConnectionSettings(
    string Host,
    int Port,
    string Database,
    string Username,
    string Password,
    bool HasPassword = false,
    bool KeepExistingPassword = false
);

/// <summary>Estado de ativação do Engine.</summary>
internal sealed record EngineActivationState(
    bool IsActivated,
    int? StoreId,
    string? TenantCnpj,
    IReadOnlyList<string>? TenantCnpjs,
    string? EngineToken,
    DateTimeOffset? ActivatedAt,
    SyncOptions? Sync,
    RemoteEngineActivationOptions? RemoteEngine,
    string? MachineId = null
);

/// <summary>Informações de uma empresa/filial para exibição no menu de diagnóstico.</summary>
internal sealed record CompanyStatusInfo(
    string BranchCode,
    string DisplayName,
    string Cnpj,
    bool IsActiveInGestores,
    bool IsAuthorizedInOne
);
