/*
 * Registers a student account by phone number. It checks the tenant header and the required
 * fields, compares the submitted code with the one cached for the phone, and refuses a phone
 * already in use. It then creates an identity user with a generated name, a generated email and
 * the student roles. Only after the user exists does it insert a mystery code record, an optional
 * inviter relationship and a UserInfos row, each keyed by the new user's Id. A thrown error stops
 * the later steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Caching;
using Volo.Abp.Identity;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using QuaviNia.XTime.MCN.User.App.Dtos;
using QuaviNia.XTime.MCN.Exceptions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http;
using QuaviNia.XTime.Site.Common;
using QuaviNia.XTime.Site.Common.Dtos;
using QuaviNia.XTime.Site.Common.Admin.Dtos;
using static QuaviNia.XTime.Site.Enum.MysteryCode;
using QuaviNia.XTime.Site.User.Manager;
using static QuaviNia.XTime.Site.Enum.User;
using QuaviNia.XTime.Site.User;
using Volo.Abp.Data;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace QuaviNia.XTime.MCN.User
{
    public class AccountAppService : ApplicationService, IAccountAppService
    {
      
        protected IdentityUserManager UserManager { get; }
        private readonly IIdentityRoleRepository _roleRepository;
        private readonly IMysteryCodesAdminAppService _mysteryCodesAdminAppService;

        private readonly UserRelationshipsManager _userRelationshipsManager;
        private readonly IUserInfosRepository _userInfosRepository;
        protected IIdentityUserRepository _userRepository { get; }
        private readonly IDistributedCache<string> _cache;
        private readonly IHttpContextAccessor _httpContextAccessor; 
        public AccountAppService(IdentityUserManager userManager, 
            IIdentityRoleRepository roleRepository,
            IIdentityUserRepository userRepository,
            IMysteryCodesAdminAppService mysteryCodesAdminAppService,
        UserRelationshipsManager userRelationshipsManager,

            IDistributedCache<string> cache,
            IUserInfosRepository userInfosRepository,
            IHttpContextAccessor httpContextAccessor
            )
        {
            UserManager = userManager;
            _cache = cache;
            _roleRepository = roleRepository;
            _userRepository = userRepository;
            _mysteryCodesAdminAppService = mysteryCodesAdminAppService;
            _userRelationshipsManager = userRelationshipsManager;
            _userInfosRepository= userInfosRepository;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// 注册
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [AllowAnonymous]
        public virtual async Task<RegisterStudentResponseDto> RegisterStudentAsync(RegisterStudentRequestDto input)
        {
            var response = new RegisterStudentResponseDto();

            #region 获取租户字段
            // The tenant header is only checked for presence. The new user's tenant comes from
            // CurrentTenant.Id.
            var tenantId = getTenant();
            if (string.IsNullOrEmpty(tenantId))
            {
                throw new ParameterValueErrorException("tenantId");
            }
            #endregion
            if (string.IsNullOrEmpty(input.Phone) || string.IsNullOrEmpty(input.Password) || string.IsNullOrEmpty(input.Code))
            {
                throw new ParameterValueErrorException("Phone,Password,Code");
            }
            // A missing or expired entry comes back empty and fails the check below. The
            // comparison is exact and case-sensitive.
            var code = await _cache.GetAsync($"Mobile_Verification_Code_{input.Phone.Trim()}");

            if (string.IsNullOrEmpty(code) || input.Code != code)
            {
                throw new VerificationCodeErrorException("Code");

            }
            // Looks up accounts filtered by phone alone. Any match, whatever its roles, blocks
            // registration.
            var user = (await _userRepository.GetListAsync(null,maxResultCount: int.MaxValue, skipCount: 0,phoneNumber: input.Phone)).FirstOrDefault();
            if(user!=null)
            {
                throw new UserAlreadyRegisterErrorException("user");
            }

            var userId = GuidGenerator.Create();
            var email= userId.ToString() + "@abc.com";
            user = new IdentityUser(userId, userId.ToString(),  email, CurrentTenant.Id);
            // The phone is marked confirmed because the code check above has already verified it.
            user.SetPhoneNumber(input.Phone, true);
            user.SetProperty("UnionId", userId.ToString());
            // Role names are compared in lower case, so MCNStudent or mcnStudent both match. If no
            // such role exists, this step assigns no role.
            var role = (await _roleRepository.GetListAsync()).Where(s => s.Name.ToLower() == "mcnstudent");
            if (role != null&&role.Any())
            {

                role.ToList().ForEach(s => user.AddRole(s.Id));
            }

            (await UserManager.CreateAsync(user, input.Password)).CheckErrors();
            // CreateAsync on the line above must succeed first. CheckErrors throws on identity
            // errors such as a rejected password, so the email and default roles are set only on a
            // stored user.
            await UserManager.SetEmailAsync(user, email);
            // Roles marked as default are added on top of any student role assigned before
            // creation.
            await UserManager.AddDefaultRolesAsync(user);

            response.Result = true;
            var config = new List<MysteryCodesConfigDto>();

    
            MysteryCodesCreateResponseDto userCodes = await _mysteryCodesAdminAppService.InsertAsync(new MysteryCodesCreateDto()
            {
                UserId = user.Id,
                Config = config,
                Type = MysteryCodeType.MCNStudent
            });
            // The inviter relationship is created only when an inviter value is sent, and it gets
            // status Normal.
            if (!string.IsNullOrEmpty(input.Inviter))
            {
                var ships = await _userRelationshipsManager.CreateAsync(user.Id, input.Inviter, UserRelationshipStatus.Normal);
            }
            var userInfo = new UserInfos(user.Id, DateTime.Now, string.Empty, string.Empty, null, string.Empty,string.Empty,string.Empty);

            await _userInfosRepository.InsertAsync(userInfo);




            return response;
            

        }

        private string getTenant()
        {
            // The header indexer returns StringValues, which is converted to string on return. A
            // request without the header gives an empty result, which the caller rejects.
            var tenantId = _httpContextAccessor.HttpContext.Request.Headers["__tenant"];

            return tenantId;
        }
    }
}
