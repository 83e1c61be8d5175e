/*
 * Hosts the service's controllers and Swagger on localhost port 17436 under the /dante path base.
 * Before the host runs, it reads two optional Dante settings into static fields. It starts the
 * DanteModule singleton once the app has started and disposes it when the app is stopping.
 */
using System.Net;
using Evvofen.Dante.Service.Controllers;
using Evvofen.Dante.Service.DanteApi;
using Evvofen.Dante.Service.Discovery;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:17436");
builder.Services.AddControllers();
builder.Services.AddSwaggerGen(o => o.EnableAnnotations());

var app = builder.Build();
app.UsePathBase("/dante");
app.UseRouting();
app.UseSwagger();
app.UseSwaggerUI();
app.MapControllers();

if (app.Configuration["Dante:MdnsEndpoint"] is { } mdns) DanteDiscoveryServer.MdnsEndpoint = IPEndPoint.Parse(mdns);
RouteController.UsePreexistingRoutes = app.Configuration.GetValue<bool>("Dante:UsePreexistingRoutes");
app.Lifetime.ApplicationStarted.Register(() => DanteModule.DefaultInstance().Start());
app.Lifetime.ApplicationStopping.Register(() => DanteModule.DefaultInstance().Dispose());
app.Run();

public partial class Program;
