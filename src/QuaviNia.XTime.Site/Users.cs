/*
 * Holds the site's user data: postal addresses and invitation links between users. The address
 * service creates and edits addresses through one shared field copy, and an edit reaches only
 * addresses whose CreatorId is the signed-in user. The repository's insert fills that CreatorId
 * from the current user. The relationship manager turns an invitation code into a link to the user
 * who owns the code.
 */
using QuaviNia.XTime.Site.Common;
using QuaviNia.XTime.Site.User.App.Dtos;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;
using static QuaviNia.XTime.Site.Enum.User;

namespace QuaviNia.XTime.Site.User
{
    /// <summary>A postal address; it belongs to the user who created it (CreatorId).</summary>
    public class UserAddresses : CreationAuditedAggregateRoot<Guid>
    {
        public string UserName { get; set; }
        public string Mobile { get; set; }
        public string ProvinceId { get; set; }
        public string CityId { get; set; }
        public string CountyId { get; set; }
        public string Address { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>Who invited a user: Layer 1 is the direct inviter.</summary>
    public class UserRelationships : CreationAuditedAggregateRoot<Guid>
    {
        public Guid UserId { get; set; }
        public Guid InviterId { get; set; }
        public int Layer { get; set; }
        public UserRelationshipStatus Status { get; set; }
    }

    /// <summary>
    /// Repository over the framework's identity users; the EF Core IdentityUserRepository
    /// implements it.
    /// </summary>
    public interface IUsersRepository : IRepository<IdentityUser, Guid>;

    public interface IUserAddressesRepository : IRepository<UserAddresses, Guid>;

    public interface IUserRelationshipsRepository : IRepository<UserRelationships, Guid>;

    public interface IUserAddressesAppService : IApplicationService
    {
        Task CreateUserAddressesAsync(UserAddressesCreateDto input);

        Task UpdateUserAddressesAsync(Guid id, UserAddressesUpdateDto input);
    }

    public class UserAddressesAppService(IUserAddressesRepository userAddressesRepository) : ApplicationService, IUserAddressesAppService
    {
        /// <summary>
        /// CreatorId is not set here; the repository's insert takes it from the current user, and
        /// that value is what lets a later update find the address.
        /// </summary>
        public async Task CreateUserAddressesAsync(UserAddressesCreateDto input)
        {
            await userAddressesRepository.InsertAsync(Set(new UserAddresses { Id = GuidGenerator.Create() }, input));
        }

        public async Task UpdateUserAddressesAsync(Guid id, UserAddressesUpdateDto input)
        {
            // Filtering by id and creator together means a missing address and another user's
            // address both raise the same BusinessException, so the two cases cannot be told
            // apart.
            var address = await userAddressesRepository.FirstOrDefaultAsync(x => x.Id == id && x.CreatorId == CurrentUser.Id)
                          ?? throw new BusinessException("Site:UserAddressNotExists", $"{nameof(id)}: the current user has no such address.");
            // The loaded entity is tracked, so the update only marks it changed. With autoSave
            // false, the change is stored when the unit of work saves.
            await userAddressesRepository.UpdateAsync(Set(address, input));
        }

        /// <summary>
        /// Accepts the create DTO, from which the update DTO derives, so create and update share
        /// one copy of every address field. Id, CreatorId and CreationTime are left untouched.
        /// </summary>
        private static UserAddresses Set(UserAddresses address, UserAddressesCreateDto input)
        {
            (address.UserName, address.Mobile, address.Address, address.IsDefault) = (input.UserName, input.Mobile, input.Address, input.IsDefault);
            (address.ProvinceId, address.CityId, address.CountyId) = (input.ProvinceId, input.CityId, input.CountyId);
            return address;
        }
    }
}

namespace QuaviNia.XTime.Site.User.Manager
{
    public class UserRelationshipsManager(IUserRelationshipsRepository userRelationshipsRepository, IMysteryCodesRepository mysteryCodesRepository) : DomainService
    {
        /// <summary>Records the direct inviter, found by the invitation code; nothing for a code no user has.</summary>
        public async Task<UserRelationships> CreateAsync(Guid userId, string inviter, UserRelationshipStatus status)
        {
            // Finds the code by its text alone; an unknown code leads to the null return below,
            // which the caller must handle.
            var mysteryCode = await mysteryCodesRepository.FirstOrDefaultAsync(x => x.Code == inviter);
            if (mysteryCode == null)
            {
                return null;
            }
            // Layer is fixed at 1 and the inviter is the code's owner. The link is inserted
            // without saving, so it is stored when the surrounding unit of work saves.
            return await userRelationshipsRepository.InsertAsync(new UserRelationships
            {
                Id = GuidGenerator.Create(), UserId = userId, InviterId = mysteryCode.UserId, Layer = 1, Status = status
            });
        }
    }
}

namespace QuaviNia.XTime.Site.User.App.Dtos
{
    public class UserAddressesCreateDto
    {
        public string UserName { get; set; }
        public string Mobile { get; set; }
        public string ProvinceId { get; set; }
        public string CityId { get; set; }
        public string CountyId { get; set; }
        public string Address { get; set; }
        public bool IsDefault { get; set; }
    }

    public class UserAddressesUpdateDto : UserAddressesCreateDto
    {
    }
}
