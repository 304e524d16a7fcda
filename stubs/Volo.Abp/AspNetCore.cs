// Stand-in for ABP (Volo.Abp.AspNetCore.Mvc), written for this project: the auto API. Every app service of the
// given assembly is an MVC controller at api/app/{service}/{method}; each call is a unit of work whose changes
// are saved when it ends without an exception; an exception reaches the caller as an error with its code.
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Identity;

namespace Volo.Abp.AspNetCore.Mvc
{
    public class AbpConventionalControllerFeatureProvider(Assembly assembly) : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo)
        {
            return typeInfo.Assembly == assembly && typeInfo.IsPublic && !typeInfo.IsAbstract && !typeInfo.ContainsGenericParameters
                   && typeof(IApplicationService).IsAssignableFrom(typeInfo);
        }
    }

    /// <summary>Route, verb and binding sources of the app-service actions.</summary>
    public class AbpServiceConvention(Assembly assembly) : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers.Where(x => x.ControllerType.Assembly == assembly))
            {
                var service = ToKebabCase(Regex.Replace(controller.ControllerType.Name, "AppService$", ""));
                foreach (var action in controller.Actions)
                {
                    var methodName = action.ActionMethod.Name;
                    // The whole method name stays in the route and Select maps to GET. ABP instead
                    // drops the verb prefix from the route and also recognises prefixes such as
                    // Remove and Patch.
                    var verb = methodName.StartsWith("Get") || methodName.StartsWith("Select") ? "GET"
                        : methodName.StartsWith("Update") ? "PUT"
                        : methodName.StartsWith("Delete") ? "DELETE" : "POST";
                    var template = $"api/app/{service}/{ToKebabCase(Regex.Replace(methodName, "Async$", ""))}";
                    foreach (var parameter in action.Parameters)
                    {
                        var source = BindingSource.Query;
                        if (parameter.ParameterName == "id" && parameter.ParameterType == typeof(Guid))
                        {
                            template += "/{id}";
                            source = BindingSource.Path;
                        }
                        else if (parameter.ParameterType.IsClass && parameter.ParameterType != typeof(string) && verb is "POST" or "PUT")
                        {
                            source = BindingSource.Body;
                        }
                        parameter.BindingInfo = new BindingInfo { BindingSource = source };
                    }
                    var selector = action.Selectors[0];
                    selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template));
                    selector.ActionConstraints.Add(new HttpMethodActionConstraint([verb]));
                }
            }
        }

        private static string ToKebabCase(string name) => Regex.Replace(name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
    }

    public class AbpUnitOfWorkFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var executed = await next();
            // Only saves once, after a successful action, and opens no transaction. ABP's unit of
            // work opens one by default for requests other than GET.
            if (executed.Exception == null)
            {
                await context.HttpContext.RequestServices.GetRequiredService<DbContext>().SaveChangesAsync();
            }
        }
    }

    public class AbpExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            var businessException = context.Exception as BusinessException;
            // Every exception's own message reaches the client, whereas ABP by default sends a
            // general message for exceptions that are not user-friendly.
            context.Result = new ObjectResult(new { error = new { code = businessException?.Code, message = context.Exception.Message } })
            {
                StatusCode = businessException != null ? StatusCodes.Status403Forbidden : StatusCodes.Status500InternalServerError
            };
            context.ExceptionHandled = true;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAspNetCoreServiceCollectionExtensions
    {
        public static IMvcBuilder AddConventionalControllers(this IServiceCollection services, Assembly assembly)
        {
            services.Replace(ServiceDescriptor.Transient<IControllerActivator, ServiceBasedControllerActivator>());
            return services.AddControllers(options =>
                {
                    options.Conventions.Add(new AbpServiceConvention(assembly));
                    options.Filters.Add<AbpUnitOfWorkFilter>();
                    options.Filters.Add<AbpExceptionFilter>();
                })
                .ConfigureApplicationPartManager(manager =>
                {
                    manager.ApplicationParts.Add(new AssemblyPart(assembly));
                    manager.FeatureProviders.Add(new AbpConventionalControllerFeatureProvider(assembly));
                });
        }

        public static AuthenticationBuilder AddBasicSignIn(this IServiceCollection services)
        {
            return services.AddAuthentication(BasicSignInHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, BasicSignInHandler>(BasicSignInHandler.SchemeName, null);
        }
    }
}
