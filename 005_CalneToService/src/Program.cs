/*
 * Starts CalneTo Service. Under the Windows service manager it runs as the service CalneToService;
 * anywhere else the same program runs as a console process. The one hosted service is
 * ProtectionHost. Started with --remove, it undoes everything the service put in place and exits,
 * which is how the removal flow takes the service's traces away before its files go.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CalneTo.Service;

if (args.Contains("--remove", StringComparer.OrdinalIgnoreCase))
{
    using var logs = LoggerFactory.Create(logging => logging.AddSimpleConsole());
    ProtectionHost.RemoveAll(logs.CreateLogger("CalneTo.Service"));
    return;
}

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "CalneToService");
builder.Services.AddHostedService<ProtectionHost>();
builder.Build().Run();
