/*
 * Admin-only service for listing, reading and editing students. Each student is a profile row
 * (UserInfos) linked by UserId to an account row (Users). The paged list builds one joined,
 * filtered query, counts it and pages it. It then loads plan albums and direct inviters in batches
 * for just that page and merges them in memory. The detail read looks up the account, teacher,
 * inviter, address and albums one query at a time. The update edits only profile fields, and
 * re-resolves the teacher when the teacher id changes.
 */
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Microsoft.Extensions.Logging;
using System.Linq;
using QuaviNia.XTime.MCN.Exceptions;
using Volo.Abp.Identity;
using QuaviNia.XTime.Site.User;
using QuaviNia.XTime.MCN.User.Admin.Dtos;
using Volo.Abp.Uow;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enum;

namespace QuaviNia.XTime.MCN.User
{
    /// <summary>
    /// The role requirement covers every public method of the class.
    /// </summary>
    [Authorize(Roles = "admin")]
    public class UsersAdminAppService : ApplicationService, IUsersAdminAppService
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

        /// <summary>
        /// Only stores the injected repositories and services; no work happens at construction.
        /// </summary>
        public UsersAdminAppService(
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
        ///     分配的账号列表详情
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        /// <exception cref="DataNotExistsErrorException"></exception>
        [UnitOfWork]
        public async Task<PagedResultDto<StudentPageResponseDto>> GetStudentPageAsync(StudentPageRequestDto input)
        {
            var response = new PagedResultDto<StudentPageResponseDto>();
            // A signed-in caller with a non-empty id is required, but that id is not used to
            // filter the students returned.
            if (CurrentUser.Id == null || CurrentUser.Id == Guid.Empty)
            {
                throw new DataNotExistsErrorException(nameof(CurrentUser.Id));
            }

            // Turns the page-style request into ABP's MaxResultCount/SkipCount form, which PageBy
            // consumes below.
            var pagedAndSortedResultRequestDto = new PagedAndSortedResultRequestDto
            {
                MaxResultCount = input.PageSize,
                SkipCount = input.GetSkipCount()
            };


            // This is an inner join, so a profile with no matching account row never appears.
            // Accounts flagged IsDeleted are also excluded explicitly.
            var studentQuery = (await _userInfosRepository
                 .GetQueryableAsync()
                 .ConfigureAwait(false))
                  .Join(
                        await _usersRepository.GetQueryableAsync().ConfigureAwait(false),
                        userInfo => userInfo.UserId, // 第一个集合的连接键
                        user => user.Id, // 第二个集合的连接键
                        (userInfo, user) => new { userInfo, user }
                       ) // 结果组合方式
                       .Where(h => h.user.IsDeleted == false) // 添加 user.IsDeleted == false 的条件
                       .Select(h => new { h.userInfo, h.user });

            // A student matches if the keyword is a substring of the teacher name, DouYin id,
            // DouYin name or login name. A null or empty keyword applies no filter.
            var query = studentQuery
        .WhereIf(!string.IsNullOrEmpty(input.Keyword), x => x.userInfo.TeacherName.Contains(input.Keyword) ||
            x.userInfo.DouYinId.Contains(input.Keyword) ||
            x.userInfo.DouYinName.Contains(input.Keyword) ||
            x.user.UserName.Contains(input.Keyword));

            // Counted before paging, so TotalCount is the number of all matches, not just this
            // page.
            var totalCount = query.Count();

            // Newest StudyStartDate first; paging runs in the query. ToList materializes the page
            // before the Select, so mapping and ExtraProperties parsing run in memory.
            var items = query.OrderByDescending(x => x.userInfo.StudyStartDate)
                             .PageBy(pagedAndSortedResultRequestDto).ToList()
                             .Select(x =>
                             {
                                 // Profile fields come from the mapper, while name, phone, sex and
                                 // avatar come from the account row.
                                 var item = ObjectMapper.Map<UserInfos, StudentPageResponseDto>(x.userInfo);
                                 item.Name = x.user.Name;
                                 item.PhoneNumber = x.user.PhoneNumber;
                                 // Sex is kept as text in ExtraProperties and parsed to an int:
                                 // "1" becomes (Sex)1. A non-numeric value makes int.Parse throw
                                 // and fails the whole request.
                                 if (x.user.ExtraProperties.ContainsKey("Sex"))
                                     item.Sex = (Sex)int.Parse(x.user.ExtraProperties["Sex"].ToString());
                                 if (x.user.ExtraProperties.ContainsKey("Avatar"))
                                     item.Avatar = x.user.ExtraProperties["Avatar"].ToString();
                                 return item;
                             }).ToList();

            // Enrichment is skipped for an empty page, so no lookups run with empty id lists.
            if (items.Any())
            {
                var userIds = items.Select(x => x.UserId).ToList();
                // Two queries serve the whole page: every album link for the page's users, then
                // every referenced album.
                var userPlanAlbums = await _userPlanAlbumsRepository.GetListAsync(x => userIds.Contains(x.UserId)).ConfigureAwait(false);
                var albumIds = userPlanAlbums.Select(x => x.AlbumId).ToList();
                var planAlbums = await _planAlbumsRepository.GetListAsync(x => albumIds.Contains(x.Id)).ConfigureAwait(false);
                foreach (var item in items)
                {
                    // Matching per student is done in memory against the batched lists. A student
                    // with no links or no surviving albums keeps the default Albums value.
                    var studentUserPlanAlbums = userPlanAlbums.Where(x => x.UserId == item.UserId).ToList();
                    if (studentUserPlanAlbums.Any())
                    {
                        var userPlanAlbumIds = studentUserPlanAlbums.Select(x => x.AlbumId).ToList();
                        var studentPlanAlbums = planAlbums.Where(x => userPlanAlbumIds.Contains(x.Id)).ToList();
                        if (studentPlanAlbums.Any())
                        {
                            item.Albums = ObjectMapper.Map<List<PlanAlbums>, List<Albums>>(studentPlanAlbums);
                        }
                    }
                }

                // Only Layer 1 relationship rows are loaded, so only the direct inviter is
                // resolved.
                var recommendUsers = await _userRelationshipsRepository.GetListAsync(x => userIds.Contains(x.UserId) && x.Layer == 1).ConfigureAwait(false);
                if (recommendUsers.Any())
                {
                    // Rows whose InviterId is Guid.Empty carry no inviter and are left out of the
                    // account lookup.
                    var recommendUserIds = recommendUsers.Where(x => x.InviterId != Guid.Empty).Select(x => x.InviterId).ToList();
                    if (recommendUserIds.Any())
                    {
                        var inviterUsers = await _usersRepository.GetListAsync(x => recommendUserIds.Contains(x.Id)).ConfigureAwait(false);
                        if (inviterUsers.Any())
                        {
                            items.ForEach(x =>
                            {
                                // If a student has several Layer 1 rows, the first one returned
                                // wins. If that inviter's account was not found, the inviter
                                // fields stay unset.
                                var recommendUser = recommendUsers.Where(s => s.UserId == x.UserId).FirstOrDefault();
                                if (recommendUser != null)
                                {
                                    var inviterUser = inviterUsers.Where(s => s.Id == recommendUser.InviterId).FirstOrDefault();
                                    if (inviterUser != null)
                                    {
                                        x.InviterId = inviterUser.Id;
                                        x.InviterName = inviterUser.Name;
                                    }
                                }
                            });
                        }
                    }
                }
            }

            response.Items = items;
            response.TotalCount = totalCount;
            return response;
        }

        /// <summary>
        /// Unlike the list and update methods, this does not check CurrentUser.Id.
        /// </summary>
        [UnitOfWork]
        public async Task<StudentResponseDto> GetStudentAsync(Guid id)
        {
            // The profile row is required; with none, DataNotExistsErrorException is thrown before
            // any other lookup.
            var userInfoList = await _userInfosRepository.GetListAsync(x => x.UserId == id).ConfigureAwait(false);
            var userInfos = userInfoList.FirstOrDefault();
            if (userInfos == null)
            {
                throw new DataNotExistsErrorException(nameof(userInfos));
            }
            var result = ObjectMapper.Map<UserInfos, StudentResponseDto>(userInfos);
            // A missing account row is tolerated; name, phone, sex and avatar then keep their
            // mapped or default values.
            var user = (await _usersRepository.GetListAsync(x => x.Id == id).ConfigureAwait(false)).FirstOrDefault();
            if (user != null)
            {
                result.UserName = user.Name;
                result.PhoneNumber = user.PhoneNumber;
                if (user.ExtraProperties.ContainsKey("Sex"))
                    result.Sex = (Sex)int.Parse(user.ExtraProperties["Sex"].ToString());
                if (user.ExtraProperties.ContainsKey("Avatar"))
                    result.Avatar = user.ExtraProperties["Avatar"].ToString();
            }

            // When the teacher's account exists, its current Name replaces the TeacherName copied
            // from the profile.
            var teacherUser = (await _usersRepository.GetListAsync(x => x.Id == userInfos.TeacherId).ConfigureAwait(false)).FirstOrDefault();
            if (teacherUser != null)
            {
                result.TeacherId = teacherUser.Id;
                result.TeacherName = teacherUser.Name;
            }

            var recommendUserInfos = await _userRelationshipsRepository.GetListAsync(x => x.UserId == id && x.Layer == 1).ConfigureAwait(false);
            var recommendUser = recommendUserInfos.FirstOrDefault();
            // Guid.Empty as InviterId is treated as "no inviter" and skips the account lookup.
            if (recommendUser != null && recommendUser.InviterId != Guid.Empty)
            {
                var inviterUser = (await _usersRepository.GetListAsync(x => x.Id == recommendUser.InviterId).ConfigureAwait(false)).FirstOrDefault();
                if (inviterUser != null)
                {
                    result.RecommendId = inviterUser.Id;
                    result.RecommendName = inviterUser.Name;
                }
            }
            // The address is the first one whose CreatorId is the student's id.
            var userAddress = (await _userAddressesRepository.GetListAsync(x => x.CreatorId == id).ConfigureAwait(false)).FirstOrDefault();
            if (userAddress != null)
            {
                result.UserAddressInfo = ObjectMapper.Map<UserAddresses, UserAddressInfo>(userAddress);
            }
            // 查询分配账号
            var userPlanAlbum = await _userPlanAlbumsRepository.GetListAsync(x => x.UserId == id).ConfigureAwait(false);
            // An empty link list yields an empty id list, the album query finds nothing, and
            // Albums stays unset.
            if (userPlanAlbum != null)
            {
                List<Guid> userPlanAlbumIds = userPlanAlbum.Select(x => x.AlbumId).ToList();
                var planAlbum = await _planAlbumsRepository.GetListAsync(x => userPlanAlbumIds.Contains(x.Id)).ConfigureAwait(false);
                if (planAlbum.Any())
                {
                    result.Albums = ObjectMapper.Map<List<PlanAlbums>, List<Albums>>(planAlbum);
                }

            }

            return result;
        }


        /// <summary>
        /// Only TeacherId, TeacherName, DouYinId, DouYinName and UserSynopsis on the profile are
        /// written; account fields are untouched.
        /// </summary>
        [UnitOfWork]
        public async Task UpdateStudentAsync(Guid id, UpdateStudentRequestDto input)
        {
            if (CurrentUser.Id == null || CurrentUser.Id == Guid.Empty)
            {
                throw new DataNotExistsErrorException(nameof(CurrentUser.Id));
            }
            var userInfoList = await _userInfosRepository.GetListAsync(x => x.UserId == id).ConfigureAwait(false);
            var userInfos = userInfoList.FirstOrDefault();
            if (userInfos == null)
            {
                throw new DataNotExistsErrorException(nameof(userInfos));
            }
            // The teacher is re-resolved only when the id changes. It must exist as an account, or
            // DataNotExistsErrorException is thrown, and TeacherName is refreshed from that
            // account.
            if (userInfos.TeacherId != input.TeacherId)
            {
                var teacher = (await _usersRepository.GetListAsync(x => x.Id == input.TeacherId).ConfigureAwait(false)).FirstOrDefault();
                if (teacher == null)
                {
                    throw new DataNotExistsErrorException(nameof(teacher));
                }
                userInfos.TeacherId = teacher.Id;
                userInfos.TeacherName = teacher.Name;
            }
            // These three fields are overwritten as given, so null input values clear them.
            userInfos.DouYinId = input.DouYinId;
            userInfos.DouYinName = input.DouYinName;
            userInfos.UserSynopsis = input.UserSynopsis;
            // Saves the tracked profile; as a [UnitOfWork] method, the change commits when the
            // unit of work completes.
            await _userInfosRepository.UpdateAsync(userInfos).ConfigureAwait(false);
        }
    }
}
