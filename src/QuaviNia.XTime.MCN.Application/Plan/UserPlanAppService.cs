/*
 * Serves a signed-in user's study-plan progress: three read methods list plans with their items,
 * list one album's plans, and return one plan item's content and exams, and one write method marks
 * an item finished and rolls its progress up to the plan and album. Every method reads the current
 * user id and filters by it, builds LINQ queries over repository queryables, and materializes them
 * with ToList or FirstOrDefault. The read methods then attach child lists in memory. Business
 * misses come back as a ResponseData with Fail status and a message, while unexpected exceptions
 * are logged and rethrown.
 */
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enum;
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.MCN.Plan.App.Dtos;
using Volo.Abp.Uow;
using System;
using Microsoft.Extensions.Logging;

namespace QuaviNia.XTime.MCN.Plan
{

    /// <summary>
    /// 用户计划服务
    /// </summary>
    [Authorize]
    public class UserPlanAppService : ApplicationService, IUserPlansAppService
    {
        /// <summary>
        /// User-side repositories hold per-user progress records for albums, plans and items; the
        /// other repositories hold the shared plan catalogue and exam content those records point
        /// to.
        /// </summary>
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        private readonly IUserPlansRepository _userPlansRepository;
        private readonly IUserPlanItemsRepository _userPlanItemsRepository;
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        private readonly IPlansRepository _plansRepository;
        private readonly IPlanItemsRepository _planItemsRepository;
        private readonly IPlanItemInfosRepository _planItemInfosRepository;
        private readonly IExamsRepository _examsRepository;
        private readonly IExamQuestionsRepository _examQuestionsRepository;
        private readonly IExamQuestionItemsRepository _examQuestionItemsRepository;

        public UserPlanAppService(IUserPlanAlbumsRepository userPlanAlbumsRepository,
                                      IUserPlansRepository userPlansRepository,
                                      IUserPlanItemsRepository userPlanItemsRepository,
                                      IPlanAlbumsRepository planAlbumsRepository,
                                      IPlansRepository plansRepository,
                                      IPlanItemsRepository planItemsRepository,
                                      IPlanItemInfosRepository planItemInfosRepository,
                                      IExamsRepository examsRepository,
                                      IExamQuestionsRepository examQuestionsRepository,
                                      IExamQuestionItemsRepository examQuestionItemsRepository)
        {
            _userPlanAlbumsRepository = userPlanAlbumsRepository;
            _userPlansRepository = userPlansRepository;
            _userPlanItemsRepository = userPlanItemsRepository;
            _planAlbumsRepository = planAlbumsRepository;
            _plansRepository = plansRepository;
            _planItemsRepository = planItemsRepository;
            _planItemInfosRepository = planItemInfosRepository;
            _examsRepository = examsRepository;
            _examQuestionsRepository = examQuestionsRepository;
            _examQuestionItemsRepository = examQuestionItemsRepository;
        }


        /// <summary>
        /// 获取用户 某一天（类型）的计划资讯
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<ResponseData<List<UserTodayPlanResponseDto>>> GetUserInProgressPlanAsync(UserTodayPlanRequestDto input)
        {
            // Data starts as an empty list, so a user with no matching plans still gets a Success
            // response with an empty list rather than a null payload.
            var response = new ResponseData<List<UserTodayPlanResponseDto>>();
            response.Data = new List<UserTodayPlanResponseDto>();
            try
            {
                var userId = CurrentUser.Id;

                #region 数据准备

                var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync();
                var userPlanQueryable = await _userPlansRepository.GetQueryableAsync();
                var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync();
                var planAlbumQueryable = await _planAlbumsRepository.GetQueryableAsync();
                var planQueryable = await _plansRepository.GetQueryableAsync();
                var planItemQueryable = await _planItemsRepository.GetQueryableAsync();

                // Inner-joins each user plan to its catalogue plan on the pair (PlanId, AlbumId),
                // so both ids must agree, then joins the album; rows missing either side drop out.
                // A null input.Status disables the status filter, so Status null with Type 1
                // returns every type-1 plan of the user, while Type must always match exactly.
                var userPlanQuery = userPlanQueryable
                                    .Join(planQueryable,
                                            x => new { x.PlanId, x.AlbumId },
                                            y => new { PlanId = y.Id, y.AlbumId },
                                            (x, y) => new { UserPlan = x, Plan = y })
                                    .Join(planAlbumQueryable,
                                            x => x.UserPlan.AlbumId,
                                            y => y.Id,
                                            (x, y) => new { x.UserPlan, x.Plan, PlanAlbum = y })
                                    .Where(s => s.UserPlan.UserId == userId
                                                && (s.UserPlan.Status == input.Status || input.Status == null)
                                                && s.UserPlan.Type == input.Type);

                // Runs the joined query once and copies album, plan and user-plan fields into
                // DTOs; note that UserPlanDto.Sort takes the catalogue plan's Sort, not a user
                // value.
                var userPlanList = userPlanQuery
                                    .Select(item => new UserTodayPlanResponseDto
                                    {
                                        PlanAlbum = new PlanAlbumDto
                                        {
                                            AlbumCycle = item.PlanAlbum.AlbumCycle,
                                            Banner = item.PlanAlbum.Banner,
                                            Cover = item.PlanAlbum.Cover,
                                            CreationTime = item.PlanAlbum.CreationTime,
                                            Id = item.PlanAlbum.Id,
                                            IsShare = item.PlanAlbum.IsShare,
                                            PlanDays = item.PlanAlbum.PlanDays,
                                            Synopsis = item.PlanAlbum.Synopsis,
                                            Title = item.PlanAlbum.Title,
                                            Type = item.PlanAlbum.Type
                                        },
                                        Plan = new PlanDto
                                        {
                                            DayCount = item.Plan.DayCount,
                                            Day = item.Plan.Day,
                                            Id = item.Plan.Id,
                                            AlbumId = item.Plan.AlbumId,
                                            Synopsis = item.Plan.Synopsis,
                                            Title = item.Plan.Title,
                                            Type = item.Plan.Type
                                        },
                                        UserPlan = new UserPlanDto
                                        {
                                            CompletePercent = item.UserPlan.CompletePercent,
                                            Id = item.UserPlan.Id,
                                            PlanId = item.UserPlan.PlanId,
                                            AlbumId = item.UserPlan.AlbumId,
                                            Sort = item.Plan.Sort,
                                            Status = item.UserPlan.Status
                                        }
                                    })
                                    .ToList();

                // Distinct ids of the loaded plans limit the item query below to those plans only.
                var planIds = userPlanList.Select(x => x.Plan.Id).Distinct().ToList();

                // Left join from catalogue items to this user's item records: GroupJoin plus
                // SelectMany with DefaultIfEmpty keeps an item even when the user has no record,
                // yielding UserPlanItem null for it, so every item of each plan appears.
                var joinPlanItemQueryable = planItemQueryable
                                          .Where(s => planIds.Contains(s.PlanId))
                                          .GroupJoin(userPlanItemQueryable.Where(s => s.UserId == userId),
                                                  x => x.Id,
                                                  y => y.ItemId,
                                                  (x, y) => new { PlanItem = x, UserPlanItems = y })
                                          .SelectMany(x => x.UserPlanItems.DefaultIfEmpty(),
                                                  (x, y) => new { x.PlanItem, UserPlanItem = y });

                // Loads all items for all listed plans in one round trip; the loop below then
                // splits them per plan in memory instead of querying once per plan.
                var joinPlanItemList = joinPlanItemQueryable.ToList();
                #endregion


                #region 接数据组装
                foreach (var userTodayPlan in userPlanList)
                {
                    // Picks this plan's items from the preloaded list; an item without a user
                    // record reports NotActive, zero percent and zero view duration. If the user
                    // had two records for one item, the left join would list that item twice.
                    userTodayPlan.PlanItems = joinPlanItemList.Where(s => s.PlanItem.PlanId == userTodayPlan.Plan.Id)
                                                  .Select(x => new UserTodayPlanItemDto
                                                  {
                                                      CompletePercent = x.UserPlanItem == null ? 0 : x.UserPlanItem.CompletePercent,
                                                      Id = x.PlanItem.Id,
                                                      Media = x.PlanItem.Media,
                                                      Sort = x.PlanItem.Sort,
                                                      Status = x.UserPlanItem == null ? UserPlanStatus.NotActive : x.UserPlanItem.Status,
                                                      Synopsis = x.PlanItem.Synopsis,
                                                      Title = x.PlanItem.Title,
                                                      Type = x.PlanItem.Type,
                                                      ViewDuration = x.UserPlanItem == null ? 0 : x.UserPlanItem.ViewDuration
                                                  })
                                                  .ToList();
                    response.Data.Add(userTodayPlan);
                }
                // Success is set only after every plan has its items attached; an exception before
                // this point skips it and goes to the catch.
                response.Status = ResponseStatus.Success;
                #endregion

                return response;
            }
            catch (Exception e)
            {
                // The error is logged and rethrown with a bare throw, so the caller sees the
                // original exception and stack trace rather than a Fail response.
                Logger.LogError(e, "获取用户 某一天（类型）的计划资讯失败");
                throw;
            }
        }


        /// <summary>
        /// 获取用户计划
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ResponseData<UserPlanResponseDto>> GetUserPlanAsync(UserPlanRequestDto input)
        {
            var response = new ResponseData<UserPlanResponseDto>();
            response.Data = new UserPlanResponseDto();
            try
            {

                #region 数据准备
                var userId = CurrentUser.Id;

                var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync();
                var userPlanQueryable = await _userPlansRepository.GetQueryableAsync();
                var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync();
                var planQueryable = await _plansRepository.GetQueryableAsync();
                var planItemQueryable = await _planItemsRepository.GetQueryableAsync();

                // Same composite (PlanId, AlbumId) join as the in-progress query, limited to one
                // album and ordered by the catalogue plan's Sort, which fixes the order of the
                // returned plan list.
                var userPlanQuery = userPlanQueryable
                                     .Join(planQueryable,
                                             x => new { x.PlanId, x.AlbumId },
                                             y => new { PlanId = y.Id, y.AlbumId },
                                             (x, y) => new { UserPlan = x, Plan = y })
                                     .Where(s => s.UserPlan.UserId == userId && s.UserPlan.AlbumId == input.AlbumId)
                                     .OrderBy(s => s.Plan.Sort);

                // The DTO's Id is filled with the catalogue plan id, the same value as PlanId; the
                // grouping loop below matches items on this Id, so changing it would detach every
                // item from its plan.
                var userPlanDtoList = userPlanQuery.Select(s => new UserPlanDto
                {
                    CompletePercent = s.UserPlan.CompletePercent,
                    Day = s.Plan.Day,
                    Id = s.Plan.Id,
                    PlanId = s.Plan.Id,
                    AlbumId = s.Plan.AlbumId,
                    Sort = s.Plan.Sort,
                    Status = s.UserPlan.Status,
                    Synopsis = s.Plan.Synopsis,
                    Title = s.Plan.Title,
                })
                           .ToList();

                // A lazy projection over the already loaded list; it is read when the item query
                // below executes, restricting items to the plans just returned.
                var planIdList = userPlanDtoList.Select(s => s.Id);

                // Unlike the in-progress method this is an inner join starting from the user's
                // item records, so catalogue items the user has no record for are left out of each
                // plan.
                var userPlanItemQuery = userPlanItemQueryable
                                          .Join(planItemQueryable,
                                                  x => x.ItemId,
                                                  y => y.Id,
                                                  (x, y) => new { UserPlanItem = x, PlanItem = y })
                                          .Where(s => s.UserPlanItem.UserId == userId
                                                      && s.UserPlanItem.AlbumId == input.AlbumId
                                                      && planIdList.Contains(s.PlanItem.PlanId));

                // Only the existence of the user's album record is used, to report whether the
                // user has started studying this album.
                var userPlanAlbum = userPlanAlbumQueryable.FirstOrDefault(s => s.UserId == userId && s.AlbumId == input.AlbumId);
                #endregion


                #region 组装数据

                // Id here is the catalogue item id taken from the user record's ItemId, and Sort
                // is the user record's Sort, which orders items within each plan below.
                var userPlanItemDtoList = userPlanItemQuery
                                           .Select(x => new UserPlanItemDto
                                           {
                                               AlbumId = x.UserPlanItem.AlbumId,
                                               CompletePercent = x.UserPlanItem.CompletePercent,
                                               Id = x.UserPlanItem.ItemId,
                                               ListenCount = x.UserPlanItem.ListenCount,
                                               PlanId = x.UserPlanItem.PlanId,
                                               Sort = x.UserPlanItem.Sort,
                                               Status = x.UserPlanItem.Status,
                                               ViewDuration = x.UserPlanItem.ViewDuration
                                           })
                                           .ToList();
                foreach (var userPlanDto in userPlanDtoList)
                {
                    // Matches items to a plan by album id and by the DTO Id, which holds the plan
                    // id, and orders them by Sort; a plan with no user items gets an empty list.
                    var planItems = userPlanItemDtoList.Where(s => s.AlbumId == userPlanDto.AlbumId
                                                                && s.PlanId == userPlanDto.Id)
                                                        .OrderBy(s => s.Sort)
                                                        .ToList();
                    userPlanDto.UserPlanItems = planItems;
                }
                response.Data.UserPlan = userPlanDtoList;
                // IsStudy is true exactly when a user album record exists, independent of how many
                // plans or items were found.
                response.Data.IsStudy = userPlanAlbum != null;

                response.Status = ResponseStatus.Success;
                #endregion

                return response;


            }
            catch (Exception e)
            {
                Logger.LogError(e, "获取用户计划失败");
                throw;
            }
        }

        /// <summary>
        /// 获取用户计划项信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<ResponseData<UserPlanItemInfoResponseDto>> GetUserPlanItemInfoAsync(UserPlanItemInfoRequestDto input)
        {
            var response = new ResponseData<UserPlanItemInfoResponseDto>();
            response.Data = new UserPlanItemInfoResponseDto();
            try
            {
                #region 数据准备
                var userId = CurrentUser.Id;

                // The user must own a record for the requested item; without one the method
                // returns Fail and never loads catalogue content, so item content is only served
                // to users enrolled in that item.
                var userPlanItem = await _userPlanItemsRepository.FirstOrDefaultAsync(s => s.UserId == userId && s.ItemId == input.Id);
                if (userPlanItem == null)
                {
                    response.Message = "用户没有此项计划";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                // userPlanItem.ItemId equals input.Id after the lookup above, so this fetches the
                // catalogue item the request names.
                var planItem = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == userPlanItem.ItemId);
                if (planItem == null)
                {
                    response.Message = "计划项不存在";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }
                // Content rows for the item are returned for every item type, exam or not; an item
                // with no rows gets an empty list.
                var planItemInfoList = (await _planItemInfosRepository.GetQueryableAsync())
                                        .Where(s => s.PlanItemId == input.Id)
                                        .Select(s => new UserPlanItemInfoDto { PlanItemId = s.PlanItemId, Content = s.Content })
                                        .ToList();
                #endregion

                response.Data.UserPlanItemInfos = planItemInfoList;

                // Only Exam items load exam data; exams, their questions and question options are
                // each fetched in a single query for the whole level, then nested in memory.
                if (planItem.Type == PlanItemType.Exam)
                {
                    var examList = (await _examsRepository.GetQueryableAsync())
                                    .Where(s => s.PlanItemId == input.Id)
                                    .OrderBy(s => s.Sort)
                                    .ToList();
                    if (examList.Any())
                    {
                        // Exams are mapped to DTOs first so the loops below can hang question and
                        // option lists onto the mapped objects in Sort order.
                        var examsListDto = ObjectMapper.Map<List<Exams>, List<ExamDto>>(examList);

                        var examIdList = examList.Select(s => s.Id);
                        // Questions for all exams of this item come from one query; they are later
                        // split per exam by ExamId. If no exam has questions, the exam DTOs are
                        // returned without question lists assigned.
                        var examQuestionList = (await _examQuestionsRepository.GetQueryableAsync())
                                                .Where(s => examIdList.Contains(s.ExamId))
                                                .OrderBy(s => s.Sort)
                                                .ToList();
                        if (examQuestionList.Any())
                        {
                            var examQuestionIdList = examQuestionList.Select(s => s.Id);
                            var examQuestionItemList = (await _examQuestionItemsRepository.GetQueryableAsync())
                                                        .Where(s => examQuestionIdList.Contains(s.QuestionId))
                                                        .OrderBy(s => s.Sort)
                                                        .ToList();
                            if (examQuestionItemList != null)
                            {
                                // For each exam, its questions are selected and sorted, mapped,
                                // and each mapped question receives its own options matched on
                                // QuestionId; a question with no options gets an empty list.
                                foreach (var exam in examsListDto)
                                {
                                    var examQuestionListTemp = examQuestionList
                                                                .Where(s => s.ExamId == exam.Id)
                                                                .OrderBy(s => s.Sort)
                                                                .ToList();
                                    var questionDtoListTemp = ObjectMapper.Map<List<ExamQuestions>, List<ExamQuestionDto>>(examQuestionListTemp);
                                    exam.ExamQuestions = questionDtoListTemp;

                                    foreach (var examQuestion in questionDtoListTemp)
                                    {
                                        var examQuestionItemListTemp = examQuestionItemList
                                                                       .Where(s => s.QuestionId == examQuestion.Id)
                                                                       .OrderBy(s => s.Sort)
                                                                       .ToList();
                                        var examQuestionItemListDto = ObjectMapper.Map<List<ExamQuestionItems>, List<ExamQuestionItemDto>>(examQuestionItemListTemp);
                                        examQuestion.ExamQuestionItems = examQuestionItemListDto;
                                    }

                                }
                            }
                        }

                        // Exams is assigned only when the item has at least one exam; otherwise it
                        // stays at the DTO's default while IsExam is still reported true.
                        response.Data.Exams = examsListDto;
                    }
                    response.Data.IsExam = true;
                    response.Status = ResponseStatus.Success;
                    return response;
                }
                else
                {
                    // Non-exam items return only the content rows with IsExam false.
                    response.Data.IsExam = false;
                    response.Status = ResponseStatus.Success;
                    return response;
                }

            }
            catch (Exception e)
            {
                Logger.LogError(e, "获取用户计划项信息失败");
                throw;
            }
        }

        /// <summary>
        /// 更新用户计划项目状态
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<ResponseData<UserPlanItemStatusUpdateResponseDto>> UpdateUserPlanItemStatusAsync(UserPlanItemStatusUpdateRequestDto input)
        {
            var response = new ResponseData<UserPlanItemStatusUpdateResponseDto>();
            try
            {
                var userId = CurrentUser.Id;

                #region 数据准备

                var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync();
                var userPlanQueryable = await _userPlansRepository.GetQueryableAsync();
                var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync();

                // The user's record for the item is the starting point; its AlbumId and PlanId
                // drive the plan lookup and all four counts below. Missing user plan or album
                // records return Fail before any count is taken.
                var userPlanItemModel = userPlanItemQueryable.FirstOrDefault(s => s.UserId == userId && s.ItemId == input.Id);
                if (userPlanItemModel == null)
                {
                    response.Message = "计划项不存在";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }
                // The plan record must match user, album and plan of the item; the album record is
                // then looked up through this plan's AlbumId.
                var userPlanModel = userPlanQueryable.FirstOrDefault(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId && s.PlanId == userPlanItemModel.PlanId);
                if (userPlanModel == null)
                {
                    response.Message = "计划不存在";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }
                var userPlanAlbumModel = userPlanAlbumQueryable.FirstOrDefault(s => s.UserId == userId && s.AlbumId == userPlanModel.AlbumId);
                if (userPlanAlbumModel == null)
                {
                    response.Message = "专辑不存在";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                // Finished counts exclude the current plan and item by Id, and the code below adds
                // one for them, so the current record counts as finished exactly once. Example: 4
                // items, the current one already finished and one other finished gives finish
                // count 1, and 1+1=2 of 4 rather than 3; re-finishing an item does not inflate
                // progress.
                var userPlanCount = userPlanQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId);
                var userPlanFinishCount = userPlanQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId && s.Status == UserPlanStatus.Finish && s.Id != userPlanModel.Id);
                var userPlanItemCount = userPlanItemQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId && s.PlanId == userPlanItemModel.PlanId);
                var userPlanItemFinishCount = userPlanItemQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId && s.PlanId == userPlanItemModel.PlanId && s.Status == UserPlanStatus.Finish && s.Id != userPlanItemModel.Id);

                // The item is marked finished whatever its previous status, and its percent and
                // view duration are overwritten with the request values.
                userPlanItemModel.SetStatus(UserPlanStatus.Finish);
                userPlanItemModel.SetCompletePercent(input.CompletePercent);
                userPlanItemModel.SetViewDuration(input.ViewDuration);

                // When this item was the last unfinished one in the plan, the plan becomes Finish
                // at 100, and the album is then updated in turn; otherwise only the plan percent
                // changes and the album record is left as it was.
                if ((userPlanItemFinishCount + 1) == userPlanItemCount)
                {
                    userPlanModel.Status = UserPlanStatus.Finish;
                    userPlanModel.CompletePercent = 100;
                    if ((userPlanFinishCount + 1) == userPlanCount)
                    {
                        userPlanAlbumModel.SetStatus(UserPlanStatus.Finish);
                        userPlanAlbumModel.SetCompletePercent(100);
                    }
                    else
                    {
                        // Album percent is finished plans over all plans, rounded to two decimals
                        // through the F2 string. Example: 2 others finished of 7, (2+1)*100/7 =
                        // 42.857..., which formats to 42.86 and parses back to 42.86.
                        userPlanAlbumModel.SetCompletePercent(decimal.Parse(((userPlanFinishCount + 1) * 100m / userPlanCount).ToString("F2")));
                    }
                }
                else
                {
                    // Plan percent is finished items over all items. Example: 1 other finished of
                    // 4, (1+1)*100/4 = 50, stored as 50.00.
                    userPlanModel.CompletePercent = decimal.Parse(((userPlanItemFinishCount + 1) * 100m / userPlanItemCount).ToString("F2"));
                }

                // autoSave false defers writing; all three changes are saved together when the
                // surrounding unit of work completes, so if it fails none of the item, plan or
                // album updates persist. The album record is updated even when only the plan
                // changed.
                await _userPlanItemsRepository.UpdateAsync(userPlanItemModel, false);
                await _userPlansRepository.UpdateAsync(userPlanModel, false);
                await _userPlanAlbumsRepository.UpdateAsync(userPlanAlbumModel, false);

                #endregion

                // Result true is returned only after all three updates were queued without an
                // exception.
                response.Status = ResponseStatus.Success;
                response.Data = new UserPlanItemStatusUpdateResponseDto { Result = true };

                return response;

            }
            catch (Exception e)
            {
                Logger.LogError(e, "更新用户计划项目状态失败");
                throw;
            }
        }
    }
}
