/*
 * Turns a One bearer into a CORE authorization. The access check comes from CoreOneAccessService,
 * then an optional permission is checked against the token's context, and Gestores writes also
 * need a linked Gestores user. The user built from the context travels with the result for scope
 * and audit.
 */
using Core.Domain.One;

namespace Core.Application.One;

/// <summary>Whether a One bearer may use a CORE permission ("" = any signed-in user), and who it is.</summary>
public sealed class CoreWriteAuthorizationService
{
    private readonly CoreOneAccessService _oneAccess;

    public CoreWriteAuthorizationService(CoreOneAccessService oneAccess)
    {
        _oneAccess = oneAccess;
    }

    public async Task<CoreWriteAuthorization> AuthorizeCoreAccessAsync(string bearerToken, string permission, CancellationToken cancellationToken)
    {
        var access = await _oneAccess.GetCurrentAccessAsync(bearerToken, cancellationToken);
        // Refused access returns One's messages with an empty User.
        if (!access.Allowed || access.Context is null)
        {
            return new CoreWriteAuthorization { Messages = access.Messages };
        }

        var user = ToUser(access.Context);
        // A blank permission skips this check. The match ignores case, so "products.write" meets
        // "Products.Write".
        if (!string.IsNullOrWhiteSpace(permission)
            && !access.Context.Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
        {
            return new CoreWriteAuthorization
            {
                Messages = [$"Usuario sem a permissao {permission} no One."],
                User = user
            };
        }

        return new CoreWriteAuthorization { Allowed = true, User = user };
    }

    /// <summary>As AuthorizeCoreAccessAsync, and the One user must be linked to a Gestores user for the audit.</summary>
    public async Task<CoreWriteAuthorization> AuthorizeGestoresWriteAsync(string bearerToken, string permission, CancellationToken cancellationToken)
    {
        var authorization = await AuthorizeCoreAccessAsync(bearerToken, permission, cancellationToken);
        // Any one of Gestores user id, person id or login is enough; a refusal from the first step
        // is returned unchanged.
        if (authorization.Allowed
            && authorization.User.GestoresUserId is null
            && authorization.User.GestoresPersonId is null
            && string.IsNullOrWhiteSpace(authorization.User.GestoresLogin))
        {
            return authorization with
            {
                Allowed = false,
                Messages = ["Usuario One sem vinculo com usuario do Gestores; a gravacao no Gestores exige esse vinculo."]
            };
        }

        return authorization;
    }

    /// <summary>
    /// AuthorizedCnpjs drops blank CNPJs and keeps repeats once. The comparison is exact, so
    /// differently formatted copies of one CNPJ stay separate.
    /// </summary>
    private static CoreWriteUser ToUser(OneAccessContext context)
        => new()
        {
            OneUserId = context.UserId,
            Email = context.Email,
            IsStaff = context.IsStaff,
            BusinessGroupId = context.BusinessGroupId,
            PrincipalCnpj = context.PrincipalCnpj,
            AuthorizedCnpjs = context.Stores.Select(store => store.Cnpj).Where(cnpj => !string.IsNullOrWhiteSpace(cnpj)).Distinct().ToList(),
            StoreId = context.StoreId,
            GestoresUserId = context.Gestores?.UserId,
            GestoresPersonId = context.Gestores?.PersonId,
            GestoresLogin = context.Gestores?.Login
        };
}
