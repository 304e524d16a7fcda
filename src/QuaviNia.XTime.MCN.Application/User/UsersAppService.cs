/*
 * Application service that lists teachers and lets the signed-in artist read and edit their own
 * profile. Reads build one response from several stores: the profile row in user infos, the user
 * record with sex and avatar in its extra properties, the assigned teacher, the inviter from user
 * relationships, and the first address the user created. The update path writes these stores in
 * order: profile first, then the user record, then the address through the address application
 * service. Each public method runs inside a unit of work.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using QuaviNia.XTime.MCN.User.App.Dtos;
using QuaviNia.XTime.MCN.Exceptions;
using Volo.Abp.Domain.Repositories;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Volo.Abp.Uow;
using Volo.Abp.Identity;
using QuaviNia.XTime.Site.User;
using QuaviNia.XTime.Site.User.App.Dtos;
using QuaviNia.XTime.MCN.Plan;

namespace QuaviNia.XTime.MCN.User
{
    /// <summary>
    /// Authorize with no policy means every method needs an authenticated caller but no particular
    /// permission.
    /// </summary>
    [Authorize]
    public class UsersAppService : ApplicationService, IUsersAppService
    {
        /// <summary>
        /// Both user repositories read user records: the identity one is used only to list users by
        /// role, and the plain one looks users up by id.
        /// </summary>
        private readonly IUserInfosRepository _userInfosRepository;
        private readonly IUsersRepository _usersRepository;
        private readonly ILogger<UsersAppService> _logger;
        private readonly IIdentityUserRepository _identityUserRepository;
        private readonly IUserRelationshipsRepository _userRelationshipsRepository;
        private readonly IUserAddressesRepository _userAddressesRepository;
        /// <summary>
        /// Address writes go through this application service, not the address repository, so its
        /// create and update handling applies here too.
        /// </summary>
        private readonly IUserAddressesAppService _userAddressesAppService;
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        public UsersAppService(IUserInfosRepository userInfosRepository,
                               IUsersRepository usersRepository,
                               ILogger<UsersAppService> logger,
                               IIdentityUserRepository identityUserRepository,
                               IUserRelationshipsRepository userRelationshipsRepository,
                               IUserAddressesRepository userAddressesRepository,
                               IUserAddressesAppService userAddressesAppService,
                               IUserPlanAlbumsRepository userPlanAlbumsRepository,
                                IPlanAlbumsRepository planAlbumsRepository
                               )
        {
            _userInfosRepository = userInfosRepository;
            _usersRepository = usersRepository;
            this._logger = logger;
            _identityUserRepository = identityUserRepository;
            _userRelationshipsRepository = userRelationshipsRepository;
            _userAddressesRepository = userAddressesRepository;
            _userAddressesAppService = userAddressesAppService;
            _userPlanAlbumsRepository = userPlanAlbumsRepository;
            _planAlbumsRepository = planAlbumsRepository;
        }

        /// <summary>
        /// 获取老师分页列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<PagedResultDto<TeacherPageResponseDto>> GetTeacherPageAsync(TeacherPageRequestDto input)
        {
            // Loads every user whose normalized role name is MCNTEACHER into memory, so the
            // filtering, counting and paging below run on this list rather than in a database
            // query.
            var users = await _identityUserRepository.GetListByNormalizedRoleNameAsync("MCNTEACHER");

            // Matches the keyword as a case-sensitive substring of the user name or the display
            // name. Name may be null, and the comparison to true counts a null name as no match. A
            // null or empty keyword keeps every user.
            users = users.WhereIf(!string.IsNullOrEmpty(input.Keyword), x => x.UserName.Contains(input.Keyword) || x.Name?.Contains(input.Keyword) == true).ToList();

            // Page index is 1-based, so page 3 of size 10 skips 20. A page index of 0 or less
            // gives a negative skip, which is clamped to 0, so the first page is returned.
            var skip = (input.PageIndex - 1) * input.PageSize;
            skip = skip > 0 ? skip : 0;

            // Counted after filtering but before paging, so the total covers matches on all pages.
            var count = users.Count();

            // A page size of 0 or less yields an empty page while the total still reports every
            // match.
            var list = users.Skip(skip).Take(input.PageSize).ToList().Select(x =>
            {
                var result = ObjectMapper.Map<IdentityUser, TeacherPageResponseDto>(x);
                return result;
            }).ToList();


            var response = new PagedResultDto<TeacherPageResponseDto>()
            {
                Items = list,
                TotalCount = count
            };

            return response;
        }

        /// <summary>
        /// 艺人-获取个人详情
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<StudentAppResponseDto> GetStudentAsync()
        {
            // Every lookup below is keyed on the current user id, so a missing or empty id is
            // rejected before any query runs.
            if (CurrentUser.Id == null || CurrentUser.Id == Guid.Empty)
            {
                throw new DataNotExistsErrorException(nameof(CurrentUser.Id));
            }
            // Only the first profile row is used if there are several. Having none is an error,
            // unlike the optional lookups that follow.
            var userInfosList = await _userInfosRepository.GetListAsync(x => x.UserId == CurrentUser.Id);
            var userInfos = userInfosList.FirstOrDefault();
            if (userInfos == null)
            {
                throw new DataNotExistsErrorException(nameof(userInfos));
            }
            var result = ObjectMapper.Map<UserInfos, StudentAppResponseDto>(userInfos);
            // The user record is optional. Without it, name, phone, sex and avatar keep whatever
            // the mapping set.
            var user =(await _usersRepository.GetListAsync(x=>x.Id==CurrentUser.Id)).FirstOrDefault();
            if (user != null)
            {
                result.UserName = user.Name;
                result.PhoneNumber = user.PhoneNumber;
                if (user.ExtraProperties.ContainsKey("Sex")) {
                    // Sex is read from the extra-properties bag by turning the stored value into
                    // text and parsing it as an integer, so a stored 1 becomes (Sex)1.
                    result.Sex =(Enum.Sex)int.Parse(user.ExtraProperties["Sex"].ToString());                                 
                }
                if (user.ExtraProperties.ContainsKey("Avatar"))
                {
                    result.Avatar=user.ExtraProperties["Avatar"].ToString();
                }
            }
            //经纪人
            var teacherUser = (await _usersRepository.GetListAsync(x => x.Id == userInfos.TeacherId)).FirstOrDefault();
            // The teacher is looked up by the profile's TeacherId. If that id is null or matches
            // no user, the teacher fields keep their mapped values.
            if (teacherUser != null)
            {
                result.TeacherId = teacherUser.Id;
                result.TeacherName = teacherUser.Name;
            }

            //推荐人
            var userRelationshipsList = await _userRelationshipsRepository.GetListAsync(x => x.UserId == CurrentUser.Id);
            // Only the first relationship row is treated as the inviter, and an empty inviter id
            // counts as having no recommender.
            var recommendUser = userRelationshipsList.FirstOrDefault();
            if (recommendUser != null && recommendUser.InviterId != Guid.Empty)
            {
                var inviterUser = (await _usersRepository.GetListAsync(x => x.Id == recommendUser.InviterId)).FirstOrDefault();
                if (inviterUser != null)
                {
                    result.RecommendId = inviterUser.Id;
                    result.RecommendName = inviterUser.Name;
                }
            }
            //地址
            var userAddress = (await _userAddressesRepository.GetListAsync(x => x.CreatorId == CurrentUser.Id)).FirstOrDefault();
            // Uses the first address whose creator is the current user. If there is none,
            // UserAddressInfo keeps its mapped value.
            if (userAddress != null)
            {
                result.UserAddressInfo = ObjectMapper.Map<UserAddresses, UserAddressInfo>(userAddress);
            }
            return result;
        }

        /// <summary>
        /// 艺人-修改个人信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<UpdateStudentAppResponseDto> UpdateStudentAppAsync(UpdateStudentAppRequestDto input)
        {
            // The response is returned as constructed, with no updated data filled in.
            UpdateStudentAppResponseDto response = new UpdateStudentAppResponseDto();
            var userInfos = (await _userInfosRepository.GetListAsync(x => x.UserId == CurrentUser.Id)).FirstOrDefault();
            if (userInfos == null)
            {
                throw new DataNotExistsErrorException(nameof(userInfos));
            }
            //选了经济人不可更改
            if (userInfos.TeacherId != null && userInfos.TeacherId != Guid.Empty && userInfos.TeacherId != input.TeacherId)
            {
                // Once a non-empty teacher is set, any request that names a different teacher,
                // including a null or empty id, is rejected. Sending the same teacher id passes.
                throw new StudentAlreadyHaveTeacherErrorException(nameof(input.TeacherId));
            }
            //经理人
            if (userInfos.TeacherId != input.TeacherId && input.TeacherId != null && input.TeacherId != Guid.Empty)
            {
                // Reached only when no teacher is set yet and a non-empty one is requested. The id
                // must resolve to a user, whose id and name are then copied onto the profile.
                var teacher = (await _usersRepository.GetListAsync(x => x.Id == input.TeacherId)).FirstOrDefault();
                if (teacher == null)
                {
                    throw new DataNotExistsErrorException(nameof(teacher));
                }
                userInfos.TeacherId = teacher.Id;
                userInfos.TeacherName = teacher.Name;
            }
           
            // These fields are overwritten from the input every time, so a null in the request
            // clears the stored value.
            userInfos.DouYinId = input.DouYinId;
            userInfos.DouYinName = input.DouYinName;
            userInfos.UserAddress = input.UserAddress;
            userInfos.UserSynopsis = input.UserSynopsis;
            
            // The profile is saved before the user record and the address are touched.
            await _userInfosRepository.UpdateAsync(userInfos);      

            //艺人表
            var user = (await _usersRepository.GetListAsync(x => x.Id == CurrentUser.Id)).FirstOrDefault();
            if (user != null)
            {
                // Name, sex and avatar are overwritten whenever the record exists. Sex is stored
                // as the input value and is read back in GetStudentAsync by parsing its text as an
                // integer.
                user.Name = input.Name;
                user.ExtraProperties["Sex"] = input.Sex;
                user.ExtraProperties["Avatar"] = input.Avatar;
                await _usersRepository.UpdateAsync(user);
            }
            // A null address block leaves any stored address untouched.
            if (input.UserAddressInfo != null)
            {
                //地址表
                var userAddress = (await _userAddressesRepository.GetListAsync(x => x.CreatorId == CurrentUser.Id)).FirstOrDefault();
                // The user's first existing address is updated, and otherwise a new one is
                // created. Either way it is marked as the default.
                if (userAddress != null)
                {
                    await _userAddressesAppService.UpdateUserAddressesAsync(userAddress.Id,new UserAddressesUpdateDto
                    {
                        Address = input.UserAddressInfo.Address,
                        ProvinceId = input.UserAddressInfo.ProvinceId,
                        CityId = input.UserAddressInfo.CityId,
                        CountyId = input.UserAddressInfo.CountyId,
                        UserName = input.UserAddressInfo.UserName,
                        IsDefault = true,
                        Mobile = input.UserAddressInfo.Mobile
                    });
                }
                else
                {
                    await _userAddressesAppService.CreateUserAddressesAsync(new UserAddressesCreateDto
                    {
                        Address = input.UserAddressInfo.Address,
                        ProvinceId = input.UserAddressInfo.ProvinceId,
                        CityId = input.UserAddressInfo.CityId,
                        CountyId = input.UserAddressInfo.CountyId,
                        UserName = input.UserAddressInfo.UserName,
                        IsDefault = true,
                        Mobile = input.UserAddressInfo.Mobile
                    }) ;
                }
            }


            return response;
        }




    }
}
