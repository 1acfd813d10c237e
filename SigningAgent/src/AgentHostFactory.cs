/*
 * Builds the signing agent's local web host: logging goes either to a file provider or to a
 * single-line console, Kestrel listens on the configured port, and CORS admits only the configured
 * origins. The given options and token service are registered as singletons, and the endpoints
 * receive them as parameters. A private-network preflight middleware runs ahead of CORS. Health,
 * certificate-listing and signing endpoints then call the token service and turn its exceptions
 * into HTTP status codes. The app is returned built but not started.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SigningAgent.Config;
using SigningAgent.Logging;
using SigningAgent.Signing;

namespace SigningAgent;

public static class AgentHostFactory
{
    public static WebApplication Build(AgentOptions agentOptions, bool useFileLogging, UsbTokenService tokenService)
    {
        var builder = WebApplication.CreateBuilder();
        // Removing the default providers means only the provider chosen below receives log output.
        builder.Logging.ClearProviders();
        if (useFileLogging)
        {
            builder.Logging.AddProvider(new FileLoggerProvider());
        }
        else
        {
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        }

        // Binding to loopback only keeps the endpoint unreachable from other machines.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, agentOptions.Port));

        builder.Services.AddCors(options =>
            options.AddPolicy("AllowConfiguredOrigins", policy =>
                policy.WithOrigins(agentOptions.AllowedOrigins)
                      .AllowAnyHeader()
                      .AllowAnyMethod()));

        // Because these are existing instances, every endpoint's UsbTokenService parameter
        // resolves to the object the caller passed in, not a new one.
        builder.Services.AddSingleton(agentOptions);
        builder.Services.AddSingleton(tokenService);

        var app = builder.Build();

        // Chrome's Private Network Access preflight isn't handled by dotnet's CORS middleware.
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.TryGetValue("Access-Control-Request-Private-Network", out var pna)
                && pna == "true")
            {
                // The header is added when the response starts, so it also lands on the preflight
                // reply that the CORS middleware writes.
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                    return Task.CompletedTask;
                });
            }
            // The middleware only registers a header callback and always continues, so it never
            // ends a request itself.
            await next();
        });

        // This middleware is registered after the private-network one, so that callback is already
        // attached when CORS writes a preflight reply.
        app.UseCors("AllowConfiguredOrigins");

        app.MapGet("/health", () => Results.Ok(new HealthResponseDto()));

        // Failures are logged and returned as 500 with the exception text appended to the message.
        app.MapGet("/certificates", (UsbTokenService tokenService) =>
        {
            try
            {
                var certs = tokenService.ListCertificates();
                return Results.Ok(new { certificates = certs });
            }
            catch (Exception ex)
            {
                app.Logger.LogError(ex, "Failed to list certificates");
                return Results.Json(new { message = "Không đọc được danh sách chứng thư số: " + ex.Message }, statusCode: 500);
            }
        });

        app.MapPost("/sign", (SignRequestDto request, UsbTokenService tokenService) =>
        {
            try
            {
                // Invalid Base64 throws FormatException, which ends in the generic 500 branch
                // rather than 400.
                var data = Convert.FromBase64String(request.DataToSignBase64);
                // Only exceptions from this call and the decoding above are mapped: a
                // TokenNotAvailableException gives 409, a SigningException gives 400, and anything
                // else is logged and gives 500.
                var signature = tokenService.Sign(request.CertificateId, data, request.DigestAlgorithm);
                // The raw signature bytes are Base64-encoded again for the JSON reply.
                return Results.Ok(new SignResponseDto { SignatureValueBase64 = Convert.ToBase64String(signature) });
            }
            catch (TokenNotAvailableException ex)
            {
                // Token and signing failures return the exception message as is and are not
                // logged.
                return Results.Json(new { message = ex.Message }, statusCode: 409);
            }
            catch (SigningException ex)
            {
                return Results.Json(new { message = ex.Message }, statusCode: 400);
            }
            catch (Exception ex)
            {
                app.Logger.LogError(ex, "Signing failed");
                return Results.Json(new { message = "Lỗi không xác định khi ký: " + ex.Message }, statusCode: 500);
            }
        });

        return app;
    }
}
