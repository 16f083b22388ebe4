using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.AspNetCore;
using Abp.AspNetCore.Dependency;
using Abp.AspNetCore.SignalR.Hubs;
using Asp.Versioning;
using Castle.Facilities.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using quadavan.CardProgrammer;
using quadavan.Configuration;
using quadavan.Identity;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Configs;
using quadavan.Web.Authentication.JwtBearer;
using quadavan.Web.Controllers;

namespace quadavan.Web.Startup
{
    public class Startup
    {
        /// <summary>The versions the external API's methods are marked with ([ApiVersion]): one Swagger document each.</summary>
        private static readonly string[] ApiVersions = { "v1", "v2", "v3" };

        private readonly IConfigurationRoot _appConfiguration;

        public Startup(IWebHostEnvironment env)
        {
            _appConfiguration = env.GetAppConfiguration();
        }

        public void ConfigureServices(IServiceCollection services)
        {
            ConfigureRabbitMq();

            // The rate limit of CommServiceAuthorizationFilter lives in the filter, so one instance serves every request.
            services.AddSingleton<CommServiceAuthorizationFilter>();
            services.AddControllersWithViews(options =>
            {
                options.Filters.AddService<CommServiceAuthorizationFilter>();
                options.Filters.Add<ReadOnlyFilter>();
                options.Conventions.Add(new ActionHidingConvention());
            })
            // TokenAuthController is in quadavan.Web.Core.
            .AddApplicationPart(typeof(TokenAuthController).Assembly)
            .AddAbpNewtonsoftJson();
            services.AddSignalR();

            IdentityRegistrar.Register(services);
            AuthConfigurer.Configure(services, _appConfiguration);

            // The report and video services that quadavanWebHostModule runs and the app services call, the comms engine it
            // runs when ServiceSettings:EmbeddedCommsEngine is true, and the UmsCache table of the database, registered as
            // the services' module registers them.
            ServiceCoreAppModule.AddServices(services);

            // /////////////////////EXTERNAL API//////////////////////
            // The API versions (v1 unless marked) that the Swagger documents are grouped by.
            services.AddApiVersioning(options =>
            {
                options.DefaultApiVersion = new ApiVersion(1, 0);
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.ReportApiVersions = true;
            }).AddMvc().AddApiExplorer(options =>
            {
                options.GroupNameFormat = "'v'V";
                options.SubstituteApiVersionInUrl = true;
            });

            services.AddSwaggerGen(options =>
            {
                foreach (var version in ApiVersions)
                {
                    options.SwaggerDoc(version, new OpenApiInfo { Title = "LordaVo API", Version = version });
                }

                // One document per API version, whatever group name the controllers have; an action without a version is in v1.
                options.DocInclusionPredicate((docName, description) =>
                    "v" + (description.ApiVersion?.MajorVersion ?? 1) == docName);
                options.SchemaFilter<__EnumSchemaFilter>();
                options.CustomSchemaIds(type => type.FullName);

                options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Description = "JWT of /api/TokenAuth/ApiAuthenticate, as \"Bearer {token}\"",
                    Name = "Authorization",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey
                });
                options.AddSecurityRequirement(document => new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference("Bearer", document)] = new List<string>()
                });
            });
            // /////////////////////EXTERNAL API//////////////////////

            services.AddAbpWithoutCreatingServiceProvider<quadavanWebHostModule>(options =>
                options.IocManager.IocContainer.AddFacility<LoggingFacility>(facility => facility.LogUsing<SerilogCastleLoggerFactory>()));
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseAbp(options => { options.UseAbpRequestLocalization = false; });

            app.UseSwagger();
            app.UseSwaggerUI(options =>
            {
                foreach (var version in ApiVersions)
                {
                    options.SwaggerEndpoint($"/swagger/{version}/swagger.json", "LordaVo API " + version);
                }
            });

            app.UseWebSockets();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseAbpRequestLocalization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.Map("/scp", ScpAsync);
                endpoints.MapControllers();
                // ABP's real-time notifications (getNotification) to the signed-in user's connections
                endpoints.MapHub<AbpCommonHub>("/signalr");
            });
        }

        /// <summary>
        /// The card programmer's link (ScpComms connects to wss://&lt;server&gt;/scp): the socket goes to
        /// ICardProgrammer, and the request stays open until the programmer's session ends. No key is passed: it would come
        /// from the product's key resource, which the source lacks.
        /// </summary>
        private static async Task ScpAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            var session = new TaskCompletionSource<object>();
            await context.RequestServices.GetRequiredService<ICardProgrammer>().AddSocket(webSocket, session, null);
            await session.Task;
        }

        /// <summary>The RabbitMQ broker of the IPC between the web host and the services (section RabbitMQ).</summary>
        private void ConfigureRabbitMq()
        {
            var section = _appConfiguration.GetSection("RabbitMQ");
            RmqConnectionSettings.HostName = section["HostName"] ?? RmqConnectionSettings.HostName;
            RmqConnectionSettings.Port = int.TryParse(section["Port"], out var port) ? port : RmqConnectionSettings.Port;
            RmqConnectionSettings.UserName = section["UserName"] ?? RmqConnectionSettings.UserName;
            RmqConnectionSettings.Password = section["Password"] ?? RmqConnectionSettings.Password;
            RmqConnectionSettings.VirtualHost = section["VirtualHost"] ?? RmqConnectionSettings.VirtualHost;
        }
    }
}
