using System.Net.Http.Json;
using Evvofen.Dante.Service.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Evvofen.Dante.Service.Tests;

public class AdminTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public AdminTests(WebApplicationFactory<Program> factory) => _factory = factory;

    [Fact]
    public async Task Versions_reports_the_service_version()
    {
        var versions = await _factory.CreateClient().GetFromJsonAsync<Versions>("/dante/versions");

        Assert.Equal(typeof(Program).Assembly.GetName().Version!.ToString(), versions!.DanteService);
    }
}
