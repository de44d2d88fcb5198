/*
 * One product field's tax counter change, recording its previous and current values.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed record ProductTaxCounterChange(
    string ProductCode,
    string FieldName,
    string PreviousValue,
    string CurrentValue);
