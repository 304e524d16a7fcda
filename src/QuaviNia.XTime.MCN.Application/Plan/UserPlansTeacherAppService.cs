/*
 * Reads a user's study-plan progress. One method lists the plans the user is enrolled in through a
 * plan album, and merges each plan's chapters with the user's own chapter progress. The other
 * method returns one chapter's extra content and, for exam chapters, its exams with their
 * questions and answer options nested inside. Both methods only read through the injected
 * repositories: they build IQueryable queries, then materialise them with ToList before combining
 * the results in memory. The list method fills missing user progress with zero values, whereas the
 * detail method throws DataNotExistsErrorException when the user id, the user's chapter record or
 * the chapter is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuaviNia.XTime.MCN.Exceptions;
using QuaviNia.XTime.MCN.Plan.Teacher.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using QuaviNia.XTime.MCN.Enum.Plan;

namespace QuaviNia.XTime.MCN.Plan
{
    /// <summary>
    /// 用户学习计划交互应用服务
    /// </summary>
    
    public class UserPlansTeacherAppService : ApplicationService, IUserPlansTeacherAppService
    {
        // 注入用户学习计划专辑仓储
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        // 注入用户学习计划仓储
        private readonly IUserPlansRepository _userPlansRepository;
        // 注入用户学习计划章节仓储
        private readonly IUserPlanItemsRepository _userPlanItemsRepository;
        // 注入学习计划专辑仓储
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        // 注入学习计划仓储
        private readonly IPlansRepository _plansRepository;
        // 注入学习计划章节仓储
        private readonly IPlanItemsRepository _planItemsRepository;
        // 注入计划章节附加信息仓库
        private readonly IPlanItemInfosRepository _planItemInfosRepository;
        // 注入考试列表仓储
        private readonly IExamsRepository _examsRepository;
        // 注入考试题目表仓储
        private readonly IExamQuestionsRepository _examQuestionsRepository;
        // 注入考试题目选项表仓储
        private readonly IExamQuestionItemsRepository _examQuestionItemsRepository;

       

        /// <summary>
        /// Every repository arrives through the constructor and is kept in a readonly field; no
        /// other field is declared here, so calls share no state beyond these repositories.
        /// </summary>
        public UserPlansTeacherAppService(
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

        /// <summary>
        /// 获取用户在学的学习计划
        /// </summary>
        /// <param name="input">参数</param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<List<UserTodayPlanResponseDto>> GetUserInProgressPlanAsync(UserTodayPlanRequestDto input)
        {
            // 方便后续使用
            var userId = input.UserId;
            // 最终返回结果集
            var response = new List<UserTodayPlanResponseDto>();
            // 用户计划专辑表
            var userPlanAlbums = await this._userPlanAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);
            // 用户计划表
            var userPlans = await this._userPlansRepository.GetQueryableAsync().ConfigureAwait(false);
            // 获取用户所有计划ID
            var planIds = (from planAlbum in userPlanAlbums
                                 where planAlbum.UserId == userId
                                 join plan in userPlans
                                 on new { PlanAlbumId = planAlbum.AlbumId, UserId = userId }
                                 equals new { PlanAlbumId = plan.AlbumId, UserId = plan.UserId }
                                 select plan.PlanId
                       ).ToList();
            // 去重
            planIds = planIds.Distinct().ToList();

            // 用户章节表
            var userItems = from userPlanItem in await this._userPlanItemsRepository.GetQueryableAsync().ConfigureAwait(false) where userPlanItem.UserId == userId select userPlanItem;
            // 计划专辑表
            var planAlbums = from planAlbum in await _planAlbumsRepository.GetQueryableAsync().ConfigureAwait(false) select planAlbum;
            // 计划表
            var plans = from plan in await _plansRepository.GetQueryableAsync().ConfigureAwait(false) where planIds.Contains(plan.Id) select plan;
            // 计划章节表
            var planItems = from planItem in await _planItemsRepository.GetQueryableAsync().ConfigureAwait(false) where planIds.Contains(planItem.PlanId) select planItem;
            // 联表
            var planInfoTemp = from userPlan in userPlans
                               where userPlan.UserId == userId
                               join plan in plans
                               on userPlan.PlanId equals plan.Id
                               join planAlbum in planAlbums
                               on plan.AlbumId equals planAlbum.Id
                               select new { UserPlan = userPlan, Plan = plan, PlanAlbum = planAlbum };
            // Running the join here gives one entry for each of this user's plan rows, joined with
            // its plan and that plan's album; user plans whose PlanId is not in planIds are
            // dropped by the join with plans.
            var planInfoList = planInfoTemp.ToList();
            // 将结果实体转DTO
            response = planInfoList.Select(x => new UserTodayPlanResponseDto { UserPlan = x.UserPlan, Plan = x.Plan, PlanAlbum = x.PlanAlbum }).ToList();

            // 联表2
            var planItemsTemp = from planItem in planItems
                                join userItem in userItems
                                on new { UserId = userId, PlanItemId = planItem.Id } equals new { UserId = userItem.UserId, PlanItemId = userItem.ItemId } into matchedUserItems
                                from matchedUserItem in matchedUserItems.DefaultIfEmpty()
                                select new { PlanItem = planItem, UserPlanItem = matchedUserItem };
            // This is a left join, so a chapter the user has never opened still appears, with
            // UserPlanItem null. Loading the chapters of all the user's plans at once lets the
            // loop below filter them in memory instead of querying once per plan.
            var planItemList = planItemsTemp.ToList();
            // Each plan takes its chapters from the preloaded rows by PlanId. For example, if plan
            // P1 has chapter I1 with a user record at 40 percent and chapter I2 with no record, P1
            // gets I1 with CompletePercent 40 and I2 with CompletePercent 0, status NotActive and
            // ViewDuration 0.
            foreach (var userTodayPlan in response)
            {
                // 将匹配到的章节加入到结果集中
                userTodayPlan.UserTodayPlanItems = planItemList.Where(x => x.PlanItem.PlanId == userTodayPlan.Plan.Id).Select(x => new UserTodayPlanItemDto
                {
                    CompletePercent = x.UserPlanItem == null ? 0m : x.UserPlanItem.CompletePercent,
                    Id = x.PlanItem.Id,
                    Media = x.PlanItem.Media,
                    Sort = x.PlanItem.Sort,
                    Status = x.UserPlanItem == null ? UserPlanStatus.NotActive : x.UserPlanItem.Status,
                    Synopsis = x.PlanItem.Synopsis,
                    Title = x.PlanItem.Title,
                    Type = x.PlanItem.Type,
                    ViewDuration = x.UserPlanItem == null ? 0m : x.UserPlanItem.ViewDuration
                }).ToList();
            }

            // An empty list comes back when the user has no plan album with matching user plans,
            // because planIds is then empty and every join yields nothing.
            return response;
        }


        /// <summary>
        /// 获取计划章节详情
        /// </summary>
        /// <param name="input">参数</param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<UserPlanItemInfoTeacherResponseDto> GetUserPlanItemInfoAsync(UserPlanItemInfoTeacherRequestDto input)
        {
            // 最终响应
            var response = new UserPlanItemInfoTeacherResponseDto();

            // 参数校验
            if (input.UserId == Guid.Empty)
            {
                // An empty UserId is rejected before any query runs.
                throw new DataNotExistsErrorException(nameof(input.UserId));
            }
            var userId = input.UserId;
            // The chapter must have a progress record for this user, so a chapter the user has no
            // record for cannot be read through this method.
            var userPlanItem = await _userPlanItemsRepository.FirstOrDefaultAsync(s => s.UserId == userId && s.ItemId == input.Id).ConfigureAwait(false);
            if (userPlanItem == null)
            {
                throw new DataNotExistsErrorException(nameof(userPlanItem));
            }
            // The lookup above matched ItemId to input.Id, so this reads the chapter definition
            // for the requested id.
            var planItem  = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == userPlanItem.ItemId).ConfigureAwait(false);
            // 判断计划是否存在
            if (planItem == null)
            {
                throw new DataNotExistsErrorException(nameof(planItem));
            }
            // Extra content rows are read whatever the chapter type is; when there are none, the
            // list is empty rather than null.
            var planItemInfoList = (await _planItemInfosRepository.GetQueryableAsync().ConfigureAwait(false)).Where(s => s.PlanItemId == input.Id).Select(s => new UserPlanItemInfoTeacherDto { PlanItemId = s.PlanItemId, Content = s.Content }).ToList();
            
            response.UserPlanItemInfos = planItemInfoList;
            
            // IsExam depends only on the chapter type, so it is true even when the exam chapter
            // has no exam rows.
            if (planItem.Type == PlanItemType.Exam)
            {
                // Exam data is loaded in three queries (exams, their questions, and those
                // questions' options) and then nested in memory, so the number of queries does not
                // grow with the number of exams or questions.
                var examList = (await _examsRepository.GetQueryableAsync().ConfigureAwait(false)).Where(s => s.PlanItemId == input.Id).OrderBy(s => s.Sort).ToList();
                // When the chapter has no exams, response.Exams is left as the DTO's default.
                if (examList.Any())
                {
                    // The mapped DTOs keep the Sort order of the exams, and their Id values are
                    // what the questions are matched against below.
                    var examsListDto = ObjectMapper.Map<List<Exams>, List<ExamTeacherDto>>(examList);
                    var examIdList = examList.Select(s => s.Id);
                    var examQuestionList = (await _examQuestionsRepository.GetQueryableAsync().ConfigureAwait(false)).Where(s => examIdList.Contains(s.ExamId)).OrderBy(s => s.Sort).ToList();
                    
                    // With no questions, the mapped exams are returned without any question lists
                    // attached.
                    if (examQuestionList.Any())
                    {
                        var examQuestionIdList = examQuestionList.Select(s => s.Id);
                        var examQuestionItemList = (await _examQuestionItemsRepository.GetQueryableAsync().ConfigureAwait(false)).Where(s => examQuestionIdList.Contains(s.QuestionId)).OrderBy(s => s.Sort).ToList();
                        if (examQuestionItemList != null)
                        {
                            foreach (var exam in examsListDto)
                            {
                                // Questions are regrouped per exam by ExamId. For example, exams
                                // E1 and E2 each receive only their own questions from the shared
                                // list, ordered by Sort.
                                var examQuestionListTemp = examQuestionList.Where(s => s.ExamId == exam.Id).OrderBy(s => s.Sort).ToList();
                                var questionDtoListTemp = ObjectMapper.Map<List<ExamQuestions>, List<ExamQuestionTeacherDto>>(examQuestionListTemp);
                                exam.ExamQuestions = questionDtoListTemp;
                                // Each question DTO then receives its options, filtered by
                                // QuestionId from the single options list and ordered by Sort.
                                foreach (var examQuestion in questionDtoListTemp)
                                {
                                    var examQuestionItemListTemp = examQuestionItemList.Where(s => s.QuestionId == examQuestion.Id).OrderBy(s => s.Sort).ToList();
                                    var examQuestionItemListDto = ObjectMapper.Map<List<ExamQuestionItems>, List<ExamQuestionItemTeacherDto>>(examQuestionItemListTemp);
                                    examQuestion.ExamQuestionItems = examQuestionItemListDto;
                                }
                                
                            }
                        }
                    }
                    // This is assigned outside the question branch, so the exams are still
                    // returned when no questions were found.
                    response.Exams = examsListDto;
                }

                response.IsExam = true;
            }
            else
            {
                response.IsExam = false;
            }



            return response;
        }




    }


}
