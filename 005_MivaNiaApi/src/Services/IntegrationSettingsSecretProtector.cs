/*
 * Protects, redacts and restores the secret fields of integration settings: the Gestores password
 * and each branch's TokenAlias and TestToken. Protected values carry a text prefix so the code can
 * tell ciphertext from plaintext. Redact masks secrets for display. RestoreRedactedSecrets puts
 * the stored values back wherever a proposal still holds the mask.
 */
using System.Security.Cryptography;
using MivaNia.Api.Models;
using Microsoft.AspNetCore.DataProtection;

namespace MivaNia.Api.Services;

public sealed class IntegrationSettingsSecretProtector : IIntegrationSettingsSecretProtector
{
    public const string RedactedValue = "********";
    private const string ProtectedPrefix = "dp:v1:";
    private readonly IDataProtector _protector;

    public IntegrationSettingsSecretProtector(IDataProtectionProvider dataProtection)
    {
        // The purpose string isolates these payloads, so a protector created with a different
        // purpose cannot unprotect them.
        _protector = dataProtection.CreateProtector("MivaNia.IntegrationSettings.Secrets.v1");
    }

    public string ProtectValue(string value)
    {
        // Empty or already-prefixed values come back unchanged, so protecting twice never
        // double-wraps; null becomes empty.
        return string.IsNullOrEmpty(value) || value.StartsWith(ProtectedPrefix, StringComparison.Ordinal)
            ? value ?? string.Empty
            : ProtectedPrefix + _protector.Protect(value);
    }

    public string UnprotectValue(string value)
    {
        // Values without the prefix are treated as plaintext and returned as they are.
        if (string.IsNullOrEmpty(value) || !value.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
        {
            return value ?? string.Empty;
        }

        try
        {
            return _protector.Unprotect(value[ProtectedPrefix.Length..]);
        }
        catch (CryptographicException)
        {
            // A failed unprotect surfaces as LocalConfigurationException, and the
            // CryptographicException is not attached to it.
            throw new LocalConfigurationException();
        }
    }

    public IntegrationSettingsDto Protect(IntegrationSettingsDto settings) => settings with
    {
        Gestores = settings.Gestores with
        {
            Password = ProtectValue(settings.Gestores.Password)
        },
        Branches = (settings.Branches ?? []).Select(branch => branch with
        {
            TokenAlias = ProtectValue(branch.TokenAlias),
            TestToken = ProtectValue(branch.TestToken)
        }).ToArray()
    };

    public IntegrationSettingsDto Unprotect(IntegrationSettingsDto settings) => settings with
    {
        Gestores = settings.Gestores with
        {
            Password = UnprotectValue(settings.Gestores.Password)
        },
        Branches = (settings.Branches ?? []).Select(branch => branch with
        {
            TokenAlias = UnprotectValue(branch.TokenAlias),
            TestToken = UnprotectValue(branch.TestToken)
        }).ToArray()
    };

    /// <summary>
    /// True when any secret field is non-blank but lacks the prefix, for example a plaintext
    /// password that was saved directly.
    /// </summary>
    public bool HasUnprotectedSecrets(IntegrationSettingsDto settings)
    {
        return IsUnprotectedSecret(settings.Gestores.Password) ||
            (settings.Branches ?? []).Any(branch =>
                IsUnprotectedSecret(branch.TokenAlias) || IsUnprotectedSecret(branch.TestToken));
    }

    public IntegrationSettingsDto Redact(IntegrationSettingsDto settings) => settings with
    {
        Gestores = settings.Gestores with
        {
            Password = RedactValue(settings.Gestores.Password)
        },
        Branches = (settings.Branches ?? []).Select(branch => branch with
        {
            TokenAlias = RedactValue(branch.TokenAlias),
            TestToken = RedactValue(branch.TestToken)
        }).ToArray()
    };

    /// <summary>
    /// Each proposed branch is paired with the first current branch whose BranchId matches ignoring
    /// case. With no match, a masked value restores to empty.
    /// </summary>
    public IntegrationSettingsDto RestoreRedactedSecrets(
        IntegrationSettingsDto proposed,
        IntegrationSettingsDto current) => proposed with
    {
        Gestores = RestoreRedactedSecrets(proposed.Gestores, current.Gestores),
        Branches = (proposed.Branches ?? []).Select(branch =>
        {
            var currentBranch = current.Branches?.FirstOrDefault(item =>
                string.Equals(item.BranchId, branch.BranchId, StringComparison.OrdinalIgnoreCase));
            return branch with
            {
                TokenAlias = RestoreValue(branch.TokenAlias, currentBranch?.TokenAlias),
                TestToken = RestoreValue(branch.TestToken, currentBranch?.TestToken)
            };
        }).ToArray()
    };

    public GestoresConnectionSettingsDto RestoreRedactedSecrets(
        GestoresConnectionSettingsDto proposed,
        GestoresConnectionSettingsDto current) =>
        proposed with { Password = RestoreValue(proposed.Password, current.Password) };

    /// <summary>
    /// Blank secrets redact to empty, and any other value becomes the fixed mask, so a client sees
    /// only whether a secret is set.
    /// </summary>
    private static string RedactValue(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : RedactedValue;

    private static string RestoreValue(string? proposed, string? current)
    {
        // With proposed "********" and current "abc", the result is "abc"; a proposed "xyz" stays
        // "xyz"; a null proposal becomes empty.
        return string.Equals(proposed, RedactedValue, StringComparison.Ordinal) ? current ?? string.Empty : proposed ?? string.Empty;
    }

    private static bool IsUnprotectedSecret(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && !value.StartsWith(ProtectedPrefix, StringComparison.Ordinal);
    }
}
