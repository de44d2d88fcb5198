/*
 * Counts of captured and unavailable tokens, with a message.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed record MixFiscalTokenCaptureResult(
    int Captured,
    int Unavailable,
    string Message);
