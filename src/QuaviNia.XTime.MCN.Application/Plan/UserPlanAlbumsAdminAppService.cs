/*
 * Assigns albums to users and reads a user's progress through one assigned album. Inserting
 * creates one not-active user album record per requested album through the domain manager. Reading
 * joins user plans, plans, user plan items and plan items, filters the rows by album and
 * completion status, and groups them into one entry per plan with its items nested.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Plan.Admin.Dtos;
using QuaviNia.XTime.Common.Extensions;
using QuaviNia.XTime.MCN.Plan.Manager;
using Volo.Abp.Application.Services;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.Common;

namespace QuaviNia.XTime.MCN.Plan
{
    /// <summary>
    /// Every method requires an authenticated caller; no specific permission is checked here.
    /// </summary>
    [Authorize]
    public class UserPlanAlbumsAdminAppService : ApplicationService, IUserPlanAlbumsAdminAppService
    {

        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        private readonly UserPlanAlbumsManager _userPlanAlbumsManager;
        private readonly IUserPlansRepository _userPlansRepository;
        private readonly IUserPlanItemsRepository _userPlanItemsRepository;
        private readonly IPlanItemsRepository _planItemsRepository;
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        private readonly IPlansRepository _plansRepository;

        public UserPlanAlbumsAdminAppService(IUserPlanAlbumsRepository userPlanAlbumsRepository, UserPlanAlbumsManager userPlanAlbumsManager, IUserPlansRepository userPlansRepository, IUserPlanItemsRepository userPlanItemsRepository, IPlanItemsRepository planItemsRepository, IPlanAlbumsRepository planAlbumsRepository, IPlansRepository plansRepository)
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
        /// Each album id is created separately with status NotActive, decimal.Zero and false; an
        /// exception for one album is caught and ignored, so the remaining ids are still attempted
        /// and the caller is not told which ones failed.
        /// </summary>
        public virtual async Task InsertAsync(UserPlanAlbumsCreateRequestDto input)
        {
            foreach (var albumId in input.AlbumIds)
            {
                try
                {
                    await _userPlanAlbumsManager.CreateAsync(input.UserId, albumId, Enum.Plan.UserPlanStatus.NotActive, decimal.Zero, false);
                }
                catch (Exception)
                {

                }
            }
        }




        /// <summary>
        /// 查询已学习的套系详情
        /// </summary>
        public async Task<UserPlanResponseDto> GetUserPlanAsync(Guid id, UserPlanRequestDto input)
        {
            // Queryables are fetched first so the join below is composed into a single database
            // query.
            var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync();
            var userPlanQueryable = await _userPlansRepository.GetQueryableAsync();
            var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync();
            var planAlbumQueryable = await _planAlbumsRepository.GetQueryableAsync();
            var planQueryable = await _plansRepository.GetQueryableAsync();
            var planItemQueryable = await _planItemsRepository.GetQueryableAsync();
            // The user album record supplies the AlbumId that plans must belong to, and its id
            // limits user plans to this record.
            var userPlanAlbum = await userPlanAlbumQueryable.FirstOrDefaultAsync(x => x.Id == id);
            // Each row pairs one user plan item with its user plan, plan and plan item, so a plan
            // with three items yields three rows.
            var query = from up in userPlanQueryable
                        join p in planQueryable on up.PlanId equals p.Id
                        join ui in userPlanItemQueryable on up.Id equals ui.UserPlanId
                        join pi in planItemQueryable on ui.ItemId equals pi.Id
                        orderby up.Sort, ui.Sort descending
                        select new { UserPlan = up, Plan = p, UserPlanItem = ui, PlanItem = pi };

            // A null Status is treated as Finish and returns finished plans only, UnFinshed
            // returns Active and NotActive plans, and any other value applies no status filter;
            // ToList runs the query so the rows can be grouped in memory.
            var itemList = query.Where(s => s.Plan.AlbumId == userPlanAlbum.AlbumId && s.UserPlan.UserPlanAlbumId == id)
                .WhereIf((input.Status ?? UserPlanStatus.Finish) == UserPlanStatus.Finish, s => s.UserPlan.Status == UserPlanStatus.Finish)
                .WhereIf((input.Status ?? UserPlanStatus.Finish) == UserPlanStatus.UnFinshed, s => s.UserPlan.Status == UserPlanStatus.Active || s.UserPlan.Status == UserPlanStatus.NotActive)
            .ToList();
            // When nothing matches, the method returns null rather than an empty list.
            if (itemList.Count <= 0)
            {
                return null;
            }
            // DistinctBy on plan Id keeps the first row for each plan, so three item rows become
            // one entry; the plans are then re-sorted by plan Sort ascending, replacing the
            // query's ordering.
            var result = itemList.Select(x => new UserPlan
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
            }).DistinctBy(x => x.Id).OrderBy(x => x.Sort).ToList();
            var planAlbum = await planAlbumQueryable.FirstOrDefaultAsync(x => x.Id == userPlanAlbum.AlbumId);
            result.ForEach(x =>
            {
                // Items are rebuilt from the same in-memory rows by matching plan Id, with
                // progress taken from the user plan item and content from the plan item, sorted by
                // plan item Sort descending.
                x.Items = itemList.Where(s => s.Plan.Id == x.Id).Select(s => new UserPlanItemDto
                {
                    CompletePercent = s.UserPlanItem.CompletePercent,
                    Id = s.PlanItem.Id,
                    Media = s.PlanItem.Media,
                    Sort = s.PlanItem.Sort,
                    Status = s.UserPlanItem.Status,
                    Synopsis = s.PlanItem.Synopsis,
                    Title = s.PlanItem?.Title,
                    Type = s.PlanItem.Type,
                    ViewDuration = s.UserPlanItem.ViewDuration,
                }).OrderByDescending(s => s.Sort).ToList();
            });
            return new UserPlanResponseDto
            {
                UserPlans = result
            };
        }
    }
}
