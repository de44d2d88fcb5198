/*
 * Signs users in through One, handles the two-factor step and group selection, and turns a One
 * token into the CORE's access verdict. Every path that gets a token ends in ValidateAsync. It
 * reads the token's access context from One and allows access only when the product is enabled and
 * no business group still has to be chosen. One answering 400, 401, 403 or 404 becomes a refused
 * result carrying One's message, while other failures propagate as exceptions.
 */
using Core.Application.Abstractions;
using Core.Domain.One;

namespace Core.Application.One;

/// <summary>Sign-in, 2FA and business-group selection through One, and the access a One token has in the CORE.</summary>
public sealed class CoreOneAccessService
{
    private readonly IOneCoreClient _one;
    private readonly ICoreSettingsStore _settings;
    private readonly OneContextRequest _contextRequest;

    public CoreOneAccessService(IOneCoreClient one, ICoreSettingsStore settings, OneContextRequest contextRequest)
    {
        _one = one;
        _settings = settings;
        _contextRequest = contextRequest;
    }

    public async Task<OneAuthResult> LoginAsync(OneLoginRequest request, CancellationToken cancellationToken)
    {
        // Blank e-mail or password is refused before One is called.
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
        {
            return Refused(new OneLoginResponse(), "Informe e-mail e senha do One.");
        }

        var settings = (await _settings.GetCoreAsync(cancellationToken)).One;
        OneLoginResponse response;
        try
        {
            response = await _one.LoginAsync(settings, request, cancellationToken);
        }
        catch (OneIntegrationException exception) when (IsRefusal(exception))
        {
            return Refused(new OneLoginResponse(), exception.Message);
        }

        // No access check yet: the result carries One's response with its challenge, and Allowed
        // stays false until VerifyTwoFactorAsync succeeds.
        if (response.RequiresTwoFactor)
        {
            return new OneAuthResult
            {
                Response = response,
                Validation = new CoreAccessValidation
                {
                    RequiresTwoFactor = true,
                    Messages = ["Informe o codigo de verificacao em duas etapas enviado pelo One."]
                }
            };
        }

        // No business group is passed at sign-in. When the context then requires tenant selection,
        // the result says so, and ResolveContextAsync can repeat the check with the chosen group.
        return await BuildAuthResultAsync(response, null, cancellationToken);
    }

    public async Task<OneAuthResult> VerifyTwoFactorAsync(string challengeId, OneTwoFactorVerifyRequest request, CancellationToken cancellationToken)
    {
        var settings = (await _settings.GetCoreAsync(cancellationToken)).One;
        OneLoginResponse response;
        try
        {
            response = await _one.VerifyTwoFactorAsync(settings, challengeId, request, cancellationToken);
        }
        catch (OneIntegrationException exception) when (IsRefusal(exception))
        {
            // The refusal keeps RequiresTwoFactor and the challenge id, so the client can send
            // another code for the same challenge.
            return Refused(new OneLoginResponse { RequiresTwoFactor = true, ChallengeId = challengeId }, exception.Message);
        }

        return await BuildAuthResultAsync(response, null, cancellationToken);
    }

    /// <summary>
    /// Wraps the existing bearer as a login response, so group selection answers in the same shape
    /// as a sign-in.
    /// </summary>
    public Task<OneAuthResult> ResolveContextAsync(string bearerToken, OneContextRequest request, CancellationToken cancellationToken)
        => BuildAuthResultAsync(new OneLoginResponse { AccessToken = bearerToken }, request.BusinessGroupId, cancellationToken);

    /// <summary>The token's access for the business group of the request (header X-One-Business-Group-Id).</summary>
    public async Task<CoreAccessValidation> GetCurrentAccessAsync(string bearerToken, CancellationToken cancellationToken)
        => await ValidateAsync(bearerToken, _contextRequest.BusinessGroupId, cancellationToken);

    private async Task<OneAuthResult> BuildAuthResultAsync(OneLoginResponse response, int? businessGroupId, CancellationToken cancellationToken)
        => new()
        {
            Response = response,
            Validation = await ValidateAsync(response.AccessToken, businessGroupId, cancellationToken)
        };

    /// <summary>
    /// Both checks can add a message, and Allowed needs none. The context is returned even when
    /// access is refused.
    /// </summary>
    private async Task<CoreAccessValidation> ValidateAsync(string bearerToken, int? businessGroupId, CancellationToken cancellationToken)
    {
        var settings = (await _settings.GetCoreAsync(cancellationToken)).One;
        OneAccessContext context;
        try
        {
            context = await _one.GetAccessContextAsync(settings, bearerToken, businessGroupId, cancellationToken);
        }
        catch (OneIntegrationException exception) when (IsRefusal(exception))
        {
            return new CoreAccessValidation { Messages = [exception.Message] };
        }

        var messages = new List<string>();
        if (!context.ProductEnabled)
        {
            messages.Add($"Usuario sem acesso ao {settings.ProductCode} no One.");
        }

        if (context.RequiresTenantSelection)
        {
            messages.Add("Selecione o grupo empresarial para continuar.");
        }

        return new CoreAccessValidation
        {
            Allowed = messages.Count == 0,
            Messages = messages,
            RequiresTenantSelection = context.RequiresTenantSelection,
            Context = context
        };
    }

    /// <summary>
    /// A 500 or any other status is not caught by the callers' filters and reaches the caller as
    /// the exception.
    /// </summary>
    private static bool IsRefusal(OneIntegrationException exception)
        => exception.StatusCode is 400 or 401 or 403 or 404;

    private static OneAuthResult Refused(OneLoginResponse response, string message)
        => new() { Response = response, Validation = new CoreAccessValidation { Messages = [message] } };
}
