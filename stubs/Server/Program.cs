// Stand-in server for what the library talks to: MES, device hub, TCP remote relay and Modbus RTU
// slave in one program. Settings: --urls (default http://127.0.0.1:5080), --DevicePort (7790),
// --ManagerPort (7791), --serial PATH (starts the Modbus slave), --UnitId (1).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace StubServer
{
    public static class Program
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
            builder.Services.AddSignalR();
            builder.Services.AddSingleton<DeviceRegistry>();
            builder.Services.AddHostedService<TcpRelay>();
            if (!string.IsNullOrEmpty(builder.Configuration["serial"]))
                builder.Services.AddHostedService<ModbusSlave>();

            var app = builder.Build();
            Mes.Map(app);
            DeviceHub.Map(app);
            return app;
        }

        public static void Main(string[] args)
        {
            Create(args).Run();
        }
    }
}
