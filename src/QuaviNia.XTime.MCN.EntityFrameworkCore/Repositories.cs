/*
 * Provides a repository over MCNDbContext for each entity of the plan, exam and user modules. Each
 * one binds the generic EF Core repository to that entity's repository interface, so application
 * services depend on an interface while all of them read and write one context. Every repository
 * receives the context and the current user, and the base uses that user to stamp audited entities
 * on insert. Only the two identity repositories add their own queries: users filtered by phone
 * number with paging, a user's roles, the users of a role, and all roles.
 */
using Microsoft.EntityFrameworkCore;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.MCN.User;
using QuaviNia.XTime.Site.Common;
using QuaviNia.XTime.Site.User;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Abp.Users;

namespace QuaviNia.XTime.MCN.EntityFrameworkCore
{
    public class PlanAlbumsRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, PlanAlbums, Guid>(db, user), IPlanAlbumsRepository;

    public class PlansRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, Plans, Guid>(db, user), IPlansRepository;

    public class PlanItemsRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, PlanItems, Guid>(db, user), IPlanItemsRepository;

    public class PlanItemInfosRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, PlanItemInfos, Guid>(db, user), IPlanItemInfosRepository;

    public class ExamsRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, Exams, Guid>(db, user), IExamsRepository;

    public class ExamQuestionsRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, ExamQuestions, Guid>(db, user), IExamQuestionsRepository;

    public class ExamQuestionItemsRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, ExamQuestionItems, Guid>(db, user), IExamQuestionItemsRepository;

    public class UserPlanAlbumsRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, UserPlanAlbums, Guid>(db, user), IUserPlanAlbumsRepository;

    public class UserPlansRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, UserPlans, Guid>(db, user), IUserPlansRepository;

    public class UserPlanItemsRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, UserPlanItems, Guid>(db, user), IUserPlanItemsRepository;

    public class UserExamHistoriesRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, UserExamHistories, Guid>(db, user), IUserExamHistoriesRepository;

    public class UserInfosRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, UserInfos, Guid>(db, user), IUserInfosRepository;

    public class UserAddressesRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, UserAddresses, Guid>(db, user), IUserAddressesRepository;

    public class UserRelationshipsRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, UserRelationships, Guid>(db, user), IUserRelationshipsRepository;

    public class MysteryCodesRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, MysteryCodes, Guid>(db, user), IMysteryCodesRepository;

    /// <summary>
    /// This one class answers both IIdentityUserRepository and the site's IUsersRepository. Its
    /// inherited DbSet is the context's IdentityUser set, while the queries below go straight to
    /// the context's Users, UserRoles and Roles sets.
    /// </summary>
    public class IdentityUserRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, IdentityUser, Guid>(db, user), IIdentityUserRepository, IUsersRepository
    {
        /// <summary>
        /// The phone filter is applied only when a number is given, so null returns all users,
        /// while an empty string matches only users whose stored number is empty. Ordering by user
        /// name comes before Skip and Take so that pages stay stable; for example, skipCount 20 and
        /// maxResultCount 10 give the 21st to 30th users by name.
        /// </summary>
        public Task<List<IdentityUser>> GetListAsync(string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, string phoneNumber = null)
        {
            return DbContext.Users.WhereIf(phoneNumber != null, x => x.PhoneNumber == phoneNumber).OrderBy(x => x.UserName).Skip(skipCount).Take(maxResultCount).ToListAsync();
        }

        /// <summary>
        /// Joins the user's role links to the roles. An unknown user id returns an empty list
        /// rather than an error.
        /// </summary>
        public Task<List<IdentityRole>> GetRolesAsync(Guid id)
        {
            return (from userRole in DbContext.UserRoles join role in DbContext.Roles on userRole.RoleId equals role.Id where userRole.UserId == id select role).ToListAsync();
        }

        /// <summary>
        /// Compares against the normalized name, so callers must pass the name in the same
        /// normalized form that is stored. A name that no role has returns an empty list.
        /// </summary>
        public Task<List<IdentityUser>> GetListByNormalizedRoleNameAsync(string normalizedRoleName)
        {
            return (from userRole in DbContext.UserRoles
                    join role in DbContext.Roles on userRole.RoleId equals role.Id
                    join user in DbContext.Users on userRole.UserId equals user.Id
                    where role.NormalizedName == normalizedRoleName
                    select user).ToListAsync();
        }
    }

    public class IdentityRoleRepository(MCNDbContext db, ICurrentUser user) : EfCoreRepository<MCNDbContext, IdentityRole, Guid>(db, user), IIdentityRoleRepository
    {
        /// <summary>
        /// Loads every role in one query, with no paging.
        /// </summary>
        public Task<List<IdentityRole>> GetListAsync() => DbContext.Roles.ToListAsync();
    }
}
