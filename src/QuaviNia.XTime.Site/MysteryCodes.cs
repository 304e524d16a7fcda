/*
 * Stores invitation codes and issues them. The admin service draws random codes until it finds one
 * that is not yet stored, inserts it for the given user and type, and returns what it stored.
 * Codes are later found only by their text, which is why each one must be unique.
 */
using System.Security.Cryptography;
using QuaviNia.XTime.Site.Common.Admin.Dtos;
using QuaviNia.XTime.Site.Common.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using static QuaviNia.XTime.Site.Enum.MysteryCode;

namespace QuaviNia.XTime.Site.Common
{
    /// <summary>A user's invitation code; another user registers with it to record who invited them.</summary>
    public class MysteryCodes : CreationAuditedAggregateRoot<Guid>
    {
        public Guid UserId { get; set; }
        public string Code { get; set; }
        public MysteryCodeType Type { get; set; }
    }

    public interface IMysteryCodesRepository : IRepository<MysteryCodes, Guid>;

    public interface IMysteryCodesAdminAppService : IApplicationService
    {
        Task<MysteryCodesCreateResponseDto> InsertAsync(MysteryCodesCreateDto input);
    }

    public class MysteryCodesAdminAppService(IMysteryCodesRepository mysteryCodesRepository) : ApplicationService, IMysteryCodesAdminAppService
    {
        /// <summary>Gives the user a new unique invitation code of the given type.</summary>
        public async Task<MysteryCodesCreateResponseDto> InsertAsync(MysteryCodesCreateDto input)
        {
            string code;
            do
            {
                // Four random bytes become eight upper-case hexadecimal digits, giving about 4.3
                // billion possible codes.
                code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            }
            while (await mysteryCodesRepository.CountAsync(x => x.Code == code) > 0);
            // The key comes from GuidGenerator because the repository's insert does not assign
            // keys.
            var mysteryCode = await mysteryCodesRepository.InsertAsync(new MysteryCodes { Id = GuidGenerator.Create(), UserId = input.UserId, Code = code, Type = input.Type });
            // The response takes the code from the local variable and the other fields from the
            // inserted entity.
            return new MysteryCodesCreateResponseDto { Id = mysteryCode.Id, UserId = mysteryCode.UserId, Code = code, Type = mysteryCode.Type };
        }
    }
}

namespace QuaviNia.XTime.Site.Common.Dtos
{
    /// <summary>A setting of a code; no caller gives one.</summary>
    public class MysteryCodesConfigDto
    {
    }
}

namespace QuaviNia.XTime.Site.Common.Admin.Dtos
{
    public class MysteryCodesCreateDto
    {
        public Guid UserId { get; set; }
        public MysteryCodeType Type { get; set; }
        public List<MysteryCodesConfigDto> Config { get; set; } = new();
    }

    public class MysteryCodesCreateResponseDto
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Code { get; set; }
        public MysteryCodeType Type { get; set; }
    }
}
