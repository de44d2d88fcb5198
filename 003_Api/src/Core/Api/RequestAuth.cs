using Microsoft.AspNetCore.Http;

namespace Core.Api;

public static class RequestAuth
{
    public static bool TryGetBearerToken(this HttpRequest request, out string token)
    {
        var authorization = request.Headers.Authorization.ToString();
        token = string.IsNullOrWhiteSpace(authorization)
            ? string.Empty
            : authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? authorization["Bearer ".Length..].Trim()
                : authorization.Trim();
        return !string.IsNullOrWhiteSpace(token);
    }

    public static string RequireBearerToken(this HttpRequest request)
    {
        if (!request.TryGetBearerToken(out var token))
        {
            throw new InvalidOperationException("Token One nao informado no header Authorization.");
        }

        return token;
    }
}
