/*
 * Starts the HTTP API host: it chooses the distributed cache, registers the module graph, creates
 * the database if needed and seeds the fixed roles, then serves the conventional controllers
 * behind authentication.
 */
using Microsoft.AspNetCore.Identity;
using QuaviNia.XTime.MCN;
using QuaviNia.XTime.MCN.EntityFrameworkCore;
using Volo.Abp.Modularity;
using IdentityRole = Volo.Abp.Identity.IdentityRole;

var builder = WebApplication.CreateBuilder(args);
var redisConfiguration = builder.Configuration["Redis:Configuration"];
// With no Redis setting, the cache lives in process memory and is not shared between instances.
if (string.IsNullOrEmpty(redisConfiguration))
{
    builder.Services.AddDistributedMemoryCache();
}
else
{
    builder.Services.AddStackExchangeRedisCache(options => options.Configuration = redisConfiguration);
}
builder.Services.AddApplication<MCNHttpApiHostModule>();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database is missing; it applies no migrations.
    // It must run before the role seeding, which reads the roles table.
    scope.ServiceProvider.GetRequiredService<MCNDbContext>().Database.EnsureCreated();
    var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
    // A role is created only when it is missing, so a restart adds no duplicates. CheckErrors
    // turns a failed create into an exception, which stops start-up.
    foreach (var roleName in new[] { "MCNStudent", "MCNTeacher", "admin" })
    {
        if (!await roleManager.RoleExistsAsync(roleName))
        {
            (await roleManager.CreateAsync(new IdentityRole(Guid.NewGuid(), roleName))).CheckErrors();
        }
    }
}
// Authentication has to run before authorization so that the user is known when access is checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

[DependsOn(typeof(MCNApplicationModule), typeof(MCNEntityFrameworkCoreModule))]
public class MCNHttpApiHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddConventionalControllers(typeof(MCNApplicationModule).Assembly);
        context.Services.AddBasicSignIn();
    }
}

public partial class Program;
