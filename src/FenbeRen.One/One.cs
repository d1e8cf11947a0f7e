/*
 * Registers the users module and the authorization policies, and adds helpers that read the
 * signed-in user's claims and serve a module's embedded static files. AddOne registers the User
 * model part and the user repository, puts ChoicePolicyProvider in as the policy provider, and
 * then defines two fixed policies. Any policy name that does not start with "Choice:" goes to the
 * default provider, which holds those fixed policies. A "Choice:" name is built into a new policy
 * whose assertion tries each alternative in turn.
 */
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using FenbeRen.One.Users;
using FenbeRen.Zero.DAL;

namespace FenbeRen.One
{
    public static class OneExtensions
    {
        /// <summary>The authentication type of the identity that the API-key sign-in gives.</summary>
        public const string ApiKeyAuthenticationType = "ApiKey";

        /// <summary>
        /// Null when the principal has no NameIdentifier claim, as on an anonymous request.
        /// </summary>
        public static string? GetStdUserId(this HttpContext httpContext) => httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);

        public static string? GetStdUserName(this HttpContext httpContext) => httpContext.User.FindFirstValue(ClaimTypes.Name);

        /// <summary>Users, and the policies: Policy_SysAdmin, Policy_Admin_ApiKeyAuth_Or_SameUser_CookieAuth and the "Choice: ..." names.</summary>
        public static IServiceCollection AddOne(this IServiceCollection services)
        {
            services.AddDbContextOnModelCreating<User, UserEntityTypeConfiguration>();
            services.AddScoped<IUserRepo, UserRepo>();
            // This is registered as the only IAuthorizationPolicyProvider, so every policy lookup,
            // including the two policies below, goes through ChoicePolicyProvider first.
            services.AddSingleton<IAuthorizationPolicyProvider, ChoicePolicyProvider>();
            return services.AddAuthorization(o =>
            {
                o.AddPolicy("Policy_SysAdmin", p => p.RequireRole("SysAdmin"));
                // Any API-key identity passes. Otherwise the resource given to AuthorizeAsync must
                // be a string sequence that holds the caller's id: the resource ["u1","u2"] lets
                // u2 in and keeps u3 out.
                o.AddPolicy("Policy_Admin_ApiKeyAuth_Or_SameUser_CookieAuth", p => p.RequireAssertion(ctx =>
                    ctx.User.Identity?.AuthenticationType == ApiKeyAuthenticationType
                    || ctx.Resource is IEnumerable<string> ids && ids.Contains(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier))));
            });
        }
    }

    /// <summary>A policy named "Choice: policy='P' | role='R'" passes when any of its alternatives passes.</summary>
    public class ChoicePolicyProvider(IOptions<AuthorizationOptions> options, IServiceProvider sp) : DefaultAuthorizationPolicyProvider(options)
    {
        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
        {
            if (!policyName.StartsWith("Choice:")) return await base.GetPolicyAsync(policyName);
            // Each quoted name becomes one alternative, in order. "Choice:
            // policy='Policy_SysAdmin' | role='Auditor'" gives two alternatives, and text outside
            // the matches is ignored, so a name with no match gives a policy that always fails.
            var alternatives = Regex.Matches(policyName, @"(policy|role)\s*=\s*'([^']*)'");
            return new AuthorizationPolicyBuilder().RequireAssertion(async ctx =>
            {
                foreach (Match m in alternatives)
                {
                    var name = m.Groups[2].Value;
                    // A role is checked on the principal directly. A policy is evaluated again
                    // through IAuthorizationService with the same resource, and the first success
                    // ends the loop.
                    if (m.Groups[1].Value == "role" ? ctx.User.IsInRole(name)
                        : (await sp.GetRequiredService<IAuthorizationService>().AuthorizeAsync(ctx.User, ctx.Resource, name)).Succeeded)
                        return true;
                }
                return false;
            }).Build();
        }
    }
}

namespace FenbeRen.One.FuncResources
{
    public class FuncResource
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }
}

namespace FenbeRen.One.WebApi.Utils
{
    public static class StaticFilesExtensions
    {
        /// <summary>
        /// Embedded resource names start with the assembly name followed by wwwroot, so files
        /// embedded under wwwroot are served beneath path.
        /// </summary>
        public static IApplicationBuilder ServeStaticFilesFromAssembly(this IApplicationBuilder app, string path, Assembly assembly) =>
            app.UseStaticFiles(new StaticFileOptions { RequestPath = path, FileProvider = new EmbeddedFileProvider(assembly, assembly.GetName().Name + ".wwwroot") });
    }
}
