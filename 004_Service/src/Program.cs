using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using PostgresBackup.Service;

// Runs as a Windows service when started by the SCM; otherwise runs as a console host for debugging.

var builder = Host.CreateApplicationBuilder(args);
// The service name must match the one the service was installed under.
builder.Services.AddWindowsService(options => options.ServiceName = SchedulerWorker.ServiceName);
// The worker starts with the host and is cancelled when the service stops.
builder.Services.AddHostedService<SchedulerWorker>();
builder.Build().Run();
