/*
 * Immutable record for one CNPJ root: label, branch count, and read-only lists of CNPJs and
 * regimes.
 */
using System.Collections.Generic;

namespace MivaNia.Sped.Api.Models;

public sealed record SpedCompanyRootDto(
    string            CnpjRoot,
    string            Label,
    int               BranchCount,
    IReadOnlyList<string> Cnpjs,
    IReadOnlyList<string> Regimes);
