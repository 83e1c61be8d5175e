/*
 * Asks the running service for /dante/versions and expects its DanteService field to equal the
 * version of the assembly that holds the service's Program.
 */
using System.Net.Http.Json;
using Evvofen.Dante.Service.Models;
using Xunit;

namespace Evvofen.Dante.Service.Tests;

[Collection("Dante")]
public class AdminTests(DanteServiceFixture service)
{
    [Fact]
    public async Task Versions_reports_the_service_version()
    {
        var versions = await service.CreateClient().GetFromJsonAsync<Versions>("/dante/versions");

        Assert.Equal(typeof(Program).Assembly.GetName().Version!.ToString(), versions!.DanteService);
    }
}
