/*
 * Issues HS256-signed JWTs for authenticated users and supplies the parameters that validate them.
 * The factory owns one 32-byte key, obtained once from the delegate passed to Create. The
 * enterprise overloads sign with that key at the current UTC time, while the analytics and NVR
 * overloads sign with a key and time given by the caller. Every overload builds its claims through
 * ClaimsBuilder and funnels into one private routine that reports failures instead of throwing.
 * The validation parameters accept only enterprise-issued tokens signed with the factory's own
 * key.
 */
using Microsoft.IdentityModel.Tokens;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;

namespace TelreRex.Enterprise.App.Services;

public class JwtFactory : IJwtFactory
{
	public const int RequiredKeyLength = 32;
	public const string AuthenticationSchemeName = "Bearer";
	private const string EnterpriseIssuer = "TelreRex.Enterprise";
	private const string AnalyticsIssuer = "TelreRex.Analytics";
	private const string NvrIssuer = "TelreRex.NVR";
	private const string Audience = "TelreRex.Client";
	private const string Type = "Token";
	/// <summary>
	/// Minutes from NotBefore to Expires. A token made at 12:00 UTC expires at 12:30, and because
	/// clock skew is zero it is rejected from that moment on.
	/// </summary>
	private const int Lifetime = 30;

	private readonly byte[] _key;

	private JwtFactory(byte[] key)
	{
		_key = key;
	}

	public static JwtFactory Create(Func<int, IGuardantErrorReporter, byte[]> getRandomBytes, IReportersFactory reportersFactory)
	{
		// The reporter is only needed while the key is obtained and is disposed when Create
		// returns.
		using var reporter = reportersFactory.CreateGuardantErrorReporter();
		var key = getRandomBytes(RequiredKeyLength, reporter);

		return new JwtFactory(key);
	}

	public bool TryCreateToken(AuthenticatedUser<EnterpriseRoles> user, ICreateTokenReporter reporter, out string token)
	{
		ClaimsIdentity claimsIdentity = new ClaimsBuilder<EnterpriseRoles>(user, EnterpriseIssuer)
			.Build();

		return TryCreateToken(claimsIdentity, EnterpriseIssuer, _key, DateTime.UtcNow, reporter, out token);
	}

	public bool TryCreateToken(AuthenticatedUser<AnalyticsServerPermissions> user, byte[] securityKey, DateTime time, ICreateTokenReporter reporter, out string token)
	{
		ClaimsIdentity claimsIdentity = new ClaimsBuilder<AnalyticsServerPermissions>(user, AnalyticsIssuer)
			.Build();

		return TryCreateToken(claimsIdentity, AnalyticsIssuer, securityKey, time, reporter, out token);
	}

	public bool TryCreateToken(AuthenticatedUser<NvrServerRole> user, byte[] securityKey, DateTime time, ICreateTokenReporter reporter, out string token)
	{
		ClaimsIdentity claimsIdentity = new ClaimsBuilder<NvrServerRole>(user, NvrIssuer)
			.Build();

		return TryCreateToken(claimsIdentity, NvrIssuer, securityKey, time, reporter, out token);
	}

	/// <summary>
	/// Adds a fourth claim, NvrServerId, holding the string form of the server id, after the three
	/// standard claims.
	/// </summary>
	public bool TryCreateToken(AuthenticatedUser<EnterpriseRoles> user, NvrServerId serverId, ICreateTokenReporter reporter, out string token)
	{
		ClaimsIdentity claimsIdentity = new ClaimsBuilder<EnterpriseRoles>(user, EnterpriseIssuer)
			.Append("NvrServerId", $"{serverId}")
			.Build();

		return TryCreateToken(claimsIdentity, EnterpriseIssuer, _key, DateTime.UtcNow, reporter, out token);
	}

	/// <summary>
	/// Any exception from key creation, signing or serialization is handed to the reporter. The
	/// caller then gets false and an empty string, never an exception.
	/// </summary>
	private static bool TryCreateToken(ClaimsIdentity claimsIdentity, string issuer, byte[] securityKey, DateTime time,
		ICreateTokenReporter reporter, out string token)
	{
		try
		{
			var signingKey = new SymmetricSecurityKey(securityKey);

			// A value of kind Local or Unspecified is converted to UTC, while DateTime.UtcNow from
			// the enterprise overloads passes through unchanged.
			DateTime currentTime = time.ToUniversalTime();

			JwtSecurityTokenHandler handler = new();
			SecurityTokenDescriptor descriptor = new()
			{
				Issuer = issuer,
				Audience = Audience,
				Subject = claimsIdentity,
				NotBefore = currentTime,
				Expires = currentTime.Add(TimeSpan.FromMinutes(Lifetime)),
				SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256)
			};

			SecurityToken securityToken = handler.CreateToken(descriptor);

			token = handler.WriteToken(securityToken);
			return true;
		}
		catch (Exception e)
		{
			reporter.CreateTokenError(e);

			token = string.Empty;
			return false;
		}
	}

	/// <summary>
	///     Create <see cref="TokenValidationParameters">TokenValidationParameters</see>
	///     which is required during token validation.
	/// </summary>
	public TokenValidationParameters CreateTokenValidationParameters()
	{
		// Only the enterprise issuer and this factory's key are accepted, so tokens from the
		// analytics and NVR overloads, which carry other issuers, do not validate with these
		// parameters. Setting ClockSkew to zero removes the default grace period after Expires.
		var securityKey = CreateSymmetricSecurityKey(_key);
		return new TokenValidationParameters
		{
			ValidateIssuer = true, // На данный момент валидация наших токенов не важна, но включим для расширяемости приложения
			ValidIssuer = EnterpriseIssuer,
			ValidateAudience = true,
			ValidAudience = Audience,
			ValidateLifetime = true,
			ClockSkew = TimeSpan.Zero,
			ValidateIssuerSigningKey = true,
			IssuerSigningKey = securityKey,
			AuthenticationType = Type,
			NameClaimType = ClaimTypes.Name,
			RoleClaimType = ClaimTypes.Role
		};
	}

	private static SymmetricSecurityKey CreateSymmetricSecurityKey(byte[] key)
	{
		// KeyId is the uppercase hex form of the key's SHA-256 hash, which is 64 characters long
		// for any key.
		return new SymmetricSecurityKey(key)
		{
			KeyId = Convert.ToHexString(SHA256.HashData(key))
		};
	}

	/// <summary>
	/// Collects the claims for one token, all tagged with the same issuer. The three standard
	/// claims are fixed at construction, and Append adds more after them.
	/// </summary>
	private class ClaimsBuilder<TRole>
	{
		private string _issuer;
		private readonly List<Claim> claims;

		public ClaimsBuilder(AuthenticatedUser<TRole> user, string issuer)
		{
			_issuer = issuer;
			const int claimsCount = 3;

			List<Claim> list = new(claimsCount);
			// SetCount makes the list report three elements before any are assigned, so the span
			// writes below fill existing slots. Every slot must be written, or the list would hold
			// nulls.
			CollectionsMarshal.SetCount(list, claimsCount);
			Span<Claim> span = CollectionsMarshal.AsSpan(list);
			int index = 0;
			span[index] = new Claim(ClaimTypes.NameIdentifier, $"{user.Identity.Id}", ClaimValueTypes.String, _issuer);
			index++;

			span[index] = new Claim(ClaimTypes.Name, $"{user.Identity.UserName}", ClaimValueTypes.String, _issuer);
			index++;

			span[index] = new Claim(ClaimTypes.Role, $"{user.Role}", ClaimValueTypes.String, _issuer);
			index++;

			claims = list;
		}

		public ClaimsBuilder<TRole> Append(string type, string value)
		{
			claims.Add(new Claim(type, value, ClaimValueTypes.String, _issuer));

			return this;
		}

		public ClaimsIdentity Build()
		{
			// The scheme name becomes the identity's AuthenticationType, which also makes
			// IsAuthenticated true.
			return new ClaimsIdentity(claims, AuthenticationSchemeName);

		}
	}
}
