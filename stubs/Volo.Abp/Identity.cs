// Stand-in for ABP (Volo.Abp.Identity), written for this project: users and roles over ASP.NET Core Identity,
// and, for the sign-in server that is not rebuilt, HTTP Basic sign-in with user name or phone number and password.
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;

namespace Volo.Abp.Identity
{
    /// <summary>
    /// Users and roles over ASP.NET Core Identity: the domain module registers IdentityUserManager,
    /// whose AddDefaultRolesAsync gives a user each role flagged IsDefault, and BasicSignInHandler
    /// turns a valid Basic header into a principal carrying the user id, name and role claims.
    /// </summary>
    public class IdentityUser : IdentityUser<Guid>, IHasExtraProperties
    {
        protected IdentityUser()
        {
        }

        /// <summary>
        /// Only copies the four values, while ABP's constructor also checks the arguments and fills
        /// the normalized user name and email and the stamps.
        /// </summary>
        public IdentityUser(Guid id, string userName, string email, Guid? tenantId = null)
        {
            Id = id;
            UserName = userName;
            Email = email;
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public string Name { get; set; }

        public bool IsDeleted { get; set; }

        public Dictionary<string, object> ExtraProperties { get; set; } = new();

        public ICollection<IdentityUserRole<Guid>> Roles { get; set; } = new List<IdentityUserRole<Guid>>();

        public void SetPhoneNumber(string phoneNumber, bool confirmed)
        {
            PhoneNumber = phoneNumber;
            PhoneNumberConfirmed = confirmed;
        }

        public void AddRole(Guid roleId)
        {
            // Adds the link even when the user already holds that role, unlike ABP's AddRole,
            // which returns early then.
            Roles.Add(new IdentityUserRole<Guid> { UserId = Id, RoleId = roleId });
        }
    }

    public class IdentityRole : IdentityRole<Guid>
    {
        protected IdentityRole()
        {
        }

        public IdentityRole(Guid id, string name) : base(name)
        {
            Id = id;
        }

        /// <summary>A default role is given to every new user.</summary>
        public bool IsDefault { get; set; }
    }

    public class IdentityUserManager(IUserStore<IdentityUser> store, IOptions<IdentityOptions> optionsAccessor,
        IPasswordHasher<IdentityUser> passwordHasher, IEnumerable<IUserValidator<IdentityUser>> userValidators,
        IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators, ILookupNormalizer keyNormalizer,
        IdentityErrorDescriber errors, IServiceProvider services, ILogger<UserManager<IdentityUser>> logger)
        : UserManager<IdentityUser>(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
    {
        public async Task<IdentityResult> AddDefaultRolesAsync(IdentityUser user)
        {
            var roleManager = ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
            foreach (var role in await roleManager.Roles.Where(x => x.IsDefault).ToListAsync())
            {
                if (!await IsInRoleAsync(user, role.Name))
                {
                    (await AddToRoleAsync(user, role.Name)).CheckErrors();
                }
            }
            return IdentityResult.Success;
        }
    }

    public interface IIdentityUserRepository : IRepository<IdentityUser, Guid>
    {
        Task<List<IdentityUser>> GetListAsync(string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, string phoneNumber = null);

        Task<List<IdentityRole>> GetRolesAsync(Guid id);

        Task<List<IdentityUser>> GetListByNormalizedRoleNameAsync(string normalizedRoleName);
    }

    public interface IIdentityRoleRepository : IRepository<IdentityRole, Guid>
    {
        Task<List<IdentityRole>> GetListAsync();
    }

    public class AbpIdentityDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddIdentityCore<IdentityUser>()
                .AddRoles<IdentityRole>()
                .AddUserManager<IdentityUserManager>();
        }
    }

    public class AbpIdentityApplicationContractsModule : AbpModule
    {
    }

    /// <summary>HTTP Basic: the user name or phone number and the password, checked against the stored hash.</summary>
    public class BasicSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IdentityUserManager userManager)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        public const string SchemeName = "Basic";

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string header = Request.Headers.Authorization;
            if (header == null || !header.StartsWith(SchemeName + " ", StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticateResult.NoResult();
            }
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header[(SchemeName.Length + 1)..])).Split(':', 2);
            var user = await userManager.FindByNameAsync(credentials[0])
                       ?? await userManager.Users.FirstOrDefaultAsync(x => x.PhoneNumber == credentials[0]);
            if (user == null || user.IsDeleted || credentials.Length < 2 || !await userManager.CheckPasswordAsync(user, credentials[1]))
            {
                return AuthenticateResult.Fail("Invalid user name, phone number or password.");
            }
            var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user.Id.ToString()), new(ClaimTypes.Name, user.UserName) };
            claims.AddRange((await userManager.GetRolesAsync(user)).Select(x => new Claim(ClaimTypes.Role, x)));
            return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.Headers.WWWAuthenticate = SchemeName;
            return base.HandleChallengeAsync(properties);
        }
    }
}

namespace Microsoft.AspNetCore.Identity
{
    public static class AbpIdentityResultExtensions
    {
        public static void CheckErrors(this IdentityResult identityResult)
        {
            if (!identityResult.Succeeded)
            {
                throw new BusinessException("Volo.Abp.Identity:" + identityResult.Errors.First().Code, string.Join(" ", identityResult.Errors.Select(x => x.Description)));
            }
        }
    }
}
