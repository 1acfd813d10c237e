/*
 * Builds the local HTTP host through which browser pages list the certificates held by a token
 * service and ask it to sign data. The flag picks the log sink: a file provider, or single-line
 * console output. Kestrel binds only loopback on the configured port, and CORS admits only the
 * configured origins. The options and the passed-in token service are registered as singletons, so
 * the endpoint handlers receive them as parameters. The request pipeline runs the private-network
 * header middleware first, then CORS, then the three endpoints. The app is returned built but not
 * started.
 */
using SigningAgent.Config;
using SigningAgent.Logging;
using SigningAgent.Signing;

namespace SigningAgent;

public static class AgentHostFactory
{
    public static WebApplication Build(AgentOptions agentOptions, bool useFileLogging, UsbTokenService tokenService)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();

        // Removes the default providers so that only the provider chosen below receives log
        // output.
        builder.Logging.ClearProviders();
        if (useFileLogging)
        {
            builder.Logging.AddProvider(new FileLoggerProvider());
        }
        else
        {
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        }

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(System.Net.IPAddress.Loopback, agentOptions.Port);
        });

        builder.Services.AddCors(options =>
        {
            options.AddPolicy("AllowConfiguredOrigins", policy =>
            {
                // CORS compares the request's Origin header exactly, so an entry with a trailing
                // slash or a path would match nothing, and an empty array admits no cross-origin
                // page.
                policy.WithOrigins(agentOptions.AllowedOrigins)
                    .AllowAnyHeader()
                    .AllowAnyMethod();
            });
        });

        builder.Services.AddSingleton(agentOptions);
        builder.Services.AddSingleton(tokenService);

        WebApplication app = builder.Build();

        // Chrome's Private Network Access preflight requires the
        // Access-Control-Allow-Private-Network: true header — CORS alone is
        // not enough for a loopback request from a non-localhost origin.
        // MUST be registered BEFORE UseCors so it sits further out in the
        // middleware pipeline: short-circuited preflights (which UseCors
        // terminates) otherwise never reach code placed after it.
        app.Use(async (context, next) =>
        {
            // The header must be present with the exact value "true". Other requests pass through
            // unchanged.
            if (context.Request.Headers.TryGetValue("Access-Control-Request-Private-Network", out var value) && value == "true")
            {
                // OnStarting defers the write until the headers are sent. The header is therefore
                // added whether CORS ends the preflight or an endpoint writes the response.
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                    return Task.CompletedTask;
                });
            }
            await next();
        });

        app.UseCors("AllowConfiguredOrigins");

        app.MapGet("/health", () => Results.Ok(new HealthResponseDto()));

        // This tokenService parameter is resolved from the container per request and shadows the
        // Build argument. Both refer to the same registered singleton.
        app.MapGet("/certificates", (UsbTokenService tokenService) =>
        {
            try
            {
                var certificates = tokenService.ListCertificates();
                return Results.Ok(new { certificates });
            }
            catch (Exception ex)
            {
                app.Logger.LogError(ex, "Failed to list certificates");
                // Any failure becomes a 500 JSON body. It holds a fixed prefix followed by the
                // exception's own message.
                return Results.Json(new { error = "Không đọc được danh sách chứng thư số: " + ex.Message }, statusCode: 500);
            }
        });

        app.MapPost("/sign", (SignRequestDto request, UsbTokenService tokenService) =>
        {
            try
            {
                // Malformed or null Base64 throws an exception that is neither token type, so the
                // general catch turns it into a 500.
                byte[] dataToSign = Convert.FromBase64String(request.DataToSignBase64);
                byte[] signature = tokenService.Sign(request.CertificateId, dataToSign, request.DigestAlgorithm);
                return Results.Ok(new SignResponseDto { SignatureValueBase64 = Convert.ToBase64String(signature) });
            }
            catch (TokenNotAvailableException notAvailable)
            {
                // Catch order decides the status: the token-unavailable case gives 409, signing
                // errors give 400, and anything else is logged and gives 500.
                return Results.Json(new { error = notAvailable.Message }, statusCode: 409);
            }
            catch (SigningException signingException)
            {
                return Results.Json(new { error = signingException.Message }, statusCode: 400);
            }
            catch (Exception ex)
            {
                app.Logger.LogError(ex, "Signing failed");
                return Results.Json(new { error = "Lỗi không xác định khi ký: " + ex.Message }, statusCode: 500);
            }
        });

        // The caller still has to run the returned app.
        return app;
    }
}
