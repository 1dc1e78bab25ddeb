/*
 * Sets up the ASP.NET Core MVC host: controllers with views, Newtonsoft JSON that keeps member
 * names as declared, and a pipeline of static files, routing, authorization and conventional
 * controller routes.
 */
using ZenroRio.Grpc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ZenroRio;

public class Startup(IConfiguration configuration)
{
    public IConfiguration Configuration { get; } = configuration;

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllersWithViews(ConfigureMvcOptions).AddNewtonsoftJson(options => options.UseMemberCasing());
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // Detailed exception pages appear only in the Development environment.
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        app.UseStaticFiles();
        // Routing must run before authorization and endpoints so that both see the matched route.
        app.UseRouting();
        app.UseAuthorization();
        // With the defaults, / maps to Home/Index, and a path like /Jobs/Detail/5 maps to the
        // Detail action of Jobs with id 5.
        app.UseEndpoints(endpoints => { endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}"); });
    }

    //General settings for MVC options, can specify some global settings here such as custom filters to intercept exceptions.
    private void ConfigureMvcOptions(MvcOptions mvcOptions)
    {
    }
}
