/*
 * Runs the Activations REST client against the in-process StubServer and checks three things: form
 * posts are read, refusal replies parse into Success false with their message, and a non-success
 * HTTP status surfaces as an exception.
 */
using Activations.SDK.Models;
using Activations.SDK.Services;
using Microsoft.AspNetCore.Builder;

namespace Activations.SDK.Tests;

/// <summary>
/// xUnit runs InitializeAsync before the class's first test and DisposeAsync after its last, so one
/// server on a free loopback port serves every test here.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;

    public async Task InitializeAsync() => App = await StubServices.StubServer.StartAsync();

    public Task DisposeAsync() => App.StopAsync();
}

public class ActivationsRestClientTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private ActivationsRestClient Client() => new(StubServices.StubServer.BaseUrl(server.App));

    private static EncryptedLicensesRequest Licenses(string pin = "pin") => new()
    {
        EncryptedCustomer = "cust", EncryptedPin = pin, ComputerID = "PC-42", Version = "11.0", Edition = "Professional", ComputerName = "host"
    };

    [Fact]
    public async Task Licenses_FormIsReadAndRefusalParsed()
    {
        using var client = Client();
        var reply = await client.LicensesAsync(Licenses());
        Assert.False(reply.Success);
        Assert.Equal("No license available for this edition.", reply.Message);
    }

    [Fact]
    public async Task Deactivate_FormIsReadAndRefusalParsed()
    {
        using var client = Client();
        var reply = await client.DeactivateLicensesAsync(new EncryptedDeactivationLicensesRequest
        {
            EncryptedCustomer = "cust", EncryptedPin = "pin", ComputerID = "PC-42", Version = "11.0", EncryptedUnlockCode = "code", Date = "01/02/26"
        });
        Assert.False(reply.Success);
        Assert.Equal("No activation found for this computer.", reply.Message);
    }

    [Fact]
    public async Task NonSuccessStatus_ThrowsWithBody()
    {
        using var client = Client();
        // An empty pin is the case expected to come back as 400, which the client must raise as
        // HttpRequestException whose message carries both the status code and the reply body.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.LicensesAsync(Licenses(pin: "")));
        Assert.Contains("400", ex.Message);
        Assert.Contains("Missing field EncryptedPin.", ex.Message);
    }
}
