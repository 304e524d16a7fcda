/*
 * Builds a teacher-facing detail view of one plan item for a given user. It checks that the item
 * is assigned to that user, loads the item and its info content, and, when the item is an exam,
 * adds a nested tree of exams, questions and question items, each level ordered by Sort. Every
 * lookup goes through injected repositories, and a missing user id, assignment or item raises
 * ParameterValueErrorException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Exceptions;
using QuaviNia.XTime.MCN.Plan.Admin;
using QuaviNia.XTime.MCN.Plan.Admin.Dtos;
using QuaviNia.XTime.MCN.Plan.Teacher.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace QuaviNia.XTime.MCN.Plan
{
    public class UserPlansAdminAppService : ApplicationService, IUserPlansAdminAppService
    {
        /// <summary>
        /// Repositories supplied by dependency injection; the detail query reads user plan items,
        /// plan items, plan item infos, exams, exam questions and exam question items.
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

        public UserPlansAdminAppService(IUserPlanAlbumsRepository userPlanAlbumsRepository, IUserPlansRepository userPlansRepository, IUserPlanItemsRepository userPlanItemsRepository, IPlanAlbumsRepository planAlbumsRepository, IPlansRepository plansRepository, IPlanItemsRepository planItemsRepository,
            IPlanItemInfosRepository planItemInfosRepository, IExamsRepository examsRepository, IExamQuestionsRepository examQuestionsRepository, IExamQuestionItemsRepository examQuestionItemsRepository)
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

        #region 获取用户的计划详情【根据计划项目id，用户id，获取计划项目的详情 ParameterValueErrorException】
        /// <summary>
        /// ABP runs the method inside one unit of work, so the queryables from GetQueryableAsync
        /// are enumerated by ToList while a database context is active.
        /// </summary>
        [UnitOfWork]
        public async Task<UserPlanItemInfoTeacherResponseDto> GetUserPlanItemInfoAsync(UserPlanItemInfoTeacherRequestDto input)
        {
            var response = new UserPlanItemInfoTeacherResponseDto();
            // An empty user id is rejected before any query runs.
            if (input.UserId == Guid.Empty)
            {
                throw new ParameterValueErrorException(nameof(input.UserId));
            }
            var userId = input.UserId;
            // input.Id is a plan item id; a matching row proves the item is assigned to this user,
            // and no row means the request fails.
            var userPlanItem = await _userPlanItemsRepository.FirstOrDefaultAsync(s => s.UserId == userId && s.ItemId == input.Id);
            if (userPlanItem == null)
            {
                throw new ParameterValueErrorException(nameof(userPlanItem));
            }
            // Because ItemId equals input.Id here, this loads the requested plan item itself,
            // whose Type decides below whether exam data is attached.
            var planItem = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == userPlanItem.ItemId);
            if (planItem == null)
            {
                throw new ParameterValueErrorException(nameof(planItem));
            }
            var planItemInfoQueryable = await _planItemInfosRepository.GetQueryableAsync();
            // The projection runs in the database; an item with no info rows yields an empty list,
            // not an error.
            var planItemInfoList = planItemInfoQueryable.Where(s => s.PlanItemId == input.Id)
                .Select(s => new UserPlanItemInfoTeacherDto()
                {
                    PlanItemId = s.PlanItemId,
                    Content = s.Content,
                }).ToList();
            response.UserPlanItemInfos = planItemInfoList;

            // Only exam items get exam data; any other type returns just the info content with
            // IsExam false.
            if (planItem.Type == PlanItemType.Exam)
            {
                var examQueryable = await _examsRepository.GetQueryableAsync();
                var examList = examQueryable.Where(s=>s.PlanItemId == input.Id).OrderBy(s=>s.Sort).ToList();
                if (examList.Any())
                {
                    var examsListDto = ObjectMapper.Map<List<Exams>, List<ExamTeacherDto>>(examList);
                    // The Contains filters below use in-memory id sets, so each level takes one
                    // query however many exams or questions there are.
                    var examIdList = examList.Select(s => s.Id);
                    var examQuestionQueryable = await _examQuestionsRepository.GetQueryableAsync();
                    var examQuestionList = examQuestionQueryable.Where(s => examIdList.Contains(s.ExamId)).OrderBy(s => s.Sort)
                        .ToList();
                    if (examQuestionList.Any())
                    {
                        var examQuestionIdList = examQuestionList.Select(s => s.Id);
                        var examQuestionItemQueryable = await _examQuestionItemsRepository.GetQueryableAsync();
                        // All items for every question come back in one query and are split by
                        // question id in memory below.
                        var examQuestionItemList = examQuestionItemQueryable.Where(s => examQuestionIdList.Contains(s.QuestionId)).OrderBy(s => s.Sort)
                            .ToList();

                        if (examQuestionItemList != null)
                        {
                            // Questions and items are attached to their parent DTO by matching its
                            // Id. For example, with exams A and B, questions of A go under A and
                            // items of each question go under that question.
                            foreach (var exam in examsListDto)
                            {
                                // 赋值examQuestionDto
                                var examQuestionListTemp = examQuestionList.Where(s => s.ExamId == exam.Id).OrderBy(s => s.Sort).ToList();
                                var questionDtoListTemp = ObjectMapper.Map<List<ExamQuestions>, List<ExamQuestionTeacherDto>>(examQuestionListTemp);
                                exam.ExamQuestions = questionDtoListTemp;

                                foreach (var examQuestion in questionDtoListTemp)
                                {

                                    var examQuestionItemListTemp = examQuestionItemList.Where(s => s.QuestionId == examQuestion.Id).OrderBy(s => s.Sort).ToList();
                                    var examQuestionItemListDto = ObjectMapper.Map<List<ExamQuestionItems>, List<ExamQuestionItemTeacherDto>>(examQuestionItemListTemp);
                                    examQuestion.ExamQuestionItems = examQuestionItemListDto;
                                }
                            }
                        }
                    }

                    // Exams are returned even when no questions were found; their ExamQuestions
                    // then stay as the mapper left them.
                    response.Exams = examsListDto;

                }

                // IsExam is true for every exam-type item, including one with no exam rows, where
                // Exams is never assigned.
                response.IsExam = true;
            }
            else
            {
                response.IsExam = false;
            }
            

            return response;
        }
        #endregion
    }
}
