/*
 * Maps ASP.NET Core Identity on ABP's user and role types, plus every concrete creation-audited
 * aggregate in the MCN and Site assemblies, into one SQLite context. The module registers it as
 * the app's DbContext and Identity store. User ExtraProperties become one JSON column, compared by
 * its serialized text.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.Site.User;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Identity;
using IdentityRole = Volo.Abp.Identity.IdentityRole;
using IdentityUser = Volo.Abp.Identity.IdentityUser;
using Volo.Abp.Modularity;

namespace QuaviNia.XTime.MCN.EntityFrameworkCore
{
    /// <summary>The identity users and roles and every entity of the MCN and Site modules, in SQLite.</summary>
    public class MCNDbContext(DbContextOptions<MCNDbContext> options) : IdentityDbContext<IdentityUser, IdentityRole, Guid>(options)
    {
        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Runs first so the Identity tables are mapped before the user overrides below replace
            // parts of them.
            base.OnModelCreating(builder);
            // The comparer compares and hashes by JSON text and takes snapshots by a JSON round
            // trip. This lets EF Core see changes made inside the dictionary, not only a new
            // dictionary instance.
            builder.Entity<IdentityUser>(user =>
            {
                // Ties the Roles collection to the user-role join rows through UserId.
                user.HasMany(x => x.Roles).WithOne().HasForeignKey(x => x.UserId);
                // An entry set to null is left out, so it reads back as absent, as the ContainsKey guards of the readers expect.
                user.Property(x => x.ExtraProperties).HasConversion(
                    x => JsonSerializer.Serialize(x.Where(e => e.Value != null).ToDictionary(e => e.Key, e => e.Value), (JsonSerializerOptions)null),
                    x => JsonSerializer.Deserialize<Dictionary<string, object>>(x, (JsonSerializerOptions)null),
                    new ValueComparer<Dictionary<string, object>>(
                        (a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions)null),
                        x => JsonSerializer.Serialize(x, (JsonSerializerOptions)null).GetHashCode(),
                        x => JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(x, (JsonSerializerOptions)null), (JsonSerializerOptions)null)));
            });
            // Every entity of the MCN domain and of the Site pieces.
            foreach (var type in typeof(Plans).Assembly.GetTypes().Concat(typeof(UserAddresses).Assembly.GetTypes())
                         .Where(x => !x.IsAbstract && typeof(CreationAuditedAggregateRoot<Guid>).IsAssignableFrom(x)))
            {
                // Maps each scanned type by convention. A new non-abstract
                // CreationAuditedAggregateRoot<Guid> subclass in either assembly becomes a table
                // with no code here, while other entity types need their own mapping.
                builder.Entity(type);
            }
        }
    }

    /// <summary>
    /// Makes ABP load the domain module before this one.
    /// </summary>
    [DependsOn(typeof(MCNDomainModule))]
    public class MCNEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // Reads the "Default" connection string from configuration when the context is made.
            context.Services.AddDbContext<MCNDbContext>((sp, options) => options.UseSqlite(sp.GetRequiredService<IConfiguration>().GetConnectionString("Default")));
            // Code that asks for the base DbContext gets the same scoped MCNDbContext.
            context.Services.AddScoped<DbContext>(sp => sp.GetRequiredService<MCNDbContext>());
            // Identity's user and role stores work over MCNDbContext.
            new IdentityBuilder(typeof(IdentityUser), typeof(IdentityRole), context.Services).AddEntityFrameworkStores<MCNDbContext>();
        }
    }
}
