/*
 * Serves the signed-in user's plan albums: a filtered, paged list of the albums they are enrolled
 * in, and one album's detail with that user's plans and items nested under it. Both methods filter
 * by the current user's id, join the user's progress tables to the album, plan and item tables
 * through repository queryables, and copy the results into DTOs. The list is counted and paged in
 * the database. The detail query is loaded into memory first, then grouped into plans and items.
 */
using QuaviNia.XTime.MCN.Plan.App.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using QuaviNia.XTime.MCN.Plan.Manager;
using System.Linq;

namespace QuaviNia.XTime.MCN.Plan
{
    /// <summary>
    /// Both methods read CurrentUser.Id and use it as the only key that scopes rows to a user, so
    /// the class requires an authenticated caller.
    /// </summary>
    [Authorize]
    public class UserPlanAlbumsAppService : ApplicationService, IUserPlanAlbumsAppService
    {
        #region 依赖注入

        /// <summary>
        /// Each repository is used only for GetQueryableAsync, so each query below runs as one
        /// composed database query rather than as separate loads.
        /// </summary>
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        private readonly UserPlanAlbumsManager _userPlanAlbumsManager;
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        private readonly IPlansRepository _plansRepository;
        private readonly IPlanItemsRepository _planItemsRepository;
        private readonly IUserPlansRepository _userPlansRepository;
        private readonly IUserPlanItemsRepository _userPlanItemsRepository;

        public UserPlanAlbumsAppService(
            IUserPlanAlbumsRepository userPlanAlbumsRepository,
            UserPlanAlbumsManager userPlanAlbumsManager,
            IPlanAlbumsRepository planAlbumsRepository,
            IUserPlansRepository userPlansRepository,
            IUserPlanItemsRepository userPlanItemsRepository,
            IPlansRepository plansRepository,
            IPlanItemsRepository planItemsRepository
            )
        {
            _userPlanAlbumsRepository = userPlanAlbumsRepository;
            _userPlanAlbumsManager = userPlanAlbumsManager;
            _planAlbumsRepository = planAlbumsRepository;
            _userPlansRepository = userPlansRepository;
            _userPlanItemsRepository = userPlanItemsRepository;
            _plansRepository = plansRepository;
            _planItemsRepository = planItemsRepository;

        }
        #endregion

        #region APP切片

        /// <summary>
        /// 我的-分页
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual async Task<PagedResultDto<UserPlanAlbumsPageResponseDto>> GetPageAsync(UserPlanAlbumsPageRequestDto input)
        {
            // This request object exists only to carry the skip and take values into PageBy; its
            // sorting field is not used, since the order comes from the query itself.
            var requestDto = new PagedAndSortedResultRequestDto();

            requestDto.MaxResultCount = input.PageSize;
            requestDto.SkipCount = input.GetSkipCount();

            var userId = CurrentUser.Id;

            var queryableUserPlanAlbum = await _userPlanAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryableAlbum = await _planAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);

            // This is an inner join, so a user album row whose AlbumId has no matching album is
            // left out of both the count and the page. Sorting by album Sort before paging keeps
            // page boundaries the same between requests.
            var query = from userPlanAlbum in queryableUserPlanAlbum
                        join planAlbum in queryableAlbum on userPlanAlbum.AlbumId equals planAlbum.Id
                        where userPlanAlbum.UserId == userId
                        orderby planAlbum.Sort descending
                        select new
                        {
                            // Both entities are kept in the projection so the filters below can
                            // test the user's status and the album's channel or title.
                            UserPlanAlbum = userPlanAlbum,
                            PlanAlbum = planAlbum
                        };

            #region 条件查询

            // WhereIf adds each filter only when its condition is true, so a missing status, an
            // empty channel id or an empty keyword leaves the query unfiltered on that field.
            query = query.WhereIf(input.Status.HasValue, x => x.UserPlanAlbum.Status == input.Status);

            query = query.WhereIf(input.ChannelId != null && input.ChannelId != Guid.Empty, x => x.PlanAlbum.ChannelId == input.ChannelId);

            query = query.WhereIf(!string.IsNullOrEmpty(input.Keyword), x => x.PlanAlbum.Title.Contains(input.Keyword));
            #endregion

            // The count runs on the filtered query before paging, so it is the total number of
            // matches, not the size of this page.
            var count = query.Count();
            var queryableAlbumList = query
                                     .PageBy(requestDto);

            // Id is the album's id, not the user-album row's id, so callers can pass it straight
            // to GetUserPlanAsync.
            var planAlbumList = queryableAlbumList.Select(x => new UserPlanAlbumsPageResponseDto
            {
                // 完成度
                CompletePercent = x.UserPlanAlbum.CompletePercent,
                Id = x.PlanAlbum.Id,
                Status = x.UserPlanAlbum.Status,
                Synopsis = x.PlanAlbum.Synopsis,
                Thumb = x.PlanAlbum.Thumb,
                Title = x.PlanAlbum.Title
            }).ToList();

            var resultDto = new PagedResultDto<UserPlanAlbumsPageResponseDto>(count, planAlbumList);

            return resultDto;
        }

        /// <summary>
        /// 我的详情-获取我的计划
        /// </summary>
        /// <returns></returns>
        public async Task<PlanAlbumsDto> GetUserPlanAsync(Guid id)
        {
            var userId = CurrentUser.Id;

            var queryableUserPlanAlbum = await _userPlanAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryablePlanAlbum = await _planAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryableUserPlan = await _userPlansRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryablePlan = await _plansRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryableUserPlanItem = await _userPlanItemsRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryablePlanItem = await _planItemsRepository.GetQueryableAsync().ConfigureAwait(false);

            // The album is fetched separately so that its Id can narrow the plan join below.
            var planAlbum = await AsyncExecuter.FirstOrDefaultAsync(queryablePlanAlbum.Where(x => x.Id == id)).ConfigureAwait(false);

            // This is null when the user has no record for this album, and it is returned as null.
            var userPlanAlbum = await AsyncExecuter.FirstOrDefaultAsync(queryableUserPlanAlbum.Where(x => x.UserId == userId && x.AlbumId == id)).ConfigureAwait(false);

            // The four inner joins produce one row per plan item the user has a record for. A plan
            // without a user plan row for this user, and an item without a user item row, are both
            // dropped, so a plan with none of its items recorded does not appear.
            var itemList = (from plan in queryablePlan
                            join planItem in queryablePlanItem on plan.Id equals planItem.PlanId
                            join userPlan in queryableUserPlan on plan.Id equals userPlan.PlanId
                            join userPlanItem in queryableUserPlanItem on planItem.Id equals userPlanItem.ItemId
                            where userPlan.UserId == userId && userPlanItem.UserId == userId && plan.AlbumId == planAlbum.Id
                            select new
                            {
                                Plan = plan,
                                PlanItem = planItem,
                                UserPlan = userPlan,
                                UserPlanItem = userPlanItem
                            }
                           ).ToList();

            var planAlbumsDto = new PlanAlbumsDto();
            planAlbumsDto.UserPlanAlbum = userPlanAlbum;

            // A plan with three joined items arrives as three rows. DistinctBy on plan Id reduces
            // them to one UserPlan, taking status and dates from the first row.
            var planList = itemList.Select(x => new UserPlan
            {
                CreateDate = x.UserPlan.CreateDate,
                Day = x.Plan.Day,
                Hour = x.Plan.Hour,
                Id = x.Plan.Id,
                Minute = x.Plan.Minute,
                Month = x.Plan.Month,
                Sort = x.Plan.Sort,
                Synopsis = x.Plan.Synopsis,
                Thumb = x.Plan.Thumb,
                Title = x.Plan.Title,
                Year = x.Plan.Year,
                Status = x.UserPlan.Status,
                StartDateTime = x.UserPlan.StartDateTime,
                CompletePercent = x.UserPlan.CompletePercent
            }).DistinctBy(x => x.Id).OrderByDescending(x => x.Sort).ToList();

            planList.ForEach(x =>
            {
                // Items are regrouped from the full in-memory row list by plan id and sorted by
                // item Sort descending, the same ordering used for the plans.
                x.Items = itemList.Where(s => s.Plan.Id == x.Id)
                                  .Select(s => new UserPlanItemDto
                                  {
                                      CompletePercent = s.UserPlanItem.CompletePercent,
                                      Id = s.PlanItem.Id,
                                      Media = s.PlanItem.Media,
                                      Sort = s.PlanItem.Sort,
                                      Status = s.UserPlanItem.Status,
                                      Synopsis = s.PlanItem.Synopsis,
                                      Title = s.PlanItem?.Title,
                                      Type = s.PlanItem.Type,
                                      ViewDuration = s.UserPlanItem.ViewDuration
                                  }).OrderByDescending(a => a.Sort).ToList();
            });

            // The user album record, the plans and their nested items are returned together in one
            // DTO.
            planAlbumsDto.Plans = planList;
            return planAlbumsDto;
        }
        #endregion

    }

}
