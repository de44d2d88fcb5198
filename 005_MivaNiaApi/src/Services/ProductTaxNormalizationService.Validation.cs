/*
 * Validates, maps and cross-checks product tax data for Gestores writes that run inside a
 * caller-supplied Npgsql connection and transaction. ResolveRegistrationAsync turns a queried
 * ProductCandidate into a normalization request with MapRegistrationTaxes and FormatConsultaCode,
 * checks CSTs and UFs, and passes it to NormalizeTransactionAsync.
 * ValidateSharedFiscalContextAsync refuses a write when the branches sharing the cadastro differ
 * in regime or configured scenario. ApplyDirectReturnFieldsAsync, RuleValuesMatchAsync and
 * VerifyRuleValuesAsync write or re-read rows in that same transaction and throw on any mismatch.
 */
using Microsoft.Extensions.Options;
using Core.Domain.Settings;
using Core.Domain.Products;
using MivaNia.Api.Models;
using Npgsql;
using System.Data.Common;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace MivaNia.Api.Services;
public sealed partial class ProductTaxNormalizationService : IProductTaxNormalizationService
{
    /// <summary>
    /// Yields the shared-branch UFs first, then the fallbacks, as NormalizeUpper results with
    /// blanks dropped and repeats skipped case-insensitively. First-seen order is kept, so shared
    /// ["SP","RJ"] with fallbacks ("rj","MG") yields SP, RJ and then the NormalizeUpper form of
    /// "MG".
    /// </summary>
    private static IEnumerable<string> DistinctIbsCbsUfs(IReadOnlyList<string> sharedBranchUfs, params string[] fallbackUfs)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var uf in sharedBranchUfs)
        {
            var normalized = NormalizeUpper(uf);
            if (!string.IsNullOrWhiteSpace(normalized) && seen.Add(normalized)) yield return normalized;
        }
        foreach (var uf in fallbackUfs)
        {
            var normalized = NormalizeUpper(uf);
            if (!string.IsNullOrWhiteSpace(normalized) && seen.Add(normalized)) yield return normalized;
        }
    }
    /// <summary>
    /// Rounds each percent column in place to 4 decimals, half away from zero, so 12.34565 becomes
    /// 12.3457. Only boxed decimals change; missing keys, nulls and other types are left as they
    /// are. The same dictionary instance is returned.
    /// </summary>
    private static Dictionary<string, object?> CompleteIbsCbsDefaults(Dictionary<string, object?> values)
    {
        foreach (var column in IbsCbsPercentColumns)
            if (values.TryGetValue(column, out var value) && value is decimal percent) values[column] = Math.Round(percent, 4, MidpointRounding.AwayFromZero);
        return values;
    }
    private static void ValidateProvidedRates(ProductTaxNormalizationRequestDto request)
    {
        // A null rate passes, and 0 and 100 are accepted. Anything below 0 or above 100 throws
        // instead of being clamped.
        void Percent(decimal?[] values)
        {
            if (values.Any(value => value is < 0 or > 100)) throw FiscalIntegrationMessages.Incomplete("percentuais entre 0 e 100, sem ajustar o valor recebido");
        }
        // Only sections present in the request are checked; a null Icms, PisCofins or IbsCbs block
        // is skipped entirely.
        if (request.Icms is not null) Percent([request.Icms.AliqIcms,request.Icms.AliqReducao,request.Icms.Pfcp,request.Icms.AliqIcmsSt,request.Icms.StReducao,request.Icms.AliqIcmsDiferido,request.Icms.Pcredpresumido]);
        if (request.PisCofins is not null) Percent([request.PisCofins.AliqPis,request.PisCofins.AliqCofins,request.PisCofins.AliqCredJPis,request.PisCofins.AliqCredJCofins,request.PisCofins.AliqCredFPis,request.PisCofins.AliqCredFCofins]);
        if (request.IbsCbs is not null) Percent([request.IbsCbs.AliqIbsEstadual,request.IbsCbs.ReducaoIbsEstadual,request.IbsCbs.AliqIbsMunicipal,request.IbsCbs.ReducaoIbsMunicipal,request.IbsCbs.AliqCbs,request.IbsCbs.ReducaoCbs,request.IbsCbs.Paliqefetregibsuf,request.IbsCbs.Paliqefetregibsmun,request.IbsCbs.Paliqefetregcbs]);
    }
    /// <summary>
    /// ICMS and PIS/COFINS ids are required by ResolveRegistrationAsync, while the IBS/CBS id stays
    /// nullable because that section may be absent.
    /// </summary>
    internal sealed record RegistrationTaxResolution(long IdCalcIcms,long IdFigura,long? IdCalcIbsCbs,IReadOnlyList<ProductTaxNormalizationChangeDto> Changes);
    internal async Task<RegistrationTaxResolution> ResolveRegistrationAsync(NpgsqlConnection connection,NpgsqlTransaction transaction,GestoresSettings settings,ProductRegistrationOptions options,long? productId,string auditUser,CancellationToken cancellationToken)
    {
        // PIS and COFINS must carry the same output CST because MapRegistrationTaxes maps only
        // CstSaidaPis into CstVenda.
        var candidate=options.Product;if(string.IsNullOrWhiteSpace(candidate.Icms.CstSaida)||string.IsNullOrWhiteSpace(candidate.PisCofins.CstSaidaPis)||candidate.PisCofins.CstSaidaPis!=candidate.PisCofins.CstSaidaCofins)throw new InvalidOperationException("A consulta precisa retornar ICMS e PIS/COFINS completos e compativeis. Nenhuma tributacao sera copiada de outro produto.");
        // The candidate UF must equal the operational branch UF and every shared-branch UF, so a
        // query made for one state is never written for a cadastro shared with another state.
        var context=await LoadProductTaxContextAsync(connection,transaction,settings.Branch,cancellationToken);var uf=candidate.Icms.UfOrigem.Trim().ToUpperInvariant();if(uf!=context.OperationalBranch.Uf.Trim().ToUpperInvariant()||context.SharedBranchUfs.Any(sharedUf=>sharedUf!=uf))throw new InvalidOperationException("A consulta fiscal precisa corresponder a UF das filiais compartilhadas. Consulte cada cenario antes de gravar; tributacao nao sera copiada entre UFs.");
        // A new product gets IdProduto 0 until NormalizeTransactionAsync resolves it.
        var tax=MapRegistrationTaxes(candidate,settings.Branch);tax.IdProduto=productId??0;ValidateRequest(tax);tax.UserName=auditUser;tax.Source="Core consulta";
        // Monitor settings override the CFOP rules and CST/CSOSN mappings when available;
        // otherwise the integration defaults apply.
        tax.IcmsCfopRules=_monitorData?.GetSettings().IcmsCfopRules??IntegrationSettingsDefaults.IcmsCfopRules;tax.IcmsCstCsosnMappings=_monitorData?.GetSettings().IcmsCstCsosnMappings??IntegrationSettingsDefaults.IcmsCstCsosnMappings;
        // The previous audit user is saved here and restored in the finally block, so nested or
        // later calls see their own value even when normalization throws.
        var previous=RegistrationAuditUser.Value;RegistrationAuditUser.Value=auditUser;
        try
        {
            // With no productId, a new product is described from the candidate under the cadastro
            // branch; with an id, null is passed.
            ProductTaxProduct? product=productId is not null?null:new(0,settings.CadastroBranch,"",candidate.Description,candidate.Barcode,candidate.Ncm,candidate.Cest,null,null,null);
            var outcome=await NormalizeTransactionAsync(connection,transaction,tax,product,cancellationToken);
            // If the cadastro branch resolved during normalization differs from the one in
            // settings, the write is rejected so the user can refresh the query first.
            if(outcome.CadastroBranch!=settings.CadastroBranch)throw new InvalidOperationException("A filial de cadastro mudou. Atualize a consulta antes de gravar.");
            var icms=outcome.Product.IdCalcIcms??throw new InvalidOperationException("ICMS nao resolvido.");var pis=outcome.Product.IdFigura??throw new InvalidOperationException("PIS/COFINS nao resolvido.");
            return new(icms,pis,outcome.Product.IdCalcIbsCbs,outcome.Changes);
        }finally{RegistrationAuditUser.Value=previous;}
    }
    /// <summary>
    /// Returns null for blank input; otherwise it trims the value and left-pads it with zeros to
    /// size. For example, "60" with size 3 becomes "060", while "1000" or "6A" throws.
    /// </summary>
    private static string? FormatConsultaCode(string? value,int size)
    {
        if(string.IsNullOrWhiteSpace(value))return null;var trimmed=value.Trim();
        if(!trimmed.All(char.IsDigit)||trimmed.Length>size)throw new InvalidOperationException("Codigo fiscal invalido na consulta cadastral.");
        return trimmed.PadLeft(size,'0');
    }
    /// <summary>
    /// Copies the candidate field by field into the request and puts its LegalBasis in every
    /// section. ICMS CST goes through FormatConsultaCode. IBS/CBS is omitted when its CST is blank,
    /// and its Nfe and Nfce parts are set only when the candidate has them.
    /// </summary>
    internal static ProductTaxNormalizationRequestDto MapRegistrationTaxes(ProductCandidate p,int branch)=>new()
    {
        CodFilialOperacional=branch,
        Icms=new(){UfOrigem=p.Icms.UfOrigem,UfDestino=p.Icms.UfDestino,Cfop=p.Icms.Cfop,Tipo=p.Icms.Tipo,IdSubTipo=p.Icms.IdSubTipo,Cst=FormatConsultaCode(p.Icms.CstSaida,3),Csosn=p.Icms.Csosn,AliqIcms=p.Icms.AliquotaSaida,AliqReducao=p.Icms.ReducaoSaida,Pfcp=p.Icms.Fecp,Mva=p.Icms.Mva,AliqIcmsSt=p.Icms.AliquotaSt,StReducao=p.Icms.ReducaoSt,Modbc=p.Icms.Modbc,Cbenef=p.Cbenef,AliqIcmsDiferido=p.Icms.AliquotaIcmsDiferido,AliqIcmsMonofasico=p.Icms.AliquotaIcmsMonofasico,Ccredpresumido=p.Icms.CcredPresumido,Pcredpresumido=p.Icms.PercentualCredPresumido,CalcularIcmsDesonerado=p.Icms.CalcularIcmsDesonerado,FundamentoLegal=p.LegalBasis},
        PisCofins=new(){CstVenda=p.PisCofins.CstSaidaPis,AliqPis=p.PisCofins.AliquotaSaidaPis,AliqCofins=p.PisCofins.AliquotaSaidaCofins,NatRec=p.PisCofins.NaturezaReceita,CstCompraJ=p.PisCofins.CstEntradaPis,AliqCredJPis=p.PisCofins.AliquotaEntradaPis,AliqCredJCofins=p.PisCofins.AliquotaEntradaCofins,CstCompraF=p.PisCofins.CstCompraPessoaFisica,AliqCredFPis=p.PisCofins.AliquotaCreditoPessoaFisicaPis,AliqCredFCofins=p.PisCofins.AliquotaCreditoPessoaFisicaCofins,TpCredPj=p.PisCofins.TipoCreditoPessoaJuridica,TpCredPf=p.PisCofins.TipoCreditoPessoaFisica,TpCredDev=p.PisCofins.TipoCreditoDevolucao,CstVendaSuframa=p.PisCofins.CstVendaSuframa,NatRecSuf=p.PisCofins.NaturezaReceitaSuframa,CstDevFornecedor=p.PisCofins.CstDevolucaoFornecedor,CstDevCliente=p.PisCofins.CstDevolucaoCliente,NatRecDev=p.PisCofins.NaturezaReceitaDevolucao,FundamentoLegal=p.LegalBasis},
        IbsCbs=string.IsNullOrWhiteSpace(p.IbsCbs.CstIbsCbs)?null:new(){UfOrigem=p.IbsCbs.UfOrigem,CstIbsCbs=p.IbsCbs.CstIbsCbs,Classtrib=p.IbsCbs.Classtrib,AliqIbsEstadual=p.IbsCbs.AliqIbsEstadual,ReducaoIbsEstadual=p.IbsCbs.ReducaoIbsEstadual,AliqIbsMunicipal=p.IbsCbs.AliqIbsMunicipal,ReducaoIbsMunicipal=p.IbsCbs.ReducaoIbsMunicipal,AliqCbs=p.IbsCbs.AliqCbs,ReducaoCbs=p.IbsCbs.ReducaoCbs,Cstreg=p.IbsCbs.Cstreg,Cclasstribreg=p.IbsCbs.Cclasstribreg,Paliqefetregibsuf=p.IbsCbs.Paliqefetregibsuf,Paliqefetregibsmun=p.IbsCbs.Paliqefetregibsmun,Paliqefetregcbs=p.IbsCbs.Paliqefetregcbs,Nfe=p.IbsCbs.Nfe is null?null:new(){UfDestino=p.IbsCbs.Nfe.UfDestino,Tipo=p.IbsCbs.Nfe.Tipo,IdSubTipo=p.IbsCbs.Nfe.IdSubTipo},Nfce=p.IbsCbs.Nfce is null?null:new(){TipoDocumento=p.IbsCbs.Nfce.TipoDocumento},FundamentoLegal=p.LegalBasis}
    };

    private async Task ValidateSharedFiscalContextAsync(NpgsqlConnection connection,NpgsqlTransaction transaction,ProductTaxNormalizationRequestDto request,int cadastroBranch,CancellationToken token)
    {
        // The check runs only when an expected EAN is given and at least one tax section is
        // present.
        if(request.ExpectedEan is null||(request.Icms is null&&request.PisCofins is null&&request.IbsCbs is null))return;
        var branches=new List<(int Id,string Uf,string Regime)>();
        // Selects the cadastro, operational and actively shared branches that are not deleted. A
        // missing or blank sit counts as 'A'. Regime fields are read through to_jsonb so absent
        // columns yield null, and FOR SHARE keeps these rows stable until the transaction ends.
        await using var command=new NpgsqlCommand("""
select f.cod_filial,upper(trim(coalesce(f.uf,''))),to_jsonb(f)::text
from cad_filiais f where f.data_ex is null
  and coalesce(upper(nullif(trim(to_jsonb(f)->>'sit'),'')),'A')='A'
  and (f.cod_filial=@cadastro or f.cod_filial=@operational or f.cod_filial in
    (select filial_comp from cad_filiais_compartilhar_dados c where c.cod_filial=@cadastro
     and coalesce(upper(nullif(trim(to_jsonb(c)->>'sit'),'')),'A')='A'))
for share;
""",connection,transaction);
        command.Parameters.AddWithValue("cadastro",cadastroBranch);
        command.Parameters.AddWithValue("operational",request.CodFilialOperacional);
        await using var reader=await command.ExecuteReaderAsync(token);
        while(await reader.ReadAsync(token))
        {
            using var document=JsonDocument.Parse(reader.GetString(2));
            string? Value(string name)=>document.RootElement.TryGetProperty(name,out var property)&&property.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)?property.ToString():null;
            // The regime comes from crt, with the other regime columns passed as fallbacks to
            // FiscalRegimeMapper.Resolve.
            branches.Add((reader.GetInt32(0),reader.GetString(1),FiscalRegimeMapper.Resolve(Value("crt"),[Value("regime_tributario"),Value("cod_regime_tributario"),Value("regime")])));
        }
        // Fewer than two active branches means nothing is shared, so there is nothing to conflict
        // with.
        if(branches.Count<2)return;
        var operational=branches.SingleOrDefault(b=>b.Id==request.CodFilialOperacional);
        // PIS/COFINS or IBS/CBS changes reach every sharing branch. An ICMS-only change is checked
        // only against branches in the operational UF.
        var ufsToValidate=request.PisCofins is not null||request.IbsCbs is not null?branches:branches.Where(b=>b.Uf==operational.Uf).ToList();
        var configuration=_monitorData?.GetSettings().Branches;
        var configured=configuration?.FirstOrDefault(b=>b.BranchId==request.CodFilialOperacional.ToString());
        // This only applies when the operational branch is configured. A validated branch
        // conflicts if its configuration differs in Perfil or TipoAtividade, compared trimmed and
        // case-insensitively. With ICMS in the request, a same-UF branch also conflicts when its
        // normalized default output code differs. Branches without a configuration entry never
        // conflict.
        var scenarioConflict=configured is not null&&ufsToValidate.Any(b=>configuration!.Any(other=>other.BranchId==b.Id.ToString()&&(!string.Equals(other.Perfil?.Trim(),configured.Perfil?.Trim(),StringComparison.OrdinalIgnoreCase)||!string.Equals(other.TipoAtividade?.Trim(),configured.TipoAtividade?.Trim(),StringComparison.OrdinalIgnoreCase)||request.Icms is not null&&b.Uf==operational.Uf&&MivaNia.Api.Models.FiscalScenarioConfiguration.NormalizeOutputCode(other.DefaultOutputCode)!=MivaNia.Api.Models.FiscalScenarioConfiguration.NormalizeOutputCode(configured.DefaultOutputCode))));
        // A blank regime on the operational branch or any validated branch counts as a conflict,
        // just like a different regime.
        if(ufsToValidate.Count>1&&(string.IsNullOrWhiteSpace(operational.Regime)||ufsToValidate.Any(b=>string.IsNullOrWhiteSpace(b.Regime)||b.Regime!=operational.Regime)||scenarioConflict))
            throw new FiscalIntegrationFailure("configuration","shared_fiscal_context_conflict","Este cadastro é compartilhado por filiais com regimes ou cenários fiscais diferentes, ou ainda não confirmados. A correção ficou pendente para evitar alterar a tributação de outra filial. Confira o compartilhamento e os cenários no Gestores antes de consultar novamente.",false);
    }
    

    private static async Task ApplyDirectReturnFieldsAsync(NpgsqlConnection connection,NpgsqlTransaction transaction,TableSchema schema,long productId,ProductTaxNormalizationRequestDto request,List<ProductTaxNormalizationChangeDto> changes,CancellationToken token)
    {
        foreach(var (field,value) in request.DirectReturnFields)
        {
            // Only these three column names are accepted, because the field name is interpolated
            // into the SQL text.
            if(field is not ("ncm"or"cest"or"participa_lei_224_2025"))throw FiscalIntegrationMessages.Identity();
            if(!schema.HasColumn(field))throw new FiscalIntegrationFailure("gestores","unsupported_schema",$"O Gestores não oferece o campo {field}. Esta transação foi desfeita; confira a versão do cadastro.",false);
            await using var read=new NpgsqlCommand($"select {field}::text from est_produto where id_produto=@id",connection,transaction);
            read.Parameters.AddWithValue("id",productId);
            // A null column reads as an empty string.
            var before=await read.ExecuteScalarAsync(token) is { } raw?raw.ToString()??"":"";
            // Values equal after trimming and ignoring case are skipped without a write or a
            // change entry.
            if(before.Trim().Equals(value.Trim(),StringComparison.OrdinalIgnoreCase))continue;
            var assignments=new List<string>{field+"=@value"};
            // Audit columns are set only where the schema has them.
            if(schema.HasColumn("data_al"))assignments.Add("data_al=current_date");
            if(schema.HasColumn("hora_al"))assignments.Add("hora_al=current_time(0)");
            if(schema.HasColumn("use_al"))assignments.Add("use_al=@user");
            await using var write=new NpgsqlCommand($"update est_produto set {string.Join(",",assignments)} where id_produto=@id",connection,transaction);
            write.Parameters.AddWithValue("id",productId);write.Parameters.AddWithValue("value",value);write.Parameters.AddWithValue("user",request.UserName??IntegrationUser);
            await write.ExecuteNonQueryAsync(token);
            // The same select runs again after the update. Unlike the skip test, this comparison
            // is case-sensitive after trimming, and any difference throws so the caller's
            // transaction is undone.
            var after=(await read.ExecuteScalarAsync(token))?.ToString()?.Trim();
            if(after!=value.Trim())throw new FiscalIntegrationFailure("gestores","readback_mismatch",$"A conferência após a gravação encontrou diferença no campo {field}. Esta transação foi desfeita; o item permanece pendente.",false);
            changes.Add(new($"{field.ToUpperInvariant()}", field,null,0,false,"Campo fiscal conferido após a gravação.",before,value));
        }
    }
    private static async Task<bool> RuleValuesMatchAsync(NpgsqlConnection connection,NpgsqlTransaction transaction,TableSchema schema,string idColumn,long id,Dictionary<string,object?> expected,CancellationToken token)
    {
        // Lists expected keys with non-empty values and no matching column. An id_sub_tipo of zero
        // is tolerated without its column; a nonzero one is not.
        var unsupported=expected.Where(p=>!IsEmptyValue(p.Value)&&!schema.HasColumn(p.Key)&&(p.Key!="id_sub_tipo"||Convert.ToDecimal(p.Value)!=0)).Select(p=>p.Key).ToArray();
        if(unsupported.Length>0)throw new FiscalIntegrationFailure("gestores","unsupported_schema",$"O cadastro Gestores não oferece os campos necessários para este retorno: {string.Join(", ",unsupported)}. A transação foi desfeita; confira a versão e o diagnóstico fiscal.",false);
        // Only the row with this id is tested. AddComparisonPredicates appends one condition per
        // expected value, and a row is returned only when all of them hold.
        List<string> conditions=[$"t.{idColumn} = @id"];var parameters=new Dictionary<string,object?>{["id"]=id};
        AddComparisonPredicates(conditions,parameters,schema,"t",expected,[]);
        var query=$"select t.{idColumn} from {schema.Table} t where {string.Join(" and ",conditions)} limit 1;";
        return await ExecuteNullableLongAsync(connection,transaction,query,parameters,token) is not null;
    }
    private static async Task VerifyRuleValuesAsync(NpgsqlConnection connection,NpgsqlTransaction transaction,TableSchema schema,string idColumn,long id,Dictionary<string,object?> expected,CancellationToken token)
    {
        // When the row with this id does not match every expected value, this throws
        // readback_mismatch.
        if(!await RuleValuesMatchAsync(connection,transaction,schema,idColumn,id,expected,token))throw new FiscalIntegrationFailure("gestores","readback_mismatch","A conferência após a gravação encontrou dados diferentes do retorno esperado. Esta transação foi desfeita; o item permanece pendente.",false);
    }
}
