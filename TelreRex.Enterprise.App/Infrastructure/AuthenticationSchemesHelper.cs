/*
 * Registers two authentication handlers on an ASP.NET Core authentication builder, JWT bearer and
 * then Negotiate. The JWT handler uses the validation parameters passed in, and for requests under
 * /hub it can also take its token from the access_token query string. On Linux, the Negotiate
 * handler gets an LDAP connection when a domain configuration is given and a connection can be
 * opened. Both handlers send their challenges to one shared routine, which replaces the default
 * challenge with a JSON 401 body that names both schemes.
 */
using AdStorage;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Logging;
using TelreRex.Enterprise.Localization.Reporters;
using System.IdentityModel.Tokens.Jwt;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using IM = Microsoft.IdentityModel.Tokens;

namespace TelreRex.Enterprise.App.Infrastructure
{
	public static class AuthenticationSchemesHelper
	{
		internal static AuthenticationBuilder AddAvailableAuthenticationSchemes(
			this AuthenticationBuilder builder, DomainConfiguration domainConfiguration, IM.TokenValidationParameters tokenValidationParameters, ILoggerFactory loggerFactory)
		{
			return builder
				.AddJwtScheme(tokenValidationParameters)
				.AddNegotiateScheme(domainConfiguration, loggerFactory);
		}


		private static AuthenticationBuilder AddJwtScheme(this AuthenticationBuilder builder, IM.TokenValidationParameters tokenValidationParameters)
		{
			// This keeps personal data, such as token contents, out of IdentityModel exceptions
			// and logs.
			IdentityModelEventSource.ShowPII = false;

			builder.AddJwtBearer(
				options =>
				{
					options.RequireHttpsMetadata = false;
					options.TokenValidationParameters = tokenValidationParameters;

					options.Events = new JwtBearerEvents
					{
						OnChallenge = ProcessChallenge,
						OnMessageReceived = context =>
						{
							// A token set on context.Token is used instead of the Authorization
							// header lookup. For example, /hub/events?access_token=abc yields the
							// token abc, while /hubs?access_token=abc is ignored because
							// StartsWithSegments matches whole path segments only.
							var accessToken = context.Request.Query["access_token"];

							var path = context.HttpContext.Request.Path;
							if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments("/hub"))
							{
								context.Token = accessToken;
							}

							return Task.CompletedTask;
						}
					};
				});

			return builder;
		}
		
		private static AuthenticationBuilder AddNegotiateScheme(this AuthenticationBuilder builder, DomainConfiguration domainConfiguration, ILoggerFactory loggerFactory)
		{
			builder.AddNegotiate(
				options =>
				{
					// LDAP lookup is enabled only on Linux, only when a domain configuration
					// exists, and only when TryCreate yields a connection. In every other case the
					// Negotiate scheme is still registered, just without LDAP settings.
					if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
					{
						if (domainConfiguration is not null)
						{
							var ldapConnectionsFactory = new LdapConnectionsFactory(domainConfiguration, loggerFactory.CreateLogger<LdapConnectionsFactory>());
							if (ldapConnectionsFactory.TryCreate(out var connection))
							{
								options.EnableLdap(settings =>
								{
									settings.LdapConnection = connection;

									settings.Domain = domainConfiguration.Domain;
								});
							}
						}
					}

					// This is set outside the Linux branch, so every platform gets the shared
					// challenge handling.
					options.Events = new NegotiateEvents
					{
						OnChallenge = ProcessChallenge
					};
				});

			return builder;
		}

		private static Task ProcessChallenge(ChallengeContext ctx)
		{
			// HandleResponse stops the handler's built-in challenge, so the response written in
			// the shared routine is the only one sent.
			ctx.HandleResponse();
			return ProcessChallengeGeneric(ctx);
		}

		private static Task ProcessChallenge(JwtBearerChallengeContext ctx)
		{
			ctx.HandleResponse();
			return ProcessChallengeGeneric(ctx);
		}

		private static Task ProcessChallengeGeneric<TOptions>(PropertiesContext<TOptions> ctx)
			where TOptions : AuthenticationSchemeOptions
		{
			// Once headers have been sent, the status and headers can no longer change, so nothing
			// is written at all.
			if (ctx.Response.HasStarted) return Task.CompletedTask;

			ctx.Response.ContentType = "application/json";
			ctx.Response.StatusCode = 401;

			// The two schemes go in as two separate header values, so a client can pick either
			// bearer tokens or Negotiate.
			ctx.Response.Headers.Append("WWW-Authenticate", JwtBearerDefaults.AuthenticationScheme);
			ctx.Response.Headers.Append("WWW-Authenticate", NegotiateDefaults.AuthenticationScheme);
			// The body is a JSON array holding one message string.
			var serialized = JsonSerializer.Serialize(new[] {ErrorsMessages.UnauthorizedError});
			return ctx.Response.WriteAsync(serialized, Encoding.UTF8);
		}
	}
}
