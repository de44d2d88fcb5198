/*
 * Request records for previewing and applying inclusion and exception text; applying also accepts
 * an optional preview fingerprint.
 */
namespace MivaNia.Api.Models;

public sealed record Lc224PreviewRequestDto(
    string? InclusionText,
    string? ExceptionText,
    string? BranchId = null);

public sealed record Lc224ApplyRequestDto(
    string? InclusionText,
    string? ExceptionText,
    string? BranchId = null,
    string? PreviewFingerprint = null);
