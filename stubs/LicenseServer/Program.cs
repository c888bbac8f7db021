// Stand-in for the remote licence functions that SupabaseLicenseApiClient posts to. A licence
// server's stand-in never grants: every function refuses with HTTP 403 and invalid_credentials.
var app = WebApplication.Create(args);

foreach (var function in new[] { "license-activate-personal", "license-refresh-personal", "license-deactivate-personal" })
{
    app.MapPost($"/functions/v1/{function}", () =>
        Results.Json(new { error = new { code = "invalid_credentials" } }, statusCode: StatusCodes.Status403Forbidden));
}

app.Run();
