/*
 * Serves a teacher's view of their own students: each method first requires a signed-in caller who
 * holds the "MCNTeacher" role, then reads only students whose user info names that caller as
 * teacher. The page method inner-joins user info rows to non-deleted user rows, filters by
 * keyword, counts, pages and maps them, then fills in album lists for the whole page using two
 * batched queries. The detail method builds one student's record step by step from user info, the
 * user row, the bound teacher, the direct inviter, a shipping address and linked albums. Sex and
 * avatar come from the user's extra properties, and Sex is parsed from text into the enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Volo.Abp.Users;
using QuaviNia.XTime.Common;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enum;
using QuaviNia.XTime.MCN.Exceptions;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.MCN.User.Teacher.Dtos;
using QuaviNia.XTime.Site.User;
using Volo.Abp.Identity;

namespace QuaviNia.XTime.MCN.User;

/// <summary>
/// Only authentication is enforced here; the teacher role is checked by hand inside each method.
/// </summary>
[Authorize]
public class UsersTeacherAppService : ApplicationService, IUsersTeacherAppService
{
    private readonly IUserInfosRepository _userInfosRepository;
    private readonly IUsersRepository _usersRepository;
    private readonly ILogger<UsersAppService> _logger;
    private readonly IIdentityUserRepository _identityUserRepository;
    private readonly IUserRelationshipsRepository _userRelationshipsRepository;
    private readonly IUserAddressesRepository _userAddressesRepository;
    private readonly IUserAddressesAppService _userAddressesAppService;
    private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
    private readonly IPlanAlbumsRepository _planAlbumsRepository;

    public UsersTeacherAppService(
        IUserInfosRepository userInfosRepository,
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
        _logger = logger;
        _identityUserRepository = identityUserRepository;
        _userRelationshipsRepository = userRelationshipsRepository;
        _userAddressesRepository = userAddressesRepository;
        _userAddressesAppService = userAddressesAppService;
        _userPlanAlbumsRepository = userPlanAlbumsRepository;
        _planAlbumsRepository = planAlbumsRepository;
    }

    /// <summary>
    /// 获取学生列表（通过我的）
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [UnitOfWork]
    public async Task<PagedResultDto<StudentPageResponseDto>> GetStudentPageAsync(StudentPageRequestDto input)
    {
        // A missing or empty id is rejected first because the role lookup below dereferences
        // CurrentUser.Id.Value.
        if (CurrentUser.Id == null || CurrentUser.Id == Guid.Empty)
        {
            throw new DataNotExistsErrorException(nameof(CurrentUser.Id));
        }

        var userRole = await _identityUserRepository.GetRolesAsync(CurrentUser.Id.Value).ConfigureAwait(false);

        // The role name must match exactly, so a caller without "MCNTeacher" gets
        // PermissionExceededErrorException before any student data is read.
        if (!userRole.Any(x => x.Name == "MCNTeacher"))
        {
            throw new PermissionExceededErrorException(nameof(userRole));
        }
        // Turns the request's PageSize and computed skip count into the paging object that PageBy
        // applies below.
        var sqlPageQuery = new PagedAndSortedResultRequestDto()
        {
            MaxResultCount = input.PageSize,
            SkipCount = input.GetSkipCount()
        };
        var userInfoQuery = await _userInfosRepository.GetQueryableAsync().ConfigureAwait(false);
        var userQuery = await _usersRepository.GetQueryableAsync().ConfigureAwait(false);


        // As an inner join, this drops user info rows that have no user row, as well as users
        // flagged IsDeleted.
        var userQueryResponse = userInfoQuery.Join(userQuery, userInfo => userInfo.UserId, user => user.Id, (userInfo, user) => new { userInfo, user })
            .Where(h => h.user.IsDeleted == false)
           .Select(h => new { h.userInfo, h.user });

        // 我的
        var queryResponse = userQueryResponse.Where(x => x.userInfo.TeacherId == CurrentUser.Id.Value)
            .WhereIf(!string.IsNullOrEmpty(input.Keyword),
                 x => x.userInfo.TeacherName.Contains(input.Keyword) ||
                      x.userInfo.DouYinId.Contains(input.Keyword) ||
                      x.userInfo.DouYinName.Contains(input.Keyword) ||
                      x.user.UserName.Contains(input.Keyword));


        // The count runs on the filtered query before paging, so TotalCount covers every match and
        // not just the current page.
        var totalCount = queryResponse.Count();
        // Sorted newest StudyStartDate first, then paged. The ToList before Select loads the page
        // so that mapping and parsing of extra properties happen in memory rather than in the
        // query.
        var items = queryResponse.OrderByDescending(x => x.userInfo.StudyStartDate).PageBy(sqlPageQuery).ToList().Select(x =>
        {
            StudentPageResponseDto item = ObjectMapper.Map<UserInfos, StudentPageResponseDto>(x.userInfo);
            item.Name = x.user.Name;
            item.PhoneNumber = x.user.PhoneNumber;

            // Sex is stored as text and parsed with Int32.Parse, which throws on non-numeric text.
            // The cast to the enum does not check that the number is a defined member.
            if (x.user.ExtraProperties.ContainsKey("Sex"))
            {
                item.Sex = (Sex)Int32.Parse(x.user.ExtraProperties["Sex"].ToString());
            }

            if (x.user.ExtraProperties.ContainsKey("Avatar"))
            {
                item.Avatar = x.user.ExtraProperties["Avatar"].ToString();
            }
            return item;
        }).ToList();

        // 专辑状态处理
        if (items.Any())
        {
            // Album data for the page is loaded with two queries in total, one for the
            // user-to-album links and one for the albums. For example, ten students on a page
            // still cost two queries.
            var userIds = items.Select(x => x.UserId).ToList();
            var userPlanAlbum = await _userPlanAlbumsRepository.GetListAsync(x => userIds.Contains(x.UserId)).ConfigureAwait(false);

            var albumIds = userPlanAlbum.Select(x => x.AlbumId).ToList();
            var planAlbum = await _planAlbumsRepository.GetListAsync(x => albumIds.Contains(x.Id)).ConfigureAwait(false);
            foreach (var item in items)
            {
                // Each student is matched against the preloaded lists in memory. A student with no
                // links, or whose linked albums were not found, keeps the default Albums value.
                var userPlanAlbums = userPlanAlbum.Where(x => x.UserId == item.UserId).ToList();
                if (userPlanAlbums.Any())
                {
                    var userPlanAlbumIds = userPlanAlbums.Select(x => x.AlbumId).ToList();
                    var userPlanAlbumList = planAlbum.Where(x => userPlanAlbumIds.Contains(x.Id)).ToList();
                    if (userPlanAlbumList.Any())
                    {
                        item.Albums = ObjectMapper.Map<List<PlanAlbums>, List<Albums>>(userPlanAlbumList);
                    }
                }
            }
        }

        return new PagedResultDto<StudentPageResponseDto>()
        {
            Items = items,
            TotalCount = totalCount
        };
    }

    /// <summary>
    /// 获取学生详情
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [UnitOfWork]
    public async Task<StudentResponseDto> GetStudentAsync(Guid id)
    {
        // The same sign-in and role checks as the page method guard the detail view.
        if (CurrentUser.Id == null || CurrentUser.Id == Guid.Empty)
        {
            throw new DataNotExistsErrorException(nameof(CurrentUser.Id));
        }

        var userRole = await _identityUserRepository.GetRolesAsync(CurrentUser.Id.Value).ConfigureAwait(false);

        if (!userRole.Any(x => x.Name == "MCNTeacher"))
        {
            throw new PermissionExceededErrorException(nameof(userRole));
        }

        //UserInfo
        var userInfoList = await _userInfosRepository.GetListAsync(x => x.UserId == id && x.TeacherId == CurrentUser.Id).ConfigureAwait(false);
        // The query filters on both the student id and the current teacher, so an id belonging to
        // another teacher's student fails the same way as an unknown id.
        var userInfos = userInfoList.FirstOrDefault();
        if (userInfos == null)
        {
            throw new DataNotExistsErrorException(nameof(userInfos));
        }

        //UserInfo对象映射
        var result = ObjectMapper.Map<UserInfos, StudentResponseDto>(userInfos);

        // If the user row is missing, the name, phone, sex and avatar fields stay at the values
        // set by the mapper.
        var user = (await _usersRepository.GetListAsync(x => x.Id == id).ConfigureAwait(false)).FirstOrDefault();
        if (user != null)
        {
            result.UserName = user.Name;
            result.PhoneNumber = user.PhoneNumber;

            if (user.ExtraProperties.ContainsKey("Sex"))
            {
                result.Sex = (Sex)Int32.Parse(user.ExtraProperties["Sex"].ToString());
            }

            if (user.ExtraProperties.ContainsKey("Avatar"))
            {
                result.Avatar = user.ExtraProperties["Avatar"].ToString();
            }
        }

        //UserInfo绑定的老师 
        var teacherUser = (await _usersRepository.GetListAsync(x => x.Id == userInfos.TeacherId).ConfigureAwait(false)).FirstOrDefault();
        // Because of the earlier filter, TeacherId here equals the caller's id, and this lookup
        // supplies the teacher's display name.
        if (teacherUser != null)
        {
            result.TeacherId = teacherUser.Id;
            result.TeacherName = teacherUser.Name;
        }

        //查询推荐人
        var inviterRelationship = await _userRelationshipsRepository.GetListAsync(x => x.UserId == id && x.Layer == 1).ConfigureAwait(false);

        // Only a relationship with Layer 1 for this student is read. When several exist, the first
        // returned is used.
        UserRelationships recommendUser = inviterRelationship.FirstOrDefault();

        // An empty InviterId is treated as having no inviter, and in that case the recommend
        // fields are left unset.
        if (recommendUser != null && recommendUser.InviterId != Guid.Empty)
        {
            var inviterUser = (await _usersRepository.GetListAsync(x => x.Id == recommendUser.InviterId).ConfigureAwait(false)).FirstOrDefault();

            if (inviterUser != null)
            {
                result.RecommendId = inviterUser.Id;
                result.RecommendName = inviterUser.Name;
            }
        }

        //学生收件地址
        var userAddress = (await _userAddressesRepository.GetListAsync(x => x.CreatorId == id).ConfigureAwait(false)).FirstOrDefault();

        // The address is chosen by CreatorId equal to the student. If the student created several,
        // the first returned is mapped.
        if (userAddress != null)
        {
            result.UserAddressInfo = ObjectMapper.Map<UserAddresses, UserAddressInfo>(userAddress);
        }

        //Albums 专辑
        var userPlanAlbum = await _userPlanAlbumsRepository.GetListAsync(x => x.UserId == id).ConfigureAwait(false);

        // When the student has no album links, the id list is empty, the album query finds nothing
        // and Albums stays unset.
        if (userPlanAlbum != null)
        {
            var userPlanAlbumIds = userPlanAlbum.Select(x => x.AlbumId).ToList();
            var planAlbum = await _planAlbumsRepository.GetListAsync(x => userPlanAlbumIds.Contains(x.Id)).ConfigureAwait(false);
            if (planAlbum.Any())
            {
                result.Albums = ObjectMapper.Map<List<PlanAlbums>, List<Albums>>(planAlbum);
            }
        }


        // The result is returned even if the user, teacher, inviter, address or album lookups
        // found nothing. Only a missing user info row raises an error.
        return result;
    }

}
