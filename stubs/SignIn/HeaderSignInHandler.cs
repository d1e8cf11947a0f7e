// Stand-in for the platform's sign-in (not rebuilt): header X-User-Id naming a user of Users signs that user in,
// header X-Api-Key equal to the setting SignIn:ApiKey signs in the API-key caller; anything else is not signed in.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenbeRen.One;
using FenbeRen.One.Users;

namespace SignIn;

public class HeaderSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IUserRepo users, IConfiguration config)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var apiKey = config["SignIn:ApiKey"];
        if (!string.IsNullOrEmpty(apiKey) && Request.Headers["X-Api-Key"] == apiKey)
            return SignedIn(new ClaimsIdentity([new Claim(ClaimTypes.Name, "ApiKey")], OneExtensions.ApiKeyAuthenticationType));
        var userId = Request.Headers["X-User-Id"].ToString();
        if (userId == "" || await users.FindAsync(userId) is not User user) return AuthenticateResult.NoResult();
        Claim[] claims = [new(ClaimTypes.NameIdentifier, user.Id), new(ClaimTypes.Name, user.Name), .. user.Roles.Select(r => new Claim(ClaimTypes.Role, r))];
        return SignedIn(new ClaimsIdentity(claims, Scheme.Name));
    }

    private AuthenticateResult SignedIn(ClaimsIdentity identity) => AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
}

public static class SignInExtensions
{
    public static AuthenticationBuilder AddSignInStandIn(this IServiceCollection services) =>
        services.AddAuthentication("SignIn").AddScheme<AuthenticationSchemeOptions, HeaderSignInHandler>("SignIn", null);
}
