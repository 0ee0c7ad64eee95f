/*
 * Checks how ActivationAuthService reacts when the activation server refuses, using an in-memory
 * credential store and a client built with a refusal message. The class belongs to the "activation
 * state" collection, so xUnit does not run it in parallel with the other tests in that collection,
 * which share the saved activation state.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Services;

namespace ObvaVo.AITools.App.Tests;

[Collection("activation state")]
public class ActivationAuthServiceTests : ActivationStateTest
{
    /// <summary>
    /// A token would be stored under this credential target, and the Theory asserts that nothing is
    /// written there after a refusal.
    /// </summary>
    private const string Target = "ObvaVo.AITools:BoostToken";
    private readonly MemoryCredentialStore _store = new();

    private ActivationAuthService Auth(RefusingActivationsClient client) =>
        new(_store, client, Host(), NullLogger<ActivationAuthService>.Instance);

    [Fact]
    public async Task Stored_token_that_is_no_unexpired_JWT_is_not_used_the_server_is_asked_and_its_refusal_comes_back()
    {
        // A stored token that is not an unexpired JWT, together with an old unlock code, must not
        // stop the server being asked. Exactly one call is made, and the refusal maps to Unknown.
        _store.Tokens[Target] = "stored-token";
        ActivationStateStore.SaveUnlockCode("OLD");
        var client = new RefusingActivationsClient("Server busy");

        var auth = Auth(client);

        Assert.Null(await auth.EnsureAuthenticatedAsync());
        Assert.Equal(1, client.Calls);
        Assert.Equal(ActivationFailureReason.Unknown, auth.LastActivationFailure);
    }

    /// <summary>
    /// Only the upgrade message sets RequiresUpgrade, and in that case LastActivationFailure stays
    /// null. Other messages map by their wording, so both "No license available" and "none
    /// available" give NoLicensesAvailable.
    /// </summary>
    [Theory]
    [InlineData("Subscription upgrade required", true, null)]
    [InlineData("No license available for edition Pro", false, "NoLicensesAvailable")]
    [InlineData("All seats taken, none available", false, "NoLicensesAvailable")]
    [InlineData("Maintenance expired on 01/01/25", false, "MaintenanceExpired")]
    [InlineData("Your subscription has expired", false, "SubscriptionExpired")]
    [InlineData("Server busy", false, "Unknown")]
    public async Task Refusals_set_upgrade_or_the_mapped_reason(string message, bool upgrade, string? reason)
    {
        var auth = Auth(new RefusingActivationsClient(message));

        Assert.Null(await auth.EnsureAuthenticatedAsync());
        Assert.Equal(upgrade, auth.RequiresUpgrade);
        Assert.Equal(reason, auth.LastActivationFailure?.ToString());
        Assert.False(_store.Tokens.ContainsKey(Target));
    }
}
