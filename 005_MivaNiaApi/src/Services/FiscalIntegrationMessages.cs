/*
 * Defines one exception type that carries a failure source, a code and a retryable flag, plus
 * factory methods that build its Portuguese user-facing messages. Classify folds any exception
 * into that type. Existing failures pass through unchanged, and PostgreSQL errors are told apart
 * by their SqlState class. Other Npgsql and communication errors become retryable failures, and
 * anything else becomes a non-retryable generic message. Safe exposes only the classified message
 * text.
 */
using System.Net.Http;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>
/// Derives from InvalidOperationException, so handlers written for that type still catch it.
/// Retryable is false unless a factory passes true.
/// </summary>
public sealed class FiscalIntegrationFailure : InvalidOperationException
{
    public FiscalIntegrationFailure(string source, string code, string message, bool retryable = false)
        : base(message)
    {
        FailureSource = source;
        Code = code;
        Retryable = retryable;
    }

    public string FailureSource { get; }
    public string Code { get; }
    public bool Retryable { get; }
}

public static class FiscalIntegrationMessages
{
    /// <summary>
    /// The field list is inserted verbatim into the message, and the failure is not retryable.
    /// </summary>
    public static FiscalIntegrationFailure Incomplete(string fields) => new(
        "mixfiscal", "incomplete_response",
        "A resposta da MixFiscal não trouxe todos os dados necessários: " + fields + ". O item permanece pendente; os campos não informados não serão preenchidos automaticamente.");

    public static FiscalIntegrationFailure InvalidResponse() => new(
        "mixfiscal", "invalid_response",
        "A resposta da MixFiscal veio em um formato que não pôde ser validado. O retorno permanece pendente. Tente novamente mais tarde.",
        true);

    public static FiscalIntegrationFailure Identity() => new(
        "integration", "identity_changed",
        "O produto ou o cenário fiscal mudou desde a consulta. Por segurança, o retorno não foi aplicado. Consulte novamente este item.");

    /// <summary>
    /// 401 and 403 are reported as a configuration problem that is not retryable. 429 and every
    /// status of 500 or above are retryable. Anything else, including a 404 or a non-error status
    /// passed in, becomes provider_request_rejected with no retry.
    /// </summary>
    public static FiscalIntegrationFailure Http(int status) => status switch
    {
        401 or 403 => new FiscalIntegrationFailure("configuration", "provider_credentials", "A MixFiscal não autorizou a consulta. Confira a credencial e as permissões da filial."),
        429 => new FiscalIntegrationFailure("mixfiscal", "provider_rate_limit", "A MixFiscal informou que o limite de consultas foi atingido. A integração tentará novamente após uma pausa.", true),
        >= 500 => new FiscalIntegrationFailure("mixfiscal", "provider_unavailable", "A MixFiscal respondeu com uma indisponibilidade temporária. A consulta ficou pendente e poderá ser repetida.", true),
        _ => new FiscalIntegrationFailure("mixfiscal", "provider_request_rejected", "A MixFiscal não aceitou esta consulta. Confira a configuração da filial; se estiver correta, solicite a conferência do atendimento MixFiscal.")
    };

    /// <summary>
    /// Arms are tried top to bottom. PostgresException derives from NpgsqlException, so the two
    /// SqlState arms must stay above the NpgsqlException arm or they would never match. Class 42
    /// covers syntax or access-rule errors, and class 23 covers integrity-constraint violations.
    /// </summary>
    public static FiscalIntegrationFailure Classify(Exception ex)
    {
        return ex switch
        {
            FiscalIntegrationFailure fiscal => fiscal,
            GestoresSequenceIntegrityException sequence => new("gestores", "invalid_sequence", sequence.Message),
            PostgresException { SqlState: var sqlState } when sqlState.StartsWith("42", StringComparison.Ordinal) => new(
                "gestores", "database_schema",
                "A estrutura ou as permissões do banco Gestores/banco de apoio não permitem concluir esta correção. Confira a versão do cadastro e o diagnóstico técnico; o item permanece pendente."),
            PostgresException { SqlState: var sqlState } when sqlState.StartsWith("23", StringComparison.Ordinal) => new(
                "gestores", "database_constraint",
                "O Gestores não aceitou a gravação por uma regra de integridade do cadastro. Esta transação foi desfeita; confira o diagnóstico do produto."),
            NpgsqlException => new(
                "gestores", "database_unavailable",
                "Não foi possível concluir a operação no banco Gestores ou no banco de apoio. O retorno ficará pendente para conferência e recuperação.",
                true),
            HttpRequestException or TimeoutException or OperationCanceledException => new(
                "communication", "communication_interrupted",
                "A comunicação não foi concluída no tempo esperado. Não foi possível confirmar a origem da interrupção; a consulta ficou pendente.",
                true),
            _ => new("integration", "application_validation", "Não foi possível aplicar este retorno com segurança. Confira o diagnóstico fiscal do produto antes de repetir.")
        };
    }

    /// <summary>
    /// Unrecognised exceptions contribute only the generic text, never their own message.
    /// </summary>
    public static string Safe(Exception ex) => Classify(ex).Message;
}
