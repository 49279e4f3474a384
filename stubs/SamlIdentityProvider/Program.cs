// The loopback SAML 2.0 identity provider standing in for an outside sign-in service, which cannot be
// had here, for the web server's SAML sign-in (020 IdentityController: Login, Consume, Logout):
//   GET  /sso?SAMLRequest=..&RelayState=..  the AuthnRequest (HTTP-Redirect binding): a sign-in form
//   POST /sso  e-mail and password of a user it was told about: a page that posts the signed Response
//              and the RelayState to the request's AssertionConsumerServiceURL (HTTP-POST binding)
//   GET  /slo?SAMLRequest=..  a LogoutRequest: ends the user's session, shows the signed LogoutResponse
//   GET  /certificate  the signing certificate (PEM) for the server's identity-provider settings
//   POST /users  (email, password) tells it about one more user
// Start: dotnet run --project stubs/SamlIdentityProvider -- --urls http://127.0.0.1:5190
//          --Users:alice@example.test alice-pass [--KeyFile /tmp/idp.pfx]
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace SamlIdentityProvider;

public static class Program
{
    public const string DEFAULT_URL = "http://127.0.0.1:5190";

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        if (!args.Any(a => a.StartsWith("--urls", StringComparison.Ordinal)) && Environment.GetEnvironmentVariable("ASPNETCORE_URLS") == null)
        {
            app.Urls.Add(DEFAULT_URL);
        }
        await app.RunAsync();
    }

    /// <summary>Builds the service around the given provider (or one made from the settings); the caller adds the address and starts it.</summary>
    public static WebApplication Build(string[] args, IdentityProviderService idp = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        if (idp == null)
        {
            idp = new IdentityProviderService(app.Configuration["KeyFile"]);
            foreach (var user in app.Configuration.GetSection("Users").GetChildren())
            {
                idp.AddUser(user.Key, user.Value);
            }
        }

        app.MapGet("/certificate", () => Results.Text(idp.CertificatePem, "application/x-pem-file"));
        app.MapPost("/users", (HttpRequest request) =>
        {
            var email = request.Form["email"].ToString();
            if (string.IsNullOrWhiteSpace(email))
            {
                return Results.BadRequest("email is required");
            }
            idp.AddUser(email, request.Form["password"]);
            return Results.Ok();
        });
        app.MapGet("/sso", (HttpRequest request) => Answer(() =>
        {
            var samlRequest = request.Query["SAMLRequest"].ToString();
            idp.ReadAuthnRequest(samlRequest);
            return Page(StatusCodes.Status200OK, "Sign in", SignInForm(samlRequest, request.Query["RelayState"], null));
        }));
        app.MapPost("/sso", (HttpRequest request) => Answer(() =>
        {
            var form = request.Form;
            var samlRequest = form["SAMLRequest"].ToString();
            var authnRequest = idp.ReadAuthnRequest(samlRequest);
            var email = form["email"].ToString();
            if (!idp.CheckUser(email, form["password"]))
            {
                return Page(StatusCodes.Status401Unauthorized, "Sign in", SignInForm(samlRequest, form["RelayState"], "Unknown user or wrong password."));
            }
            var response = idp.SignOn(authnRequest, email, BaseUrl(request));
            return Page(StatusCodes.Status200OK, "Signing in", $"""
                <form method="post" action="{Html(authnRequest.AssertionConsumerServiceUrl)}">
                <input type="hidden" name="SAMLResponse" value="{Html(response)}">
                <input type="hidden" name="RelayState" value="{Html(form["RelayState"])}">
                <button type="submit">Continue</button></form>
                <script>document.forms[0].submit();</script>
                """);
        }));
        app.MapGet("/slo", (HttpRequest request) => Answer(() =>
        {
            var result = idp.Logout(request.Query["SAMLRequest"], BaseUrl(request));
            return Page(StatusCodes.Status200OK, "Signed out", $"""
                <p>Signed out {Html(result.NameId)}: {result.SessionsEnded} session(s) ended.</p>
                <input type="hidden" name="SAMLResponse" value="{Html(result.Response)}">
                """);
        }));
        return app;
    }

    /// <summary>A request that does not hold a readable SAML message is answered 400 with the reason.</summary>
    private static IResult Answer(Func<IResult> handle)
    {
        try
        {
            return handle();
        }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException or InvalidDataException)
        {
            return Results.Text("Bad SAML request: " + ex.Message, "text/plain", statusCode: StatusCodes.Status400BadRequest);
        }
    }

    private static string SignInForm(string samlRequest, string relayState, string message) => $"""
        {(message == null ? "" : $"<p>{Html(message)}</p>")}
        <form method="post" action="/sso">
        <input type="hidden" name="SAMLRequest" value="{Html(samlRequest)}">
        <input type="hidden" name="RelayState" value="{Html(relayState)}">
        <label>E-mail <input name="email"></label> <label>Password <input name="password" type="password"></label>
        <button type="submit">Sign in</button></form>
        """;

    private static IResult Page(int status, string title, string body) =>
        Results.Content($"<!DOCTYPE html><html><head><title>{title}</title></head><body>{body}</body></html>", "text/html", statusCode: status);

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string Html(string value) => WebUtility.HtmlEncode(value ?? "");
}
