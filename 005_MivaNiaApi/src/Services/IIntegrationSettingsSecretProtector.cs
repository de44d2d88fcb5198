/*
 * Contract for the secrets held in integration settings. Single values are protected and
 * unprotected as strings, and whole settings objects are protected, unprotected, checked or
 * redacted. RestoreRedactedSecrets merges a proposed object with the current one, for both the
 * integration and the Gestores settings types.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IIntegrationSettingsSecretProtector
{
    string ProtectValue(string value);
    string UnprotectValue(string value);
    IntegrationSettingsDto Protect(IntegrationSettingsDto settings);
    IntegrationSettingsDto Unprotect(IntegrationSettingsDto settings);
    bool HasUnprotectedSecrets(IntegrationSettingsDto settings);
    IntegrationSettingsDto Redact(IntegrationSettingsDto settings);
    IntegrationSettingsDto RestoreRedactedSecrets(IntegrationSettingsDto proposed, IntegrationSettingsDto current);
    GestoresConnectionSettingsDto RestoreRedactedSecrets(GestoresConnectionSettingsDto proposed, GestoresConnectionSettingsDto current);
}
