/*
 * Hosts the Worker as a hosted service, runnable as a Windows service.
 */
using Quadaren;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "Quadaren");
builder.Services.AddHostedService<Worker>();
builder.Build().Run();
