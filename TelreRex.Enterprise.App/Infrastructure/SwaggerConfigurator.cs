/*
 * Configures Swagger generation for the API. It loads the API assembly's XML doc comments and
 * declares a bearer header scheme required by every operation. It sets up oneOf polymorphism with
 * a $type discriminator, maps domain id and value types to simple schemas, and registers one
 * document per API version. As an IConfigureNamedOptions, it applies the same setup to every named
 * options instance.
 */
using Asp.Versioning.ApiExplorer;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.Security;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;

namespace TelreRex.Enterprise.App.Infrastructure
{
    public class SwaggerConfigurator : IConfigureNamedOptions<SwaggerGenOptions>
    {
        /// <summary>
        /// One shared example GUID for all the id-like types mapped below.
        /// </summary>
        private static readonly OpenApiString IdExample = new OpenApiString("3fa85f64-5717-4562-b3fc-2c963f66afa6");

        private readonly IApiVersionDescriptionProvider _provider;

        public SwaggerConfigurator(IApiVersionDescriptionProvider provider)
        {
            _provider = provider;
        }

        public void Configure(SwaggerGenOptions options)
        {
            // Expects an XML doc file named after the API assembly, in the application's base
            // directory.
            var apiXmlFile = typeof(Api.General.StatusController).Assembly.GetName().Name + ".xml";
            var apiXmlPath = Path.Combine(AppContext.BaseDirectory, apiXmlFile);
            options.IncludeXmlComments(apiXmlPath);
            // Uses full type names with + replaced by a dot, so nested types like Outer+Inner get
            // ids such as Namespace.Outer.Inner that stay unique across namespaces.
            options.CustomSchemaIds(type => type.FullName?.Replace("+", "."));
            options.EnableAnnotations();

            // With the ApiKey type and the Authorization header name, the UI sends the entered
            // text as-is, so users type the Bearer prefix themselves.
            var jwtSecurityScheme = new OpenApiSecurityScheme
            {
                In = ParameterLocation.Header,
                Description = "Please insert JWT with Bearer into field",
                Name = "Authorization",
                Type = SecuritySchemeType.ApiKey
            };

            options.AddSecurityDefinition("Bearer", jwtSecurityScheme);

            // Referencing the Bearer scheme globally marks every operation as requiring it; the
            // empty array lists no scopes.
            options.AddSecurityRequirement(new OpenApiSecurityRequirement
            {
                {
                    new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference
                        {
                            Type = ReferenceType.SecurityScheme,
                            Id = "Bearer"
                        }
                    },
                    new string[] { }
                }
            });

            options.UseOneOfForPolymorphism();

            // Captured before the replacement so every type except JsonNode still uses default
            // subtype discovery.
            var defaultSubTypesSelector = options.SchemaGeneratorOptions.SubTypesSelector;
            options.SelectSubTypesUsing(type =>
            {
                // JsonNode gets no subtypes, so its schema is not expanded into a oneOf over
                // derived node classes.
                if (type == typeof(JsonNode))
                {
                    return Array.Empty<Type>();
                }

                return defaultSubTypesSelector(type);
            });

            options.SelectDiscriminatorNameUsing(_ => "$type");
            // Takes the value from the JsonDerivedType attribute on the direct base type that
            // names this subtype, so a discriminator of 2 becomes "2". A subtype not listed there
            // yields null.
            options.SelectDiscriminatorValueUsing(subType =>
                subType.BaseType
                    .GetCustomAttributes<JsonDerivedTypeAttribute>()
                    .FirstOrDefault(x => x.DerivedType == subType)?
                    .TypeDiscriminator.ToString());

            options.UseAllOfToExtendReferenceSchemas();

            // DateTime and TimeSpan are presented as strings; the TimeSpan example uses the
            // hh:mm:ss form.
            options.MapType<DateTime>(() => new OpenApiSchema { Type = "string", Format = "date-time" });
            options.MapType<TimeSpan>(() => new OpenApiSchema { Type = "string", Example = new OpenApiString("07:39:43") });

            // Domain id wrapper types appear as plain strings in schemas rather than as objects.
            options.MapType<VideoServerId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<AnalyticsServerId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<NvrServerId>(() => new OpenApiSchema { Type = "string", Example = IdExample });

            options.MapType<ServerAddress>(() => new OpenApiSchema { Type = "string", Example = new OpenApiString("nva://192.168.0.100:5000") });

            options.MapType<RoleId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<UserGroupId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<UserId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<UserName>(() => new OpenApiSchema { Type = "string", Example = new OpenApiString("TORLAREX\\TestUser") });

            options.MapType<AnalyticsEventId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<TelreRex.Enterprise.Domain.Shared.EventsHandling.HandlingEventId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<AnalyticsEventKind>(() => new OpenApiSchema { Type = "string" });
            options.MapType<TelreRex.Enterprise.Domain.Shared.EventsHandling.ConfigGroupId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<TriggerId>(() => new OpenApiSchema { Type = "string", Example = IdExample });
            options.MapType<ToDoListId>(() => new OpenApiSchema { Type = "string", Example = IdExample });

            options.MapType<AccessLevel>(() => new OpenApiSchema
            {
                Type = "integer",
                Format = "int32",
                Minimum = 0,
                Maximum = AccessLevel.MaxUserLevelValue
            });

            // One document per API version, keyed by the version's group name, so each version
            // gets its own Swagger document.
            foreach (var description in _provider.ApiVersionDescriptions)
            {
                options.SwaggerDoc(description.GroupName, CreateVersionInfo(description));
            }
        }

        public void Configure(string name, SwaggerGenOptions options)
        {
            // The name is ignored, so every named options instance gets identical configuration.
            Configure(options);
        }

        private OpenApiInfo CreateVersionInfo(ApiVersionDescription description)
        {
            var info = new OpenApiInfo()
            {
                Title = "Domination Enterprise API",
                Version = description.ApiVersion.ToString()
            };

            // Description starts unset, so for a deprecated version it becomes just the appended
            // text with its leading space.
            if (description.IsDeprecated)
            {
                info.Description += " This API version has been deprecated.";
            }

            return info;
        }
    }
}
