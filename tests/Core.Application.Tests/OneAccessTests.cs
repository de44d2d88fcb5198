/*
 * Checks sign-in and authorization against the python One server that OneStandIn runs: two-factor
 * login, a refused password, choosing among business groups, per-scope access for staff and common
 * users, the Gestores link needed for writes, and branch filtering by the context's CNPJs. Each
 * test builds new services from the shared OneStandIn, so only the server and its outbox are
 * shared between tests.
 */
using Core.Application.One;
using Core.Domain.One;
using Core.Domain.Products;

namespace Core.Application.Tests;

public sealed class OneAccessTests(OneStandIn one) : IClassFixture<OneStandIn>
{
    /// <summary>
    /// The three accounts the tests use: a staff user who needs two-factor, an operator linked to a
    /// Gestores user, and a user with two business groups.
    /// </summary>
    private const string Staff = "suporte@garrobex.example";
    private const string Operator = "operador@mercado.example";
    private const string Accountant = "contador@escritorio.example";

    [Fact]
    public async Task Login_that_needs_2fa_is_accepted_after_the_code_is_verified()
    {
        // A login that needs two-factor returns a challenge id and an empty access token.
        var login = await one.Access().LoginAsync(new OneLoginRequest { Email = Staff, Password = "suporte-123" }, default);
        Assert.True(login.Response.RequiresTwoFactor);
        Assert.Empty(login.Response.AccessToken);

        var wrong = await one.Access().VerifyTwoFactorAsync(login.Response.ChallengeId!, new OneTwoFactorVerifyRequest { Code = "x" }, default);
        Assert.False(wrong.Validation.Allowed);

        // The real code is read from the server's outbox by challenge id, after a wrong code has
        // been refused.
        var verified = await one.Access().VerifyTwoFactorAsync(login.Response.ChallengeId!, new OneTwoFactorVerifyRequest { Code = one.CodeFor(login.Response.ChallengeId!) }, default);
        Assert.NotEmpty(verified.Response.AccessToken);
        Assert.True(verified.Validation.Context!.IsStaff);
        // Even after verification, the staff context still requires a tenant selection.
        Assert.True(verified.Validation.RequiresTenantSelection);
    }

    [Fact]
    public async Task Wrong_password_is_refused_with_Ones_message()
    {
        var result = await one.Access().LoginAsync(new OneLoginRequest { Email = Operator, Password = "errada" }, default);

        // Every flag must be false, so the password error never turns into a two-factor or tenant
        // prompt.
        Assert.False(result.Validation.Allowed || result.Response.RequiresTwoFactor || result.Validation.RequiresTwoFactor || result.Validation.RequiresTenantSelection);
        Assert.Equal(["E-mail ou senha invalidos no One."], result.Validation.Messages);
    }

    [Fact]
    public async Task User_with_two_business_groups_selects_one()
    {
        var login = await one.Access().LoginAsync(new OneLoginRequest { Email = Accountant, Password = "contador-123" }, default);
        // With two groups and no selection, the login is held back for tenant selection instead of
        // being allowed.
        Assert.False(login.Validation.Allowed);
        Assert.True(login.Validation.RequiresTenantSelection);
        Assert.Equal([1, 2], login.Validation.Context!.BusinessGroups.Select(group => group.Id));

        // The token from that held-back login can still pick group 2, whose principal CNPJ becomes
        // the context's.
        var selected = await one.Access().ResolveContextAsync(login.Response.AccessToken, new OneContextRequest { BusinessGroupId = 2 }, default);
        Assert.True(selected.Validation.Allowed);
        Assert.Equal("98765432000198", selected.Validation.Context!.PrincipalCnpj);

        // Group 9 is not among the user's groups, so selecting it is refused.
        var foreign = await one.Access().ResolveContextAsync(login.Response.AccessToken, new OneContextRequest { BusinessGroupId = 9 }, default);
        Assert.False(foreign.Validation.Allowed);
    }

    [Fact]
    public async Task Settings_read_is_granted_to_staff_and_refused_to_a_common_user()
    {
        // Authorization(1) resolves the staff user's context with business group 1; the operator
        // below is checked with no group given.
        var staff = await one.Authorization(1).AuthorizeCoreAccessAsync(await one.TokenAsync(Staff, "suporte-123"), "core:settings:read", default);
        Assert.True(staff.Allowed);
        Assert.True(staff.User.IsStaff);
        Assert.Equal(1, staff.User.BusinessGroupId);

        var common = await one.Authorization().AuthorizeCoreAccessAsync(await one.TokenAsync(Operator, "operador-123"), "core:settings:read", default);
        Assert.False(common.Allowed);
        Assert.False(common.User.IsStaff);

        // An unknown token is refused even with an empty scope string.
        var expired = await one.Authorization().AuthorizeCoreAccessAsync("token-desconhecido", string.Empty, default);
        Assert.False(expired.Allowed);
    }

    [Fact]
    public async Task Gestores_write_needs_a_linked_Gestores_user()
    {
        // With no Gestores user link, the refusal carries a single message that names Gestores.
        var unlinked = await one.Authorization(1).AuthorizeGestoresWriteAsync(await one.TokenAsync(Accountant, "contador-123"), "core:fiscal-review:apply", default);
        Assert.False(unlinked.Allowed);
        Assert.Contains("Gestores", unlinked.Messages.Single());

        var linked = await one.Authorization().AuthorizeGestoresWriteAsync(await one.TokenAsync(Operator, "operador-123"), "core:fiscal-review:apply", default);
        Assert.True(linked.Allowed);
        Assert.Equal((7, 12, "OPERADOR"), (linked.User.GestoresUserId, linked.User.GestoresPersonId, linked.User.GestoresLogin));
        Assert.Equal(["12345678000195", "12345678000357"], linked.User.AuthorizedCnpjs);
    }

    [Fact]
    public async Task Branches_are_filtered_to_the_contexts_CNPJs_by_digits()
    {
        var access = await one.Access().GetCurrentAccessAsync(await one.TokenAsync(Operator, "operador-123"), default);
        // Branch 2's CNPJ lacks the last two digits and branch 4 has none, so only branches 1 and
        // 3 survive once formatting is ignored.
        ProductBranch[] branches =
        [
            new() { Code = 1, Cnpj = "12.345.678/0001-95" },
            new() { Code = 2, Cnpj = "12.345.678/0002" },
            new() { Code = 3, Cnpj = "12.345.678/0003-57" },
            new() { Code = 4, Cnpj = null }
        ];

        Assert.Equal([1, 3], CoreBranchScopeMapper.FilterAuthorizedBranches(branches, access.Context).Select(branch => branch.Code));
        // Mapping from the context alone yields the same codes, 1 and 3.
        Assert.Equal([1, 3], CoreBranchScopeMapper.MapOneBranches(access.Context).Select(branch => branch.Code));
    }
}
