/*
 * Configures the web host. The proxy wrappers are registered as singletons for their interfaces,
 * controllers run through MVC with basic authentication, and Swagger is added only when the
 * settings enable it. Configure adds a middleware that sets fixed security and caching headers,
 * then adds routing, authentication, authorization and controller endpoints, and serves the
 * Swagger JSON and UI last when enabled.
 */
using System;

using obdetia_model;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi.Models;

using primary_service.Internal.Authorization;
using primary_service.Internal.Proxy;

namespace primary_service.Internal;

internal class Startup
{
  public Startup(IConfiguration configuration)
  {
    Configuration = configuration;
  }

  public IConfiguration Configuration { get; }

  // This method gets called by the runtime. Use this method to add services to the container
  public void ConfigureServices(IServiceCollection services)
  {
    // The proxies only forward to static state, so one instance of each serves all requests.
    services.AddSingleton<IAgentDb, Proxy.AgentDb>();
    services.AddSingleton<IAppSettings, Proxy.AppSettings>();
    services.AddSingleton<IBatchJobDb, Proxy.BatchJobDb>();
    services.AddSingleton<IAgentClient, Proxy.AgentClient>();
    services.AddSingleton<IAgentLocker, Proxy.AgentLocker>();
    services.AddSingleton<IProgram, Proxy.Program>();

    // A new user service is created for each request.
    services.AddScoped<IUserService, UserService>();

    // Endpoint routing is turned off so that the app.UseMvc call in Configure works. Non-nullable
    // reference types are not treated as implicitly required during model validation.
    services.AddMvc(option => { option.EnableEndpointRouting = false; option.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true; })
      .SetCompatibilityVersion(CompatibilityVersion.Version_3_0);

    // Makes BasicAuthenticationHandler the default scheme, registered under the name
    // BasicAuthentication.
    services.AddAuthentication("BasicAuthentication")
      .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);

    if (Program.AppSettings?.EnableSwagger ?? false)
    {
      services.AddSwaggerGen(c =>
      {
        c.SwaggerDoc("v1", new OpenApiInfo { Title = "My API", Version = "v1" });
        c.AddSecurityDefinition("basic", new OpenApiSecurityScheme
        {
          Name = "Authorization",
          Type = SecuritySchemeType.Http,
          Scheme = "basic",
          In = ParameterLocation.Header,
          Description = "Basic Authorization header using the Bearer scheme."
        });
        // Applies the basic scheme to every operation, so the UI sends the Authorization header it
        // collects.
        c.AddSecurityRequirement(new OpenApiSecurityRequirement
        {
          {
            new OpenApiSecurityScheme
            {
              Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "basic" }
            },
            new string[] {}
          }
        });
      });
    }
  }

  // This method gets called by the runtime. Use this method to configure: HTTP, pipeline
  public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
  {
    // The headers are set before next() runs, while the response has not yet started, so every
    // response carries them.
    app.Use(async (context, next) =>
    {
      IHeaderDictionary headers = context.Response.Headers;
      headers[HeaderNames.CacheControl] = "no-store";
      headers[HeaderNames.Pragma] = "no-cache";
      headers[HeaderNames.XContentTypeOptions] = "nosniff";
      headers[HeaderNames.Server] = "";
      headers[HeaderNames.XFrameOptions] = "sameorigin";
      // A max-age of 31536000 seconds is 365 days.
      headers[HeaderNames.StrictTransportSecurity] = new[] { "max-age=31536000", "includeSubDomains" };
      await next();
    });

    if (env.IsDevelopment())
    {
      app.UseDeveloperExceptionPage();
    }

    // Authentication sits after routing and before authorization, so the user is known when
    // endpoint policies are checked.
    app.UseRouting();
    app.UseAuthentication();
    app.UseAuthorization();

    app.UseEndpoints(endpoints =>
    {
      endpoints.MapControllers();
    });

    app.UseMvc();

    if (Program.AppSettings?.EnableSwagger ?? false)
    {
      // Enable middleware to serve generated Swagger as a JSON endpoint.
      app.UseSwagger();

      // Enable middleware to serve swagger-ui (HTML, JS, CSS, etc.),
      // specifying the Swagger JSON endpoint.
      app.UseSwaggerUI(c =>
      {
        c.SwaggerEndpoint("/swagger/v1/swagger.json", "My API V1");
        // An empty prefix serves the Swagger UI at the site root.
        c.RoutePrefix = string.Empty;
      });
    }
  }
}
