/*
 * Records and checks per-branch fiscal conformance stamps for products in PostgreSQL.
 * SnapshotsAsync reads a product's identity and its ICMS, PIS/COFINS and IBS/CBS setup as JSON
 * text and hashes each topic into a fingerprint. RecordAsync stores those fingerprints for the
 * topics a request confirmed, and ReadAsync recomputes them and compares them with the stored
 * rows. A stamp counts as verified only while its fingerprint, its branch context hash and its
 * time against the product's latest send or receive all still match. Storage is created on demand,
 * either under an advisory lock or inside RecordAsync's transaction.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public static class FiscalConformanceEvidence
{
    /// <summary>
    /// Creates the stamp table once. It checks cheaply first, then runs the idempotent create under
    /// an advisory lock keyed on the table name, so concurrent callers do not race on the DDL.
    /// </summary>
    public static async Task EnsureStorageAsync(NpgsqlConnection connection, CancellationToken token)
    {
        await using (var exists = new NpgsqlCommand("select to_regclass('public.mivania_fiscal_conformance') is not null", connection))
            if ((bool)(await exists.ExecuteScalarAsync(token))!) return;
        await using (var lockCommand = new NpgsqlCommand("select pg_advisory_lock(hashtext('public.mivania_fiscal_conformance'))", connection))
            await lockCommand.ExecuteNonQueryAsync(token);
        try
        {
            await using var ensure = new NpgsqlCommand(StorageSql, connection);
            await ensure.ExecuteNonQueryAsync(token);
        }
        finally
        {
            await using var unlock = new NpgsqlCommand("select pg_advisory_unlock(hashtext('public.mivania_fiscal_conformance'))", connection);
            // The unlock ignores the caller's token so that a cancelled request still releases the
            // session-level lock on this connection.
            await unlock.ExecuteNonQueryAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Combines the fiscal context hash, the token alias hash, CNPJ, UF and default output code,
    /// joined by "|", and hashes the result. Stored stamps carry this value, so changing any of
    /// these branch settings makes ReadAsync stop matching older stamps.
    /// </summary>
    public static string Context(BranchIntegrationSettingsDto branch)
    {
        var material = ProductReturnApplicationService.FiscalContextHash(branch) + "|" +
                       ProductReturnApplicationService.CredentialHash(branch.TokenAlias) + "|" +
                       branch.Cnpj + "|" + branch.Uf + "|" + branch.DefaultOutputCode;
        return ProductReturnApplicationService.CredentialHash(material);
    }

    /// <summary>
    /// Yields true only when every one of the eight source tables exists. SnapshotSql depends on
    /// all of them.
    /// </summary>
    private static async Task<bool> SchemaAvailableAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, CancellationToken token)
    {
        await using var command = new NpgsqlCommand("""
                                                     select bool_and(to_regclass('public.'||name) is not null)
                                                     from unnest(array['est_produto','cad_filiais','cal_icms','cal_icms_uf',
                                                        'fis_figura','cal_ibs_cbs','cal_ibs_cbs_nfe','cal_ibs_cbs_nfce']) as name
                                                     """, connection, transaction);
        return (bool)(await command.ExecuteScalarAsync(token))!;
    }

    /// <summary>
    /// SHA-256 over the UTF-8 text identity, topic and body joined by newlines, returned as 64
    /// uppercase hex characters. The identity goes into every topic's hash, so a change to the
    /// product or branch row invalidates all topics at once.
    /// </summary>
    public static string Fingerprint(string identity, string topic, string body) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity + "\n" + topic + "\n" + body)));

    /// <summary>
    /// Walks the public properties of the object by reflection and recurses into nested
    /// reference-typed values. It fails on null, on whitespace strings and on an empty Nullable,
    /// which boxes to null. Only FundamentoLegal may be missing.
    /// </summary>
    public static bool HasCompleteReference(object? reference)
    {
        if (reference is null) return false;
        foreach (var property in reference.GetType().GetProperties())
        {
            if (property.Name == "FundamentoLegal") continue;
            var value = property.GetValue(reference);
            if (value is null || value is string s && string.IsNullOrWhiteSpace(s)) return false;
            if (!property.PropertyType.IsValueType && property.PropertyType != typeof(string) && !HasCompleteReference(value)) return false;
        }
        return true;
    }

    /// <summary>
    /// One product row from SnapshotSql, with one fingerprint per topic key: icms, ncm, cest,
    /// pis_cofins and ibs_cbs.
    /// </summary>
    private sealed record Snapshot(long Id, string Code, string Branch, Dictionary<string, string> Hashes);

    /// <summary>
    /// A stored fingerprint together with the server clock time at which it was recorded.
    /// </summary>
    public sealed record Stamp(string Fingerprint, DateTimeOffset VerifiedAt);

    /// <summary>
    /// The primary key keeps one stamp per branch, product and topic, which the upsert in
    /// RecordAsync relies on.
    /// </summary>
    private const string StorageSql = """
create table if not exists public.mivania_fiscal_conformance (
  branch_id integer not null,product_id bigint not null,product_code text not null,
  topic text not null, fingerprint text not null,context_hash text not null,verified_at timestamptz not null,
  primary key(branch_id,product_id,topic));
""";

    /// <summary>
    /// Detail rows are aggregated in the order of their JSON text, so the body and its hash stay
    /// stable whatever order the rows are returned in. The inner join on cad_filiais yields no rows
    /// for an unknown branch. Missing detail sets become an empty array rather than null.
    /// </summary>
    private const string SnapshotSql = """
with selected as materialized (
  select * from est_produto
  where (@id is null or id_produto=@id) and cod_produto::text=any(@codes)
), icms_details as (
  select t.id_calc_icms,jsonb_agg(to_jsonb(t) order by to_jsonb(t)::text) as body
  from cal_icms_uf t join (select distinct id_calc_icms from selected) k using(id_calc_icms)
  group by t.id_calc_icms
), ibs_nfe as (
  select t.id_calc_ibs_cbs,jsonb_agg(to_jsonb(t) order by to_jsonb(t)::text) as body
  from cal_ibs_cbs_nfe t join (select distinct id_calc_ibs_cbs from selected) k using(id_calc_ibs_cbs)
  group by t.id_calc_ibs_cbs
), ibs_nfce as (
  select t.id_calc_ibs_cbs,jsonb_agg(to_jsonb(t) order by to_jsonb(t)::text) as body
  from cal_ibs_cbs_nfce t join (select distinct id_calc_ibs_cbs from selected) k using(id_calc_ibs_cbs)
  group by t.id_calc_ibs_cbs
)
select p.id_produto,p.cod_produto::text,f.cod_filial::text,
  jsonb_build_object('product',jsonb_build_object('id',p.id_produto,'code',p.cod_produto,
    'cadastro',p.cod_filial,'ean',coalesce(nullif(p.cod_barra,''),p.cbarra),
    'ncm',p.ncm,'cest',p.cest,'active',p.inativo,'sit',to_jsonb(p)->>'sit','deleted',p.data_ex),
    'branch',to_jsonb(f))::text as identity,
  jsonb_build_object('link',p.id_calc_icms,'master',to_jsonb(ic),
    'details',coalesce(icd.body,'[]'::jsonb))::text as icms,
  jsonb_build_object('link',p.id_figura,'master',to_jsonb(pc))::text as pis_cofins,
  jsonb_build_object('link',p.id_calc_ibs_cbs,'master',to_jsonb(ib),
    'nfe',coalesce(ibn.body,'[]'::jsonb),
    'nfce',coalesce(ibc.body,'[]'::jsonb))::text as ibs_cbs
from selected p join cad_filiais f on f.cod_filial=@branch
left join cal_icms ic on ic.id_calc_icms=p.id_calc_icms
left join fis_figura pc on pc.id_figura=p.id_figura
left join cal_ibs_cbs ib on ib.id_calc_ibs_cbs=p.id_calc_ibs_cbs
left join icms_details icd on icd.id_calc_icms=p.id_calc_icms
left join ibs_nfe ibn on ibn.id_calc_ibs_cbs=p.id_calc_ibs_cbs
left join ibs_nfce ibc on ibc.id_calc_ibs_cbs=p.id_calc_ibs_cbs
""";
    /// <summary>
    /// Reads columns 0 to 6 by position: id, code, branch, identity, then the icms, pis_cofins and
    /// ibs_cbs bodies. A null id matches every product with one of the given codes.
    /// </summary>
    private static async Task<List<Snapshot>> SnapshotsAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, int branch, long? id, string[] codes, CancellationToken token)
    {
        await using var cmd = new NpgsqlCommand(SnapshotSql, connection, transaction) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("branch", branch);
        cmd.Parameters.Add("id", NpgsqlDbType.Bigint).Value = id ?? (object)DBNull.Value;
        cmd.Parameters.AddWithValue("codes", codes);
        var rows = new List<Snapshot>();
        await using var r = await cmd.ExecuteReaderAsync(token);
        while (await r.ReadAsync(token))
        {
            var identity = r.GetString(3);
            rows.Add(new Snapshot(r.GetInt64(0), r.GetString(1), r.GetString(2), new Dictionary<string, string>
            {
                ["icms"] = Fingerprint(identity, "icms", r.GetString(4)),
                ["ncm"] = Fingerprint(identity, "ncm", identity),
                ["cest"] = Fingerprint(identity, "cest", identity),
                ["pis_cofins"] = Fingerprint(identity, "pis_cofins", r.GetString(5)),
                ["ibs_cbs"] = Fingerprint(identity, "ibs_cbs", r.GetString(6))
            }));
        }
        return rows;
    }

    /// <summary>
    /// Stores stamps within the caller's transaction. It returns silently unless the reference is
    /// confirmed, EAN and context are present and the source schema exists.
    /// </summary>
    public static async Task RecordAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long id, string code, ProductTaxNormalizationRequestDto request, CancellationToken token)
    {
        if (!request.ConfirmedMixFiscalReference || string.IsNullOrWhiteSpace(request.ExpectedEan) || string.IsNullOrWhiteSpace(request.ConformanceContext) || !await SchemaAvailableAsync(connection, transaction, token)) return;

        var topics = new List<string>();
        if (HasCompleteReference(request.Icms)) topics.Add("icms");
        if (HasCompleteReference(request.PisCofins)) topics.Add("pis_cofins");
        if (HasCompleteReference(request.IbsCbs)) topics.Add("ibs_cbs");
        if (request.DirectReturnFields.ContainsKey("ncm")) topics.Add("ncm");
        if (request.DirectReturnFields.ContainsKey("cest")) topics.Add("cest");
        // No topic qualified, so no table is created and no snapshot is taken.
        if (topics.Count == 0) return;

        await using (var ensure = new NpgsqlCommand(StorageSql, connection, transaction))
            await ensure.ExecuteNonQueryAsync(token);

        var rows = await SnapshotsAsync(connection, transaction, request.CodFilialOperacional, id, [code], token);
        // Zero rows also throw, for example when the branch or the product/code pair is not found.
        // This rolls the caller toward failure instead of leaving stamps unwritten without notice.
        if (rows.Count != 1) throw new InvalidOperationException("Identidade ambígua na conferência fiscal.");
        foreach (var topic in topics)
        {
            await using var cmd = new NpgsqlCommand("""
insert into public.mivania_fiscal_conformance(branch_id,product_id,product_code,topic,fingerprint,context_hash,verified_at)
values(@branch,@id,@code,@topic,@hash,@context,clock_timestamp())
on conflict(branch_id,product_id,topic) do update set product_code=excluded.product_code,
  fingerprint=excluded.fingerprint,context_hash=excluded.context_hash,verified_at=excluded.verified_at;
""", connection, transaction);
            cmd.Parameters.AddWithValue("branch", request.CodFilialOperacional);
            cmd.Parameters.AddWithValue("id", id);
            cmd.Parameters.AddWithValue("code", code);
            cmd.Parameters.AddWithValue("topic", topic);
            cmd.Parameters.AddWithValue("hash", rows[0].Hashes[topic]);
            cmd.Parameters.AddWithValue("context", request.ConformanceContext);
            await cmd.ExecuteNonQueryAsync(token);
        }
    }

    /// <summary>
    /// Example: if the fingerprint matches, a stamp at 10:03 and a reference at 10:05 is not
    /// current. A stamp at 10:05 or later is current. With no reference time, only the fingerprint
    /// decides.
    /// </summary>
    public static bool IsCurrent(Stamp stamp, string current, DateTimeOffset? latestReference) =>
        stamp.Fingerprint == current && (latestReference is not { } t || stamp.VerifiedAt >= t);

    /// <summary>
    /// Builds a map keyed "branch|code" to topic → "verified" or "pending". Products without any
    /// matching stamp are left out entirely.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, Dictionary<string, string>>> ReadAsync(
        NpgsqlConnection connection,
        IReadOnlyList<ProductMonitorDto> products,
        IntegrationSettingsDto? settings,
        CancellationToken token)
    {
        var output = new Dictionary<string, Dictionary<string, string>>();
        // Missing settings, source tables or stamp table each yield an empty map rather than an
        // error.
        if (settings is null || !await SchemaAvailableAsync(connection, null, token)) return output;
        await using (var exists = new NpgsqlCommand("select to_regclass('public.mivania_fiscal_conformance') is not null", connection))
            if (!(bool)(await exists.ExecuteScalarAsync(token))!) return output;
        foreach (var group in products.GroupBy(p => p.BranchId))
        {
            if (!int.TryParse(group.Key, out var branch) || branch <= 0) continue;
            // SingleOrDefault throws if two enabled entries share the same branch id.
            var branchSettings = settings.Branches.SingleOrDefault(b => b.BranchId == group.Key && b.Enabled);
            if (branchSettings is null) continue;
            // Codes that occur more than once in the monitored list for this branch are dropped,
            // because they cannot be tied to a single product.
            var byCode = group.GroupBy(p => p.Code).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
            var stamps = new Dictionary<(long Id, string Topic), Stamp>();
            var snapshots = new HashSet<string>(StringComparer.Ordinal);
            await using (var cmd = new NpgsqlCommand("""
select product_id,topic,fingerprint,verified_at,product_code from public.mivania_fiscal_conformance
where branch_id=@branch and product_code=any(@codes) and context_hash=@context
""", connection))
            {
                cmd.Parameters.AddWithValue("branch", branch);
                cmd.Parameters.AddWithValue("codes", byCode.Keys.ToArray());
                // Only stamps written under the branch's current context hash are read. Stamps
                // from changed settings are ignored, so their topics show as pending.
                cmd.Parameters.AddWithValue("context", Context(branchSettings));
                await using var r = await cmd.ExecuteReaderAsync(token);
                while (await r.ReadAsync(token))
                {
                    stamps[(r.GetInt64(0), r.GetString(1))] = new Stamp(r.GetString(2), r.GetFieldValue<DateTimeOffset>(3));
                    snapshots.Add(r.GetString(4));
                }
            }
            if (stamps.Count == 0) continue;
            // Snapshots are taken only for codes that have at least one stamp. Any topic without a
            // stamp becomes pending.
            foreach (var row in await SnapshotsAsync(connection, null, branch, null, snapshots.ToArray(), token))
            {
                if (!byCode.TryGetValue(row.Code, out var product)) continue;
                var key = group.Key + "|" + row.Code;
                // A second database row with the same code marks the key with an empty map. Later
                // rows for that key leave it empty.
                if (output.ContainsKey(key)) { output[key] = []; continue; }
                output[key] = row.Hashes.ToDictionary(h => h.Key, h =>
                    stamps.TryGetValue((row.Id, h.Key), out var stamp) &&
                    IsCurrent(stamp, h.Value, product.SentAt is { } sent && product.ReceivedAt is { } received && sent > received ? product.SentAt : product.ReceivedAt ?? product.SentAt)
                        ? "verified" : "pending");
            }
        }
        return output;
    }
}
