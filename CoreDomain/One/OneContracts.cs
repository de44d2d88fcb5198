namespace Core.Domain.One;

public sealed record OneLoginRequest
{
    public string Email { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
}

public sealed record OneTwoFactorVerifyRequest
{
    public string Code { get; init; } = string.Empty;
}

public sealed record OneContextRequest
{
    public int? BusinessGroupId { get; init; }
}

/// <summary>One's answer to a login or 2FA check: a token, or a 2FA challenge still to be answered.</summary>
public sealed record OneLoginResponse
{
    public string AccessToken { get; init; } = string.Empty;
    public bool RequiresTwoFactor { get; init; }
    public string? ChallengeId { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>What One says a token may do in the product, for the business group asked for.</summary>
public sealed record OneAccessContext
{
    public string UserId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsStaff { get; init; }
    public bool ProductEnabled { get; init; }
    public bool RequiresTenantSelection { get; init; }
    public int? BusinessGroupId { get; init; }
    public IReadOnlyList<OneBusinessGroup> BusinessGroups { get; init; } = [];
    public string? PrincipalCnpj { get; init; }
    public int? StoreId { get; init; }
    public IReadOnlyList<OneStore> Stores { get; init; } = [];
    public IReadOnlyList<string> Permissions { get; init; } = [];
    public OneGestoresLink? Gestores { get; init; }
}

public sealed record OneBusinessGroup
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
}

public sealed record OneStore
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Cnpj { get; init; } = string.Empty;
    public int? GestoresBranch { get; init; }
}

/// <summary>The Gestores user that One links to the One user, for the audit of writes.</summary>
public sealed record OneGestoresLink
{
    public int? UserId { get; init; }
    public int? PersonId { get; init; }
    public string? Login { get; init; }
}

/// <summary>A One job ticket: the bearer the Remote Engine takes for one job, and what it was issued for.</summary>
public sealed record OneJobTicket
{
    public string Ticket { get; init; } = string.Empty;
    public string JobId { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string OneUserId { get; init; } = string.Empty;
    public int? BusinessGroupId { get; init; }
    public string? Cnpj { get; init; }
    public int? StoreId { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}
