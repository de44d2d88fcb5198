namespace Core.Domain.One;

/// <summary>Placeholder: the One sign-in issue fills in its members.</summary>
public sealed record OneLoginRequest;

/// <summary>Placeholder: the One sign-in issue fills in its members.</summary>
public sealed record OneTwoFactorVerifyRequest;

public sealed record OneContextRequest
{
    public int? BusinessGroupId { get; init; }
}

public sealed record OneLoginResponse
{
    public bool RequiresTwoFactor { get; init; }
}

/// <summary>Placeholder: the One sign-in issue fills in its members.</summary>
public sealed record OneAccessContext;
