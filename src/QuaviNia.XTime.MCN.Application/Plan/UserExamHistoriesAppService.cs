/*
 * Records a user's answers to a plan-item exam and reads them back later. InsertAsync passes the
 * answers to the plan-items app service for grading. It then has the manager build a history
 * entity from the current user, the exam id, the score and the graded questions as JSON, saves it,
 * and returns the graded result tagged with the new history id. SelectAsync loads one history by
 * id, refuses missing records and records owned by someone else, and rebuilds a response from the
 * stored fields. Both methods run inside a unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.MCN.Exceptions;
using QuaviNia.XTime.MCN.Plan.App.Dtos;
using Volo.Abp.Application.Dtos;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enums;

namespace QuaviNia.XTime.MCN.Plan
{
    /// <summary>
    /// 计划-测验用户历史 接口
    /// </summary>
    public class UserExamHistoriesAppService : MCNAppService, IUserExamHistoriesAppService
    {
        private readonly IUserExamHistoriesRepository _userExamHistoriesRepository;
        private readonly IUserPlanItemsRepository _userPlanItemsRepository;
        private readonly IExamsRepository _examsRepository;
        private readonly IExamQuestionsRepository _examQuestionsRepository;
        private readonly IExamQuestionItemsRepository _examQuestionItemsRepository;
        private readonly IPlansRepository _plansRepository;
        private readonly IPlanItemsRepository _planItemsRepository;
        private readonly IUserPlansRepository _userPlansRepository;
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        /// <summary>
        /// Builds the history entity from raw values; InsertAsync still has to persist what it
        /// returns.
        /// </summary>
        private readonly QuaviNia.XTime.MCN.Plan.Manager.UserExamHistoriesManager _userExamHistoriesManager;
        private readonly IUserPlanItemsAppService _userPlanItemsAppService;

        /// <summary>
        /// 计划-测验用户历史 接口
        /// </summary>
        /// <param name="userExamHistoriesRepository"></param>
        /// <param name="userPlanItemsRepository"></param>
        /// <param name="examsRepository"></param>
        /// <param name="examQuestionsRepository"></param>
        /// <param name="examQuestionItemsRepository"></param>
        /// <param name="plansRepository"></param>
        /// <param name="planItemsRepository"></param>
        /// <param name="userPlansRepository"></param>
        /// <param name="userPlanAlbumsRepository"></param>
        /// <param name="userExamHistoriesManager"></param>
        /// <param name="userPlanItemsAppService"></param>
        public UserExamHistoriesAppService(
            IUserExamHistoriesRepository userExamHistoriesRepository,
            IUserPlanItemsRepository userPlanItemsRepository,
            IExamsRepository examsRepository,
            IExamQuestionsRepository examQuestionsRepository,
            IExamQuestionItemsRepository examQuestionItemsRepository,
            IPlansRepository plansRepository,
            IPlanItemsRepository planItemsRepository,
            IUserPlansRepository userPlansRepository,
            IUserPlanAlbumsRepository userPlanAlbumsRepository,
            QuaviNia.XTime.MCN.Plan.Manager.UserExamHistoriesManager userExamHistoriesManager,
            IUserPlanItemsAppService userPlanItemsAppService

            )
        {
            _userExamHistoriesRepository = userExamHistoriesRepository;
            _userPlanItemsRepository = userPlanItemsRepository;
            _examsRepository = examsRepository;
            _examQuestionsRepository = examQuestionsRepository;
            _examQuestionItemsRepository = examQuestionItemsRepository;
            _plansRepository = plansRepository;
            _planItemsRepository = planItemsRepository;
            _userPlansRepository = userPlansRepository;
            _userPlanAlbumsRepository = userPlanAlbumsRepository;
            _userExamHistoriesManager = userExamHistoriesManager;
            _userPlanItemsAppService = userPlanItemsAppService;
        }

        /// <summary>
        /// 提交接口(计划子项测验)
        /// </summary>
        /// <param name="input"></param>
        [UnitOfWork]
        public async Task<ExamAnswerResponseDto> InsertAsync(ExamAnswerRequestDto input)
        {
            // Grading is done entirely by ExamAnswerAsync. Its response is both the value returned
            // to the caller and the source of everything stored in the history.
            var response = await _userPlanItemsAppService.ExamAnswerAsync(input);
            // CurrentUser.Id.Value throws if no user is signed in, so an anonymous caller fails
            // here after grading has already run. The questions are stored as a JSON string that
            // SelectAsync later turns back into a list of ExamAnswerResponseDtoQuestion, so the
            // two shapes must stay compatible.
            var historyModel = await _userExamHistoriesManager.CreateAsync(CurrentUser.Id.Value, input.ExamId, response.Score, JsonHelper.SerializeObject(response.Questions));
            // autoSave: true saves the insert at once instead of waiting for the unit of work to
            // finish. The saved entity replaces the local one so its Id can be reported.
            historyModel = await _userExamHistoriesRepository.InsertAsync(historyModel, autoSave: true);
            // Lets the client fetch this attempt again through SelectAsync.
            response.HistoryId = historyModel.Id;
            return response;
        }
        /// <summary>
        /// 查询接口(计划子项测验历史)
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="DataNotExistsErrorException"></exception>
        /// <exception cref="PermissionExceededErrorException"></exception>
        [UnitOfWork]
        public async Task<ExamAnswerResponseDto> SelectAsync(Guid id)
        {
            var response = new ExamAnswerResponseDto();
            // Yields null rather than throwing when no history has this id, which the next check
            // turns into a domain error.
            var model = await _userExamHistoriesRepository.FirstOrDefaultAsync(x => x.Id == id);
            if (model is null)
            {
                throw new DataNotExistsErrorException(nameof(id));
            }
            // Ownership check: a history can only be read by the user it was recorded for, so
            // guessing another user's id is not enough.
            if (model.UserId != CurrentUser.Id)
            {
                throw new PermissionExceededErrorException("UserId");
            }
            // This is the reverse of the serialization in InsertAsync.
            response.Questions = JsonHelper.Deserialize<List<ExamAnswerResponseDtoQuestion>>(model.Questions);
            // The qualified score and status are taken as stored, not recalculated from the
            // questions. HistoryId is left unset in this response.
            response.QualifiedScore = model.QualifiedScore;
            response.Score = model.Score;
            response.Status = model.Status;
            return response;
        }

       
    }
}
