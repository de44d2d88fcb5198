namespace MivaNia.Api.Models;

/// <summary>
/// Registro de preco recebido para gestao operacional.
/// </summary>
/// <param name="Id">Identificador interno do retorno de preco.</param>
/// <param name="BranchId">Codigo legado da filial Mix.</param>
/// <param name="BranchName">Nome da filial no cadastro local.</param>
/// <param name="BranchCnpj">CNPJ da filial recebido do Mix.</param>
/// <param name="ProductCode">Codigo legado do produto Mix.</param>
/// <param name="ProductDescription">Descricao local do produto.</param>
/// <param name="Barcode">Codigo de barras principal do produto.</param>
/// <param name="GroupId">Codigo do grupo Mix.</param>
/// <param name="GroupDescription">Descricao do grupo quando disponivel.</param>
/// <param name="SubgroupId">Codigo do subgrupo Mix.</param>
/// <param name="SubgroupDescription">Descricao do subgrupo quando disponivel.</param>
/// <param name="PreviousPrice">Preco anterior em reais.</param>
/// <param name="ReleasedPrice">Preco liberado em reais.</param>
/// <param name="Status">Status operacional do retorno.</param>
/// <param name="StatusLabel">Descricao amigavel do status.</param>
/// <param name="Message">Justificativa operacional do preco.</param>
/// <param name="ReturnedAt">Data/hora de recebimento na API.</param>
/// <param name="AppliedAt">Data/hora em que o admin aplicou o preco.</param>
/// <param name="ApprovedAt">Data/hora em que o gerente aprovou.</param>
/// <param name="ConfirmedAt">Data/hora em que o preco foi considerado aplicado.</param>
public sealed record PricingPriceReturnDto(
    long Id,
    string BranchId,
    string BranchName,
    string BranchCnpj,
    string ProductCode,
    string ProductDescription,
    string? Barcode,
    string GroupId,
    string? GroupDescription,
    string SubgroupId,
    string? SubgroupDescription,
    decimal PreviousPrice,
    decimal ReleasedPrice,
    string Status,
    string StatusLabel,
    string? Message,
    DateTimeOffset ReturnedAt,
    DateTimeOffset? AppliedAt,
    DateTimeOffset? ApprovedAt,
    DateTimeOffset? ConfirmedAt);

/// <summary>
/// Solicitacao de aprovacao gerencial em lote.
/// </summary>
/// <param name="PriceReturnIds">Identificadores internos dos retornos selecionados.</param>
public sealed record PricingPriceApprovalRequestDto(IReadOnlyList<long> PriceReturnIds);

/// <summary>
/// Resultado de uma alteracao em retorno de preco.
/// </summary>
/// <param name="Id">Identificador interno do retorno alterado.</param>
/// <param name="Status">Status interno final.</param>
/// <param name="StatusLabel">Descricao amigavel do status final.</param>
/// <param name="Message">Mensagem operacional do resultado.</param>
public sealed record PricingPriceMutationResultDto(long Id, string Status, string StatusLabel, string Message);

/// <summary>
/// Resultado de uma operacao em lote.
/// </summary>
/// <param name="Requested">Quantidade de itens solicitados.</param>
/// <param name="Updated">Quantidade de itens aprovados ou ignorados como nao pendentes.</param>
/// <param name="Failed">Quantidade de itens rejeitados ou com erro de status.</param>
/// <param name="Items">Resultado individual dos itens processados.</param>
/// <param name="Errors">Mensagens de validacao relevantes.</param>
public sealed record PricingPriceBatchMutationResultDto(
    int Requested,
    int Updated,
    int Failed,
    IReadOnlyList<PricingPriceMutationResultDto> Items,
    IReadOnlyList<string> Errors);
