namespace Core.Domain.Gestores;

/// <summary>Whether the Gestores database answered for the branch, with the reason when it did not.</summary>
public sealed record GestoresStatus(bool Connected, int Branch, int CadastroBranch, string Message);

public sealed record GestoresBranchResolution(int OperationalBranch, int CadastroBranch, bool SharedCadastro);

public sealed record GestoresSequenceStatus(
    int OperationalBranch,
    int CadastroBranch,
    bool SharedCadastro,
    bool Ready,
    IReadOnlyList<string> RequiredTables,
    IReadOnlyList<string> MissingTables);
