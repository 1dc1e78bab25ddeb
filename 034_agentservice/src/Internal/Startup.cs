/*
 * Configures the ASP.NET Core host: it registers the user service, MVC controllers and a Basic
 * authentication scheme, and adds Swagger document generation only when the app settings turn it
 * on. Configure then builds the request pipeline in this order: a middleware that puts caching and
 * hardening headers on each response, the developer exception page in development, routing,
 * authentication, authorization, controller endpoints and MVC, and last the Swagger JSON and UI at
 * the site root. Both methods read the same Program.AppSettings flag, so the Swagger services and
 * the Swagger middleware are added together or not at all.
 */
using System;
using agent_service.Internal.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace agent_service.Internal
{
    internal class Startup
    {
        public Startup(IConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
            // configure DI for application services
            services.AddScoped<IUserService, UserService>();

            // Endpoint routing is turned off so that the UseMvc call below can run. Non-nullable
            // reference-type properties are not treated as implicitly required during model
            // validation.
            services.AddMvc(option =>
            {
                option.EnableEndpointRouting = false;
                option.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
            }).SetCompatibilityVersion(Microsoft.AspNetCore.Mvc.CompatibilityVersion.Version_3_0);

            // Configure Basic Authentication
            services.AddAuthentication("BasicAuthentication")
                .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);

            // Null settings count as disabled, because only an explicit true passes this check.
            if (Program.AppSettings?.EnableSwagger == true)
            {
                services.AddSwaggerGen(c =>
                {
                    c.SwaggerDoc("v1", new OpenApiInfo { Title = "My API", Version = "v1" });
                    // Defines an HTTP basic scheme with the id "basic". The requirement below
                    // refers to it by that id, so the two strings must match.
                    c.AddSecurityDefinition("basic", new OpenApiSecurityScheme
                    {
                        Name = "Authorization",
                        Type = SecuritySchemeType.Http,
                        Scheme = "basic",
                        In = ParameterLocation.Header,
                        Description = "Basic Authorization header using the Bearer scheme."
                    });
                    // Applies the basic scheme to every operation in the generated document. The
                    // empty array lists no scopes.
                    c.AddSecurityRequirement(new OpenApiSecurityRequirement
                    {
                        {
                            new OpenApiSecurityScheme
                            {
                                Reference = new OpenApiReference
                                {
                                    Type = ReferenceType.SecurityScheme,
                                    Id = "basic"
                                }
                            },
                            new string[] { }
                        }
                    });
                });
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Registered first, so these headers are set before any later middleware or controller
            // writes the response. The empty Server value blanks the Server header on the
            // response.
            app.Use(async (context, next) =>
                {
                    context.Response.Headers[HeaderNames.CacheControl] = "no-store";
                    context.Response.Headers[HeaderNames.Pragma] = "no-cache";
                    context.Response.Headers[HeaderNames.XContentTypeOptions] = "nosniff";
                    context.Response.Headers[HeaderNames.Server] = "";
                    context.Response.Headers[HeaderNames.XFrameOptions] = "sameorigin";
                    context.Response.Headers[HeaderNames.StrictTransportSecurity] = new[] { "max-age=31536000", "includeSubDomains" };
                    await next();
                }
            );
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Authentication has to come after routing and before authorization, so the user is
            // known when endpoint policies are checked.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
            app.UseMvc();

            if (Program.AppSettings?.EnableSwagger == true)
            {
                app.UseSwagger();
                app.UseSwaggerUI(c =>
                {
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "My API V1");
                    // An empty prefix serves the Swagger UI at the root path instead of under
                    // /swagger.
                    c.RoutePrefix = string.Empty;
                });
            }
        }
    }
}
