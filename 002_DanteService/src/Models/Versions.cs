/*
 * Holds a single settable version string, named DanteService.
 */
namespace Evvofen.Dante.Service.Models;

public class Versions
{
    public string DanteService { get; set; }
}
