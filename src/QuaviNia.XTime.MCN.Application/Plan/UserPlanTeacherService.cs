/*
 * Reads one user's study progress as a three-level tree of album, plan and plan item, and records
 * an item as finished for a teacher view. Every method returns ParamsError at once when
 * input.UserId is empty, and returns NotExit with a message when a needed row is missing, instead
 * of throwing. The two list methods compose IQueryable filters over the per-user rows, joined to
 * the plan rows that hold StartAt/EndAt windows, Sort and Type, and turn the results into nested
 * DTOs. GetUserPlanItemInfoAsync loads one item's info rows and, for exam items, its exams with
 * their questions and options. UpdateUserPlanItemStatusAsync marks an item finished and rolls the
 * new percentage up to its plan and album. Unexpected exceptions are logged and rethrown.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Plan.Teacher.Dtos;

namespace QuaviNia.XTime.MCN.Plan
{
    /// <summary>
    /// 用户计划
    /// </summary>
    public class UserPlanTeacherService : ApplicationService, IUserPlansTeacherService
    {
        #region 初始化
        /// <summary>
        /// The first three repositories hold per-user rows that carry UserId, Status and
        /// CompletePercent. The next four hold the shared rows those join to through AlbumId,
        /// PlanId and ItemId. The info and exam repositories are read only by
        /// GetUserPlanItemInfoAsync.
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

        /// <summary>
        /// Every dependency is injected and stored unchanged; the class keeps no other state
        /// between calls.
        /// </summary>
        public UserPlanTeacherService(
            IUserPlanAlbumsRepository userPlanAlbumsRepository,
            IUserPlansRepository userPlansRepository,
            IUserPlanItemsRepository userPlanItemsRepository,
            IPlanAlbumsRepository planAlbumsRepository,
            IPlansRepository plansRepository,
            IPlanItemsRepository planItemsRepository,
            IPlanItemInfosRepository planItemInfosRepository,
            IExamsRepository examsRepository,
            IExamQuestionsRepository examQuestionsRepository,
            IExamQuestionItemsRepository examQuestionItemsRepository
            )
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
        #endregion

        /// <summary>
        /// 获取用户今日计划列表
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<ResponseData<UserTodayPlanTeacherResponseDto>> GetUserTodayPlanAsync(UserTodayPlanTeacherRequestDto input)
        {
            // The response is created before validation so that each early return can still carry
            // a status.
            var response = new ResponseData<UserTodayPlanTeacherResponseDto>();
            
            #region 初始化语言已经获取userId
            // An empty UserId stops the call before any repository is touched.
            if (input.UserId == Guid.Empty)
            {
                //未登录
                response.Status = ResponseStatus.ParamsError;
                return response;
            }
            var userId = input.UserId;
            #endregion

            try
            {
                #region 【1】.1 获取专辑相关信息用于后续筛选(若返回结果集过大可优化搜索方式)
                //查询出专辑百分比
                var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync();
                // GetQueryableAsync returns deferred queries, so nothing reaches the database
                // until a query is enumerated by Any, foreach or ToList.
                var userPlanQueryable = await _userPlansRepository.GetQueryableAsync();
                var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync();
                
                var planAlbumQueryable = await _planAlbumsRepository.GetQueryableAsync();
                var planQueryable = await _plansRepository.GetQueryableAsync();
                var planItemQueryable = await _planItemsRepository.GetQueryableAsync();

                //join联合查询
                var userTodayPlanInfoList = userPlanAlbumQueryable.Where(s =>
                     s.UserId == input.UserId && s.GroupId == input.GroupId && s.Status == UserPlanStatus.Active).Where(s =>
                     userPlanQueryable.Where(x => x.UserId == input.UserId && x.GroupId == input.GroupId && x.Status == UserPlanStatus.Active)
                     .Join(planQueryable, x => x.PlanId, y => y.Id , (x, y) => new { UserPlanModel = x, PlanModel = y })
                     .Where(x => x.PlanModel.StartAt <= input.NowTime && x.PlanModel.EndAt >= input.NowTime).Select(r => r.UserPlanModel.AlbumId)
                     .Contains(s.AlbumId
                     ));

                // The query above keeps the user's Active albums in input.GroupId whose AlbumId
                // belongs to one of the user's Active plans in that group with StartAt <= NowTime
                // <= EndAt. Both ends are inclusive, so a plan running 08:00–10:00 still counts at
                // exactly 10:00. Any runs this query once, and the foreach below runs it again.
                if(userTodayPlanInfoList == null || !userTodayPlanInfoList.Any())
                {
                    // No album is in a current window; Data is left unset.
                    response.Message = "用户此时段没有安排的计划";
                    response.Status = ResponseStatus.NotExit;
                    return response;
                }

                //关联专辑表
                userTodayPlanInfoList = userTodayPlanInfoList.Join(planAlbumQueryable, x => x.AlbumId, y => y.Id, (x, y) => new { UserPlanModel = x , AlbumModel = y })
                    .OrderBy(s => s.AlbumModel.Sort).Select(s => s.UserPlanModel);
                #endregion

                #region 【2】封装当天日期的专辑信息
                // The inner join with the album table orders albums by the album's Sort. An album
                // with no matching row in planAlbumQueryable drops out here even though it passed
                // the Any check, so the call can return Success with an empty list.
                var userTodayPlanListDto = new List<UserTodayPlanAlbumTeacherDto>();
                // Each album iteration issues its own plan query, and each plan issues its own
                // item query.
                foreach (var userTodayPlanAlbum in userTodayPlanInfoList)
                {
                    // The album percentage is copied from the stored user album row, not
                    // recomputed.
                    var userTodayPlanAlbumDto = new UserTodayPlanAlbumTeacherDto()
                    {
                        AlbumId = userTodayPlanAlbum.AlbumId,
                        CompletePercent = userTodayPlanAlbum.CompletePercent
                    };

                    #region join联合查询
                    //查询符合专辑的计划信息
                    var userPlanTodayInfoList = userPlanQueryable.Where(s =>
                        s.UserId == userId && s.AlbumId == userTodayPlanAlbumDto.AlbumId)
                        .Join(planQueryable, x => x.PlanId, y => y.Id, (x, y) => new { UserPlanModel = x, PlanModel = y })
                        .Where(x => x.PlanModel.StartAt <= input.NowTime && x.PlanModel.EndAt >= input.NowTime)
                        .OrderBy(s => s.PlanModel.StartAt)
                        .Select(s => s.UserPlanModel);
                                       
                    #endregion


                    #region 【4】.1 遍历添加到专辑下
                    // Plans here are filtered by user, album and the NowTime window only, with no
                    // GroupId or Status condition, and are ordered by StartAt.
                    foreach (var userTodayPlan in userPlanTodayInfoList)
                    { //遍历添加UserPlans
                        // Id holds the PlanId, not the user plan row's Id. UserPlanItems starts
                        // empty, so a plan with no current items still returns an empty list.
                        var userTodayPlanDto = new UserTodayPlanTeacherDto
                        {
                            Id = userTodayPlan.PlanId,
                            AlbumId = userTodayPlan.AlbumId,
                            CompletePercent = userTodayPlan.CompletePercent,
                            UserPlanItems = new List<UserTodayPlanItemTeacherDto>()
                        };


                        #region join联合查询
                        //查询专辑下的UserPlanItems(join联合查询)
                        var userTodayPlanItemInfoList = userPlanItemQueryable.Where(s =>
                           s.UserId == userId && s.AlbumId == userTodayPlan.AlbumId && s.PlanId == userTodayPlan.PlanId)
                           .Join(planItemQueryable, x => x.ItemId, y => y.Id, (x, y) => new { UserPlanItemModel = x, PlanItemModel = y })
                           .Where(x => x.PlanItemModel.StartAt <= input.NowTime && x.PlanItemModel.EndAt >= input.NowTime)
                           .OrderBy(s => s.PlanItemModel.Sort)
                           .Select(s => s.UserPlanItemModel);
                              

                        #endregion

                        // An item is included only when its own StartAt/EndAt window also contains
                        // NowTime, and items are ordered by the plan item's Sort. Any and the
                        // foreach each run this query.
                        if (userTodayPlanItemInfoList.Any()) //存在计划项
                        {
                            //遍历添加完整今日计划项
                            foreach (var item in userTodayPlanItemInfoList)
                            {
                                // Here Id is the user item row's Id, while PlanItemId carries the
                                // plan item id that the other methods take as input.Id.
                                var userTodayPlanItemDto = new UserTodayPlanItemTeacherDto
                                {
                                    Id = item.Id,
                                    AlbumId = item.AlbumId,
                                    PlanId = item.PlanId,
                                    CompletePercent = item.CompletePercent,
                                    PlanItemId = item.ItemId,
                                    Status = item.Status
                                };

                                userTodayPlanDto.UserPlanItems.Add(userTodayPlanItemDto);
                            }
                        }

                        // Plans are appended in StartAt order within their album.
                        userTodayPlanAlbumDto.UserTodayPlans.Add(userTodayPlanDto);
                    }
                    #endregion

                    userTodayPlanListDto.Add(userTodayPlanAlbumDto);
                }
                #endregion

                // Albums come out in album Sort order, with plans and items nested beneath them.
                response.Data = new UserTodayPlanTeacherResponseDto { UserTodayPlans = userTodayPlanListDto };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception e)
            {
                // A bare throw keeps the original stack trace after logging, so the caller still
                // sees the failure.
                Logger.LogError(e, "获取用户今日计划列表失败");
                throw;
            }
        }
        
        /// <summary>
        /// 获取用户计划列表
        /// </summary>
        /// <returns></returns>
        public async Task<ResponseData<UserPlanTeacherResponseDto>> GetUserPlanAsync(UserPlanTeacherRequestDto input)
        {
            // Unlike the today view, this list is flat: plans from all qualifying albums go into
            // one list, and items are attached afterwards.
            var response = new ResponseData<UserPlanTeacherResponseDto>();
            
            #region 初始化语言已经获取userId
            // An empty UserId returns ParamsError before any query is built.
            if (input.UserId == Guid.Empty)
            {
                //未登录
                response.Status = ResponseStatus.ParamsError;
                return response;
            }
            var userId = input.UserId;
            #endregion

            try
            {
                #region 【1】获取专辑相关信息用于后续筛选(若返回结果集过大可优化)
                //查询出专辑百分比
                var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync();
                var userPlanQueryable = await _userPlansRepository.GetQueryableAsync();
                var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync();

                var planQueryable = await _plansRepository.GetQueryableAsync();
                var planItemQueryable = await _planItemsRepository.GetQueryableAsync();

                // This uses the same album filter as GetUserTodayPlanAsync but skips the join with
                // the album table, so album order is whatever the database returns.
                var userPlanInfoList = userPlanAlbumQueryable.Where(s =>
                        s.UserId == input.UserId && s.GroupId == input.GroupId && s.Status == UserPlanStatus.Active);

                //join联合查询
                userPlanInfoList = userPlanInfoList.Where(s => 
                userPlanQueryable.Where(x => 
                x.UserId == input.UserId && 
                x.GroupId == input.GroupId && 
                x.Status == UserPlanStatus.Active)
                    .Join(planQueryable, x => x.PlanId , y => y.Id, (x, y) => new { UserPlanModel = x, PlanModel = y })
                    .Where(x => x.PlanModel.StartAt <= input.NowTime && x.PlanModel.EndAt >= input.NowTime)
                    .Select(r => r.UserPlanModel.AlbumId)
                    .Contains(s.AlbumId));
                
                // NotExit means no active album currently has an active plan in its window.
                if(userPlanInfoList == null || !userPlanInfoList.Any())
                {
                    response.Message = "用户此时段没有安排的计划";
                    response.Status = ResponseStatus.NotExit;
                    return response;
                }
                #endregion

                #region 【2】封装筛选电子书和在线视频类型为当前专辑的Plans数据
                var userPlanListDto = new List<UserPlanTeacherDto>();
                foreach (var userPlanAlbum in userPlanInfoList)
                {
                    #region join联合查询今天专辑对应完成的计划信息
                    
                    // The user's plan ids in this album, with any group or status, are pulled into
                    // memory and intersected with the ids of every plan whose Type is EBook or
                    // VIDEO. IntersectBy also removes duplicates: user ids [A, B, A] against typed
                    // ids [A, C] give [A]. The typed-id query runs again for each album.
                    var planIdList = userPlanQueryable.Where(x => x.AlbumId == userPlanAlbum.AlbumId && x.UserId == input.UserId)
                        .Select(s => s.PlanId).AsEnumerable().IntersectBy(
                        planQueryable.Where(x => x.Type == PlanType.EBook || x.Type == PlanType.VIDEO)
                        .Select(s => s.Id), x => x).ToList();

                    // The id list becomes an IN filter. No time window applies here, and plans are
                    // ordered by the plan's Sort.
                    var userPlanInfos = userPlanQueryable.Where(s =>
                        s.UserId == userId && s.AlbumId == userPlanAlbum.AlbumId && planIdList.Contains(s.PlanId))
                        .Join(planQueryable, x => x.PlanId, y => y.Id, (x, y) => new { UserPlanModel = x, PlanModel = y })
                        .OrderBy(s => s.PlanModel.Sort)
                        .Select(s => s.UserPlanModel);
                       
                    #endregion

                    // Each album's mapped plans are appended in turn, so the flat list is grouped
                    // by album and sorted by Sort within each album.
                    var userPlanDtoList = ObjectMapper.Map<IEnumerable<UserPlans>, List<UserPlanTeacherDto>>(userPlanInfos.ToList());
                    userPlanListDto.AddRange(userPlanDtoList);
                }
                #endregion

                #region 【3】查询计划项(如果用户还没开启计划，则此时此类型计划项是没有值的，前端需自行判定)
                //查询出计划相关用户数据
                var userPlanItemInfoList = await _userPlanItemsRepository.GetQueryableAsync();
                // These queryables are fetched again under new names. They run against the same
                // repositories as those obtained earlier.
                var planItemList = await _planItemsRepository.GetQueryableAsync();

                //join库表一起查
                var userPlanItemDtoTemp = userPlanItemInfoList.Where(s => s.UserId == userId).
                    Join(planItemList, x => x.ItemId, y => y.Id, (x, y) => new { UserPlanItemModel = x, PlanItemModel = y })
                    .OrderBy(s => s.PlanItemModel.Sort)
                    .Select(s => s.UserPlanItemModel);
                
                // Every item the user has, across all albums and plans, is loaded in one query and
                // mapped in memory. The inner join drops user items whose ItemId has no plan item
                // row.
                var userPlanItemDtoInfoList = ObjectMapper.Map<IEnumerable<UserPlanItems>, List<UserPlanItemTeacherDto>>(userPlanItemDtoTemp.ToList());

                // Items are matched to plans in memory. Each item DTO's AlbumId and PlanId are
                // compared with the plan DTO's AlbumId and Id, then sorted by the DTO's Sort.
                foreach (var userPlanDto in userPlanListDto)
                {
                    var itemList = userPlanItemDtoInfoList.Where(s =>
                    s.AlbumId == userPlanDto.AlbumId && s.PlanId == userPlanDto.Id).OrderBy(s => s.Sort).ToList();

                    // When no item matches, UserPlanItems keeps whatever the mapper assigned
                    // instead of being replaced.
                    if (itemList != null && itemList.Any())
                    {
                        userPlanDto.UserPlanItems = itemList;
                    }
                }
                #endregion

                // Plans appear in the list even when the user has not started them; in that case
                // their items are absent.
                response.Data = new UserPlanTeacherResponseDto { UserPlans = userPlanListDto };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "获取用户计划列表失败");
                throw;
            }
        }

        /// <summary>
        /// 获取用户计划项信息(随堂测/习题/录像/直播时)
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<ResponseData<UserPlanItemInfoTeacherResponseDto>> GetUserPlanItemInfoAsync(UserPlanItemInfoTeacherRequestDto input)
        {
            var response = new ResponseData<UserPlanItemInfoTeacherResponseDto>();
            // Data is created up front, so even the ParamsError and NotExit responses carry an
            // empty DTO rather than no Data.
            response.Data = new UserPlanItemInfoTeacherResponseDto() { };

            try
            {
                #region 初始化语言已经获取userId
                // The UserId check sits inside the try block here, unlike the two list methods.
                if (input.UserId == Guid.Empty)
                {
                    //未登录
                    response.Status = ResponseStatus.ParamsError;
                    return response;
                }
                var userId = input.UserId;
                #endregion

                // input.Id is the plan item id. The user's progress row for it must exist before
                // any item content is returned.
                var userPlanItem = await _userPlanItemsRepository.FirstOrDefaultAsync(s => s.UserId == userId && s.ItemId == input.Id);
                if (userPlanItem == null)
                {
                    //用户没有此项计划
                    response.Message = "用户没有此项计划";
                    response.Status = ResponseStatus.NotExit;
                    return response;
                }

                // This looks up the same id as input.Id, since ItemId already matched it above.
                var planItem = await _planItemsRepository.FirstOrDefaultAsync(s => s.Id == userPlanItem.ItemId);
                if(planItem == null)
                {
                    response.Message = "计划项不存在";
                    response.Status = ResponseStatus.NotExit;
                    return response;
                }

                //查询其他信息,方便后期一次性返回拿取
                var planItemInfoList = (await _planItemInfosRepository.GetQueryableAsync()).Where(s => s.PlanItemId == input.Id)
                    .Select(s => new UserPlanItemInfoTeacherDto
                    {
                        PlanItemId = s.PlanItemId,
                        Content = s.Content
                    }).ToList();

                // Info rows are projected inside the query and returned for every item type; the
                // list may be empty.
                response.Data.UserPlanItemInfos = planItemInfoList;

                //随堂测试时
                if (planItem.Type == PlanItemType.Exam)
                {
                    // Exams for this item are ordered by Sort and loaded in full.
                    var examList = (await _examsRepository.GetQueryableAsync()).Where(s => s.PlanItemId == input.Id)
                        .OrderBy(s => s.Sort).ToList();
                    if(examList != null && examList.Any())
                    {
                        // Exams are mapped first, and their DTOs are filled in below.
                        var examsListDto = ObjectMapper.Map<List<Exams>, List<ExamTeacherDto>>(examList);
                        // This stays a deferred Select over the in-memory list. Contains turns it
                        // into an IN filter, so all questions load in one query.
                        var examIdList = examList.Select(s => s.Id);

                        #region join联合查询
                        // Questions for all exams are fetched together and split per exam in
                        // memory, avoiding one query per exam.
                        var examQuestionList = (await _examQuestionsRepository.GetQueryableAsync()).Where(s => examIdList.Contains(s.ExamId))
                            .OrderBy(s => s.Sort).ToList();
                        
                        if (examQuestionList != null && examQuestionList.Any())
                        {
                            var examQuestionIdList = examQuestionList.Select(s => s.Id);
                            // All options for all loaded questions are fetched in one query,
                            // ordered by Sort.
                            var examQuestionItemList = (await _examQuestionItemsRepository.GetQueryableAsync())
                                .Where(s => examQuestionIdList.Contains(s.QuestionId))
                                .OrderBy(s => s.Sort).ToList();
                            
                            if (examQuestionItemList != null)
                            {
                                // The tree is built in memory. With exams E1 and E2 and questions
                                // q1(E1), q2(E1) and q3(E2), E1 gets [q1, q2] and E2 gets [q3],
                                // each list sorted by Sort, and each question then gets its own
                                // options.
                                foreach (var exam in examsListDto)
                                {
                                    var examQuestionListTemp = examQuestionList.Where(s => s.ExamId == exam.Id)
                                        .OrderBy(s => s.Sort).ToList();

                                    var questionDtoListTemp =
                                        ObjectMapper.Map<List<ExamQuestions>, List<ExamQuestionTeacherDto>>(
                                            examQuestionListTemp);

                                    exam.ExamQuestions = questionDtoListTemp;

                                    foreach (var examQuestion in questionDtoListTemp)
                                    {
                                        var examQuestionItemListTemp = examQuestionItemList
                                            .Where(s => s.QuestionId == examQuestion.Id)
                                            .OrderBy(s => s.Sort).ToList();

                                        var examQuestionItemListDto =
                                            ObjectMapper
                                                .Map<List<ExamQuestionItems>, List<ExamQuestionItemTeacherDto>>(
                                                    examQuestionItemListTemp);

                                        examQuestion.ExamQuestionItems = examQuestionItemListDto;
                                    }
                                }
                            }
                        }
                        #endregion

                        // Exams is set only when at least one exam exists; otherwise it stays
                        // unset while IsExam is still true.
                        response.Data.Exams = examsListDto;
                    }

                    // IsExam depends only on the item's Type, not on whether any exams were found.
                    response.Data.IsExam = true;
                    response.Status = ResponseStatus.Success;
                }
                else
                {
                    // For non-exam items, only the info rows are returned.
                    response.Data.IsExam = false;
                    response.Status = ResponseStatus.Success;
                }

                return response;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "获取用户计划项信息失败");
                throw;
            }
        }

        /// <summary>
        /// 【老师】更新用户计划项目状态为已完成
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<ResponseData<UserPlanItemStatusUpdateTeacherResponseDto>> UpdateUserPlanItemStatusAsync(UserPlanItemStatusUpdateTeacherRequestDto input)
        {
            // Any missing level, whether item, plan or album, returns NotExit before an entity is
            // changed or saved.
            var response = new ResponseData<UserPlanItemStatusUpdateTeacherResponseDto>();

            try
            {
                #region 这里不能这么写，若是代理模拟 则，外部调用可能传此值
                // An empty UserId returns ParamsError before any lookup.
                if (input.UserId == Guid.Empty)
                {
                    //未登录
                    response.Status = ResponseStatus.ParamsError;
                    return response;
                }
                var userId = input.UserId;
                #endregion

                #region 【0】查询当前计划项
                var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync();
                var userPlanQueryable = await _userPlansRepository.GetQueryableAsync();
                var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync();

                // A synchronous FirstOrDefault runs the query immediately. The item is found by
                // the user and the plan item id in input.Id.
                var userPlanItemModel = userPlanItemQueryable.FirstOrDefault(s => s.UserId == userId && s.ItemId == input.Id);

                if(userPlanItemModel == null)
                {
                    response.Message = "计划项不存在";
                    response.Status = ResponseStatus.NotExit;
                    return response;
                }

                // The parent plan row is the user's row sharing the item's AlbumId and PlanId.
                var userPlanModel = userPlanQueryable.FirstOrDefault(s => s.UserId == userId && 
                    s.AlbumId == userPlanItemModel.AlbumId && s.PlanId == userPlanItemModel.PlanId);

                if (userPlanModel == null)
                {
                    response.Message = "计划不存在";
                    response.Status = ResponseStatus.NotExit;
                    return response;
                }

                // The album row is matched by user and AlbumId only, with no GroupId condition.
                var userPlanAlbumModel = userPlanAlbumQueryable.FirstOrDefault(s => s.UserId == userId && 
                    s.AlbumId == userPlanModel.AlbumId);

                if (userPlanAlbumModel == null)
                {
                    response.Message = "专辑不存在";
                    response.Status = ResponseStatus.NotExit;
                    return response;
                }

                //获取数量(注)：已完成数量不计当前计划项和当前计划
                //专辑下全部数量
                var userPlanCount = userPlanQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId);
                //专辑下已完成数量
                var userPlanFinishCount = userPlanQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId 
                && s.Status == UserPlanStatus.Finish && s.Id != userPlanModel.Id);
                //计划下全部数量
                var userPlanItemCount = userPlanItemQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId 
                && s.PlanId == userPlanItemModel.PlanId);
                //计划下已完成数量
                var userPlanItemFinishCount = userPlanItemQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId 
                && s.PlanId == userPlanItemModel.PlanId && s.Status == UserPlanStatus.Finish && s.Id != userPlanItemModel.Id);

                #endregion

                #region 【1】更新计划项状态
                // All four counts above were taken before this change. The finished counts exclude
                // the current plan and item, so adding 1 gives the total after this update even if
                // the item was already Finish. Each total includes the current row, so it is at
                // least 1 and the divisions below never divide by zero. The item is marked Finish
                // whatever CompletePercent the caller sends.
                userPlanItemModel.SetStatus(UserPlanStatus.Finish);
                userPlanItemModel.SetCompletePercent(input.CompletePercent);
                userPlanItemModel.SetViewDuration(input.ViewDuration);

                #region 专辑下已完成数量
                // This tests whether this item completes the plan. With 4 items and 2 others
                // finished, 2+1 ≠ 4, so the plan gets 3×100/4 = 75.00 and the album is left
                // unchanged. With 3 others finished, the plan becomes Finish at 100.
                if (userPlanItemFinishCount + 1 == userPlanItemCount)
                {
                    //计划下已完成数量（若当前计划项完成后 已完成数量即为全部数量 则 修改用户计划的状态和百分比）
                    userPlanModel.Status = UserPlanStatus.Finish;
                    userPlanModel.CompletePercent = 100;

                    #region 专辑下的计划已完成数量
                    // This tests whether completing the plan completes the album. With 3 plans and
                    // 1 other finished, the album gets 2×100/3, which the "F2" format and Parse
                    // round to 66.67. With 2 others finished, the album becomes Finish at 100.
                    if (userPlanFinishCount + 1 == userPlanCount)
                    {
                        //专辑下的计划已完成数量（若当前计划完成后 已完成数量即为全部数量 则 修改用户专辑的状态和百分比）
                        userPlanAlbumModel.SetStatus(UserPlanStatus.Finish);
                        userPlanAlbumModel.SetCompletePercent(100);
                    }
                    else
                    {
                        //专辑下的计划未全部完成数量
                        userPlanAlbumModel.SetCompletePercent(decimal.Parse(((decimal)(userPlanFinishCount + 1) * 100 / userPlanCount).ToString("F2")));
                    }
                    #endregion
                }
                else
                {
                    //计划下末全部完成数量
                    userPlanModel.CompletePercent = decimal.Parse(((decimal)(userPlanItemFinishCount + 1) * 100 / userPlanItemCount).ToString("F2"));
                }
                #endregion

                // All three rows are saved even when the album or plan was not changed, and the
                // saves happen inside the method's unit of work.
                await _userPlanItemsRepository.UpdateAsync(userPlanItemModel);
                await _userPlansRepository.UpdateAsync(userPlanModel);
                await _userPlanAlbumsRepository.UpdateAsync(userPlanAlbumModel);

                // Result is true only on this path; every early return leaves Data unset.
                response.Status = ResponseStatus.Success;
                response.Data = new UserPlanItemStatusUpdateTeacherResponseDto { Result = true };
                return response;
                #endregion
            }
            catch (Exception e)
            {
                // The error is logged and then rethrown, so the caller still receives the
                // exception.
                Logger.LogError(e, "更新用户计划项目状态失败");
                throw;
            }
        }
       
    }
}
