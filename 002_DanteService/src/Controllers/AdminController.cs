/*
 * Answers GET /versions with the version of the assembly holding this controller, with a cacheable
 * response.
 */
using System;
using Evvofen.Dante.Service.Models;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Evvofen.Dante.Service.Controllers;

[ApiController]
[Route("/")]
public class AdminController : ControllerBase
{
    /// <summary>
    /// Seconds, as ResponseCache reads Duration, so 36000 means ten hours.
    /// </summary>
    private const int CacheDuration = 36000;

    /// <summary>
    /// Gets the version of various components.
    /// </summary>
    [Route("/versions")]
    [HttpGet]
    [SwaggerOperation(OperationId = "GetVersions", Summary = "Gets all relevant versions of Dante software")]
    [ResponseCache(Duration = CacheDuration)]
    public ActionResult<Versions> GetVersions()
    {
        var severAssembly = GetType().Assembly;

        // DanteService is null when the assembly has no version.
        return new Versions
        {
            DanteService = severAssembly.GetName().Version?.ToString(),
        };
    }
}
