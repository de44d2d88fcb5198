namespace Core.Domain.Gestores;

/// <summary>Placeholder: the Gestores catalog issue fills in its members.</summary>
public sealed record GestoresStatus;

public sealed record GestoresBranchResolution(int OperationalBranch, int CadastroBranch, bool SharedCadastro);

public sealed record GestoresSequenceStatus(
    int OperationalBranch,
    int CadastroBranch,
    bool SharedCadastro,
    bool Ready,
    IReadOnlyList<string> RequiredTables,
    IReadOnlyList<string> MissingTables);
