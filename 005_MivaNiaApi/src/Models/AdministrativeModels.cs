/*
 * Immutable value records describing a product's return-application result, its send preference, a
 * request to change that preference, and an acknowledgement version with its statement text.
 */
namespace MivaNia.Api.Models;

public sealed record ProductReturnApplicationItemDto(
    string BranchId,
    string ProductCode,
    string Status,
    string Message,
    IReadOnlyList<string> AppliedFields,
    IReadOnlyList<string> Modules)
{
    /// <summary>
    /// These three init-only properties sit outside the positional constructor, so they are set
    /// only through an object initializer and otherwise stay null, null and false.
    /// </summary>
    public string? FailureSource { get; init; }
    public string? FailureCode { get; init; }
    public bool Retryable { get; init; }
}

/// <summary>
/// Record equality compares every field, UpdatedAt included.
/// </summary>
public sealed record ProductSendPreferenceDto(
    string BranchId,
    string ProductCode,
    string Ean,
    string Ncm,
    string Barcode,
    bool DoNotSend,
    string Reason,
    string Source,
    DateTimeOffset UpdatedAt);

public sealed record ProductSendPreferenceUpdateDto(
    string BranchId,
    string BranchName,
    string BranchCnpj,
    string ProductCode,
    string ProductDescription,
    string Ean,
    string Ncm,
    string Barcode,
    bool DoNotSend,
    string Reason,
    string SignedBy,
    bool AcknowledgedConsequences,
    string AcknowledgementVersion);

public sealed record ProductSendPreferenceAcknowledgementDto(
    string Version,
    string Statement);
