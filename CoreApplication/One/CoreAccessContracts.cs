/*
 * Records that carry the outcome of One sign-in and access checks, and the One user a CORE route
 * acts as.
 */
using Core.Domain.One;

namespace Core.Application.One;

/// <summary>
/// As CoreOneAccessService fills it, Allowed is true only when no check added a message.
/// RequiresTwoFactor and RequiresTenantSelection tell the client which step comes next.
/// </summary>
public sealed record CoreAccessValidation
{
    public bool Allowed { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
    public bool RequiresTwoFactor { get; init; }
    public bool RequiresTenantSelection { get; init; }
    public OneAccessContext? Context { get; init; }
}

public sealed record OneAuthResult
{
    public OneLoginResponse Response { get; init; } = new();
    public CoreAccessValidation Validation { get; init; } = new();
}

/// <summary>The One user behind a bearer, as the CORE routes use it for scope and audit.</summary>
public sealed record CoreWriteUser
{
    public string OneUserId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public bool IsStaff { get; init; }
    public int? BusinessGroupId { get; init; }
    public string? PrincipalCnpj { get; init; }
    public IReadOnlyList<string> AuthorizedCnpjs { get; init; } = [];
    public int? StoreId { get; init; }
    public int? GestoresUserId { get; init; }
    public int? GestoresPersonId { get; init; }
    public string? GestoresLogin { get; init; }
}

/// <summary>
/// When a permission is missing, User is still filled, so the refusal can name who asked.
/// </summary>
public sealed record CoreWriteAuthorization
{
    public bool Allowed { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
    public CoreWriteUser User { get; init; } = new();
}
