/*
 * Builds and runs the web host. Serilog writes to a log file that rolls over each month,
 * controllers are mapped, and one ModbusService is shared by all requests. Requests that carry
 * HTTP Basic credentials are checked against the BasicAuthentication configuration section.
 */
using idunno.Authentication.Basic;
using Modbus_API.Services.ModbusFunctionsServer;
using Serilog;
using System.Security.Claims;

namespace Modbus_API;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // One log file a month: logs/ModbusAPI_logsYYYYMM.txt, the files the site manager lists.
        builder.Host.UseSerilog((context, configuration) => configuration
            .ReadFrom.Configuration(context.Configuration)
            .WriteTo.File(Path.Combine("logs", "ModbusAPI_logs.txt"), rollingInterval: RollingInterval.Month));

        builder.Services.AddControllers();
        // A single instance serves every request; ModbusService has no fields, and each call opens
        // its own client.
        builder.Services.AddSingleton<ModbusService>();

        var credentials = builder.Configuration.GetSection("BasicAuthentication");
        builder.Services.AddAuthentication("BasicAuthentication")
            .AddBasic("BasicAuthentication", options =>
            {
                // The service speaks plain http.
                options.AllowInsecureProtocol = true;
                options.Events = new BasicAuthenticationEvents
                {
                    OnValidateCredentials = context =>
                    {
                        // Both values are read from the configuration section at each check. When
                        // they don't match, Success is not called and no principal is set, so the
                        // request stays unauthenticated.
                        if (context.Username == credentials["UserName"] && context.Password == credentials["Password"])
                        {
                            var claims = new[] { new Claim(ClaimTypes.Name, context.Username, ClaimValueTypes.String, context.Options.ClaimsIssuer) };
                            context.Principal = new ClaimsPrincipal(new ClaimsIdentity(claims, context.Scheme.Name));
                            context.Success();
                        }
                        return Task.CompletedTask;
                    }
                };
            });
        builder.Services.AddAuthorization();

        var app = builder.Build();
        // Authentication must come before authorization so that the principal exists when access
        // is checked, and both must run before the controllers are reached.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.Run();
    }
}
