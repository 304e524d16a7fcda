/*
 * Enrolls a user in albums and reads back that user's progress through one album's plans.
 * InsertAsync hands each album id to UserPlanAlbumsManager in turn. GetUserPlanAsync joins the
 * user-album, user-plan, plan, plan-item and user-plan-item queryables, filtered by the user, into
 * one flat result. It then groups that result into plans, each carrying its own items. The service
 * keeps no state between calls beyond the injected repositories and manager.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using QuaviNia.XTime.MCN.Plan.Manager;
using QuaviNia.XTime.MCN.Plan.Teacher.Dtos;
using QuaviNia.XTime.MCN.Enum.Plan;
using Volo.Abp.Guids;
using Volo.Abp.Caching;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.ObjectMapping;
using QuaviNia.XTime.MCN.Plan.Dtos.Teacher;

namespace QuaviNia.XTime.MCN.Plan
{
    /// <summary>
    /// 用户计划服务
    /// </summary>
    public class UserPlanAlbumsTeacherAppService : ApplicationService, IUserPlanAlbumsTeacherAppService
    {
        /// <summary>
        /// Used in GetUserPlanAsync both for the main join and for the final lookup of the user's
        /// album record.
        /// </summary>
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        /// <summary>
        /// Used only by InsertAsync; the read path never goes through the manager.
        /// </summary>
        private readonly UserPlanAlbumsManager _userPlanAlbumsManager;
        private readonly IUserPlansRepository _userPlansRepository;
        private readonly IUserPlanItemsRepository _userPlanItemsRepository;
        /// <summary>
        /// These plan-side repositories are only turned into queryables for GetUserPlanAsync and
        /// are never written.
        /// </summary>
        private readonly IPlanItemsRepository _planItemsRepository;
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        private readonly IPlansRepository _plansRepository;


        public UserPlanAlbumsTeacherAppService(IUserPlanAlbumsRepository userPlanAlbumsRepository, UserPlanAlbumsManager userPlanAlbumsManager, IUserPlansRepository userPlansRepository, IUserPlanItemsRepository userPlanItemsRepository, IPlanItemsRepository planItemsRepository, IPlanAlbumsRepository planAlbumsRepository, IPlansRepository plansRepository)
        {
            _userPlanAlbumsRepository = userPlanAlbumsRepository;
            _userPlanAlbumsManager = userPlanAlbumsManager;
            _userPlansRepository = userPlansRepository;
            _userPlanItemsRepository = userPlanItemsRepository;
            _planItemsRepository = planItemsRepository;
            _planAlbumsRepository = planAlbumsRepository;
            _plansRepository = plansRepository;


        }

        /// <summary>
        /// 新增计划
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual async Task InsertAsync(UserPlanAlbumsCreateRequestDto input)
        {
            foreach (var albumId in input.AlbumIds)
            {

                // Each album is created in its own try, so a failure on one album does not stop
                // the loop over the remaining ids.
                try
                {
                    // 创建实体对象
                    await _userPlanAlbumsManager.CreateAsync(input.UserId, albumId, UserPlanStatus.Active, decimal.Zero, false).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Any exception from CreateAsync skips that album silently. The method still
                    // completes normally, and the caller cannot tell which albums were not
                    // created.
                    continue;
                }

            }

        }

        /// <summary>
        /// 指定计划详情
        /// </summary>
        /// <param name="id">专辑Id</param>
        /// <returns></returns>
        public virtual async Task<UserPlanResponseDto> GetUserPlanAsync(Guid id,UserPlanRequestDto input)
        {
            var userId = input.UserId;
            var queryableUserPlanAlbums = await _userPlanAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryableUserPlans = await _userPlansRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryableUserPlanItems = await _userPlanItemsRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryablePlanAlbums = await _planAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryablePlans = await _plansRepository.GetQueryableAsync().ConfigureAwait(false);
            var queryablePlanItems = await _planItemsRepository.GetQueryableAsync().ConfigureAwait(false);

            // Looked up by primary key, so this is null when no album has that id, and the null is
            // passed through into the response unchanged.
            var planAlbum =await AsyncExecuter.FirstOrDefaultAsync(queryablePlanAlbums, a=>a.Id==id).ConfigureAwait(false);
            // All joins are inner joins, so a plan shows up only if it has at least one plan item
            // with a user-plan-item row for this user. Each result row is one plan item paired
            // with its plan, so a plan with three such items produces three rows.
            var query = from userPlanAlbum in queryableUserPlanAlbums
                       join userPlan in queryableUserPlans on userPlanAlbum.Id equals userPlan.UserPlanAlbumId
                       join plan in queryablePlans on userPlan.PlanId equals plan.Id
                       where userPlanAlbum.UserId == userId
                       where userPlan.AlbumId == id
                       join planItem in queryablePlanItems on plan.Id equals planItem.PlanId
                       join userPlanItem in queryableUserPlanItems on planItem.Id equals userPlanItem.ItemId
                       where userPlanItem.UserId == userId
                       select new
                       {
                           Plan = plan,
                           PlanItem = planItem,
                           UserPlan = userPlan,
                           UserPlanItem = userPlanItem,
                       };
            // Runs the query once, synchronously, and keeps the rows in memory. Both the plan
            // projection and the per-plan item projection below read from this list instead of
            // querying again.
            var itemList = query.ToList();
            // DistinctBy on the plan id collapses the per-item rows to one entry per plan, taking
            // UserPlan fields from the first row. For example, rows (P, I1) and (P, I2) become a
            // single plan P. Plans are then ordered by ascending Sort.
            var userPlans = itemList
                .Select(x =>
                new UserPlan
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
                    CompletePercent=x.UserPlan.CompletePercent,
                })
                .DistinctBy(x => x.Id)
                .OrderBy(x => x.Sort)
                .ToList();
            // Items for each plan are picked back out of itemList by plan id and ordered by
            // descending Sort, the opposite direction to the plan ordering.
            userPlans.ForEach(x =>
            {
                x.Items = itemList
                    .Where(s => s.Plan.Id == x.Id)
                    .Select(s =>
                    new UserPlanItemDto
                    {
                        Id=s.PlanItem.Id,
                        CompletePercent=s.UserPlanItem.CompletePercent,
                        Media=s.PlanItem.Media,
                        Sort=s.PlanItem.Sort,
                        Status=s.UserPlanItem.Status,
                        Synopsis=s.PlanItem.Synopsis,
                        Title=s.PlanItem?.Title,
                        Type=s.PlanItem.Type,
                        ViewDuration=s.UserPlanItem.ViewDuration,
                    }
                    ).OrderByDescending(a=>a.Sort).ToList();
            });
            // FirstAsync throws when the user has no album record for this id. That happens even
            // after the join has run, so the method fails instead of returning an empty plan list.
            var userPlanAlbumModel = await AsyncExecuter.FirstAsync(queryableUserPlanAlbums, x => x.UserId == userId && x.AlbumId == id).ConfigureAwait(false);
            // AlbumId echoes the id argument, and UserId is taken from the request body rather
            // than from the album record.
            var response = new UserPlanResponseDto
            {
                UserId = input.UserId,
                AlbumId = id,
                CreateDate = userPlanAlbumModel.CreateDate,
                PlanAlbum = planAlbum,
                Plans = userPlans
            };

            return response;
        }
    }
}
