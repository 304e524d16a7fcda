/*
 * Tracks the current user's progress through plan items: it reads an item's details, marks a
 * course, video or image-gallery item as learned, and grades a submitted exam. Reading an exam
 * item also loads the exam's questions, their options and the user's latest attempt. Marking an
 * item learned and passing an exam both end in UpdateItemStatus. That method finishes the item,
 * recomputes completion percentages for the enclosing user plan and album, and activates the next
 * locked item or plan. An item must be Active before either path may finish it.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Exceptions;
using QuaviNia.XTime.MCN.Plan.App.Dtos;
using EnableOrDisable = QuaviNia.XTime.MCN.Enums.Status;

namespace QuaviNia.XTime.MCN.Plan;

public class UserPlanItemsAppService(IUserPlanItemsRepository userPlanItemsRepository,
        IPlanItemsRepository planItemsRepository,
        IPlanItemInfosRepository planItemInfosRepository,
        IExamsRepository examsRepository,
        IExamQuestionsRepository examQuestionsRepository,
        IExamQuestionItemsRepository examQuestionItemsRepository,
        IUserPlanAlbumsRepository userPlanAlbumsRepository,
        IUserPlansRepository userPlansRepository,
        IPlansRepository plansRepository,
        IUserExamHistoriesRepository userExamHistoriesRepository) : ApplicationService, IUserPlanItemsAppService
{
    /// <summary>
    /// Each primary-constructor parameter is kept in a readonly field, and the methods use only
    /// these fields.
    /// </summary>
    private readonly IUserPlanItemsRepository _userPlanItemsRepository = userPlanItemsRepository;

    private readonly IPlanItemsRepository _planItemsRepository = planItemsRepository;

    private readonly IPlanItemInfosRepository _planItemInfosRepository = planItemInfosRepository;

    private readonly IExamsRepository _examsRepository = examsRepository;
    private readonly IExamQuestionsRepository _examQuestionsRepository = examQuestionsRepository;
    private readonly IExamQuestionItemsRepository _examQuestionItemsRepository = examQuestionItemsRepository;

    private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository = userPlanAlbumsRepository;

    private readonly IUserPlansRepository _userPlansRepository = userPlansRepository;

    private readonly IPlansRepository _plansRepository = plansRepository;

    private readonly IUserExamHistoriesRepository _userExamHistoriesRepository = userExamHistoriesRepository;

    /// <summary>
    /// 此方法用于获取用户计划项信息（如课程详情、视频详情、图集详情、计划测试的信息）
    /// </summary>
    /// <param name="id">计划项id</param>
    /// <returns></returns>
    /// <exception cref="DataNotExistsErrorException"></exception>
    [UnitOfWork]
    public async Task<UserPlanItemInfoResponseDto> GetUserPlanItemInfoAsync(Guid id)
    {
        var response = new UserPlanItemInfoResponseDto();
        try
        {
            // An empty id is rejected before any query runs, with the same exception type as a
            // missing row.
            if (id == Guid.Empty)
            {
                throw new DataNotExistsErrorException(nameof(id));
            }
            var userId = CurrentUser.Id;
            // The id is a plan item id, matched against ItemId rather than the user row's key.
            // Because the row must also belong to CurrentUser, another user's item reads as
            // missing.
            var userPlanItem = await _userPlanItemsRepository.FirstOrDefaultAsync(s => s.UserId == userId && s.ItemId == id)
                                                             .ConfigureAwait(false);
            if (userPlanItem is null)
            {
                throw new DataNotExistsErrorException(nameof(userPlanItem));
            }
            // userPlanItem.ItemId equals id here, so this loads the shared plan item behind the
            // user's row.
            var planItem = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == userPlanItem.ItemId)
                                                     .ConfigureAwait(false);
            if (planItem is null)
            {
                throw new DataNotExistsErrorException(nameof(planItem));
            }
            // Status reflects this user's progress on the item, while the title, media, synopsis
            // and type come from the shared plan item.
            response.Status = userPlanItem.Status;
            response.Title = planItem.Title;
            response.Id = planItem.Id;
            response.Media = planItem.Media;
            response.Synopsis = planItem.Synopsis;
            response.Type = planItem.Type;
            var planItemInfo = await _planItemInfosRepository.FirstOrDefaultAsync(s => s.PlanItemId == id)
                                                             .ConfigureAwait(false);
            // Info is optional and stays unset when the item has no info row.
            if (planItemInfo is not null)
            {
                response.Info = new()
                {
                    Content = planItemInfo.Content,
                };
            }
            // Only exam items load exam data, and an exam item without an exam row is treated as
            // missing data.
            if (planItem.Type == PlanItemType.Exam)
            {
                var exam = (await _examsRepository.GetQueryableAsync().ConfigureAwait(false)).FirstOrDefault(s => s.PlanItemId == id);
                if (exam is null)
                {
                    throw new DataNotExistsErrorException(nameof(exam));
                }
                var examDto = ObjectMapper.Map<Exams, ExamDto>(exam);
                var examQuestionList = await _examQuestionsRepository.GetListAsync(s => s.ExamId == examDto.Id)
                                                                     .ConfigureAwait(false);
                // Questions are listed with the highest Sort first.
                examQuestionList = [.. examQuestionList.OrderByDescending(s => s.Sort)];
                if (examQuestionList.Any())
                {
                    var examQuestionIdList = examQuestionList.Select(s => s.Id);
                    // Options for all the exam's questions are fetched in one query and then split
                    // per question in memory, so the number of queries does not grow with the
                    // number of questions.
                    var examQuestionItemList = (await _examQuestionItemsRepository.GetQueryableAsync().ConfigureAwait(false))
                                              .Where(s => examQuestionIdList.Contains(s.QuestionId))
                                              .OrderByDescending(s => s.Sort)
                                              .ToList();
                    if (examQuestionItemList != null)
                    {
                        var examQuestionListTemp = examQuestionList.Where(s => s.ExamId == exam.Id).OrderByDescending(s => s.Sort).ToList();
                        // The question DTOs are attached to examDto before their options are
                        // filled in. The loop below mutates those same DTO instances.
                        var questionDtoListTemp = ObjectMapper.Map<List<ExamQuestions>, List<ExamQuestionDto>>(examQuestionListTemp);
                        examDto.ExamQuestions = questionDtoListTemp;
                        foreach (var examQuestion in questionDtoListTemp)
                        {
                            // Each question's options keep descending Sort order, matching the
                            // question order.
                            var examQuestionItemListTemp = examQuestionItemList.Where(s => s.QuestionId == examQuestion.Id).OrderByDescending(s => s.Sort).ToList();
                            var examQuestionItemListDto = ObjectMapper.Map<List<ExamQuestionItems>, List<ExamQuestionItemDto>>(examQuestionItemListTemp);
                            examQuestion.ExamQuestionItems = examQuestionItemListDto;
                        }
                    }
                }
                // The newest attempt by CreateDate is chosen. When the user has never taken the
                // exam, LatestHistoryId keeps its default value.
                var history = (await _userExamHistoriesRepository.GetQueryableAsync().ConfigureAwait(false))
                             .Where(x => x.UserId == CurrentUser.Id && x.ExamId == exam.Id)
                             .OrderByDescending(x => x.CreateDate)
                             .FirstOrDefault();
                if (history is not null)
                {
                    examDto.LatestHistoryId = history.Id;
                }
                response.Exam = examDto;
            }
            return response;
        }
        catch (Exception e)
        {
            // The error is logged and then rethrown with a bare throw, so callers still see the
            // original exception and stack trace.
            Logger.LogError(e, "获取用户计划项信息失败");
            throw;
        }
    }

    /// <summary>
    /// 此方法用于更新某个课程状态——变更为已学习
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    /// <exception cref="DataNotExistsErrorException"></exception>
    /// <exception cref="PermissionExceededErrorException"></exception>
    /// <exception cref="StatusErrorException"></exception>
    [UnitOfWork]
    public async Task UpdateUserPlanItemStatusAsync(UserPlanItemStatusUpdateRequestDto input)
    {
        var userId = CurrentUser.Id;
        var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);
        var userPlanQueryable = await _userPlansRepository.GetQueryableAsync().ConfigureAwait(false);
        var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync().ConfigureAwait(false);
        var planQueryable = await _plansRepository.GetQueryableAsync().ConfigureAwait(false);
        // input.Id is a plan item id, the same kind of id GetUserPlanItemInfoAsync takes.
        var planItemModel = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == input.Id).ConfigureAwait(false);
        if (planItemModel is null)
        {
            throw new DataNotExistsErrorException(nameof(input.Id));
        }
        //非课程（交流）、视频、图集,不能通过该接口改变已读状态
        if (planItemModel.Type != PlanItemType.Course && planItemModel.Type != PlanItemType.Video && planItemModel.Type != PlanItemType.ImageGallery)
        {
            // Exam items cannot be finished here; they are finished through ExamAnswerAsync when
            // the score reaches the pass mark.
            throw new PermissionExceededErrorException(nameof(input.Id));
        }
        var userPlanItemModel = userPlanItemQueryable.FirstOrDefault(s => s.UserId == userId && s.ItemId == input.Id);
        if (userPlanItemModel is null)
        {
            throw new DataNotExistsErrorException(nameof(userPlanItemModel));
        }
        // Only an Active item can be finished. A locked item or one already finished raises
        // StatusErrorException, so marking the same item twice fails the second time.
        if (userPlanItemModel.Status != UserPlanStatus.Active)
        {
            throw new StatusErrorException(nameof(input.Status));
        }
        // The user plan is found through the album and plan stored on the user's item row.
        var userPlanModel = userPlanQueryable.FirstOrDefault(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId && s.PlanId == userPlanItemModel.PlanId);
        if (userPlanModel is null)
        {
            throw new DataNotExistsErrorException(nameof(userPlanModel));
        }
        var userPlanAlbumModel = userPlanAlbumQueryable.FirstOrDefault(s => s.UserId == userId && s.AlbumId == userPlanModel.AlbumId);
        if (userPlanAlbumModel is null)
        {
            throw new DataNotExistsErrorException(nameof(userPlanAlbumModel));
        }
        // All four rows are passed in so UpdateItemStatus works on the tracked instances it will
        // save.
        await UpdateItemStatus(userPlanItemModel, userPlanModel, userPlanAlbumModel, planItemModel).ConfigureAwait(false);
    }

    /// <summary>
    /// 此方法用于更新计划测试答案
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    /// <exception cref="DataNotExistsErrorException"></exception>
    /// <exception cref="PermissionExceededErrorException"></exception>
    /// <exception cref="StatusErrorException"></exception>
    public virtual async Task<ExamAnswerResponseDto> ExamAnswerAsync(ExamAnswerRequestDto input)
    {
        // The result starts as Finish and becomes Pass only when the score reaches the qualified
        // score.
        var response = new ExamAnswerResponseDto
        {
            Status = ExamAnswerStatus.Finish,
        };
        var userId = CurrentUser.Id;
        var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync().ConfigureAwait(false);
        var examQueryable = await _examsRepository.GetQueryableAsync().ConfigureAwait(false);
        // The exam is joined to the user's plan items on the plan item id. If the user has no item
        // for this exam, the result is null and the request is treated as missing data.
        var exam = examQueryable
                  .Join(userPlanItemQueryable,
                        exams => exams.PlanItemId,
                        userPlanItem => userPlanItem.ItemId,
                        (exams, userPlanItem) => new { exams, userPlanItem })
                  .Where(x => x.userPlanItem.UserId == userId && x.exams.Id == input.ExamId)
                  .Select(x => new { Exam = x.exams, UserPlanItem = x.userPlanItem })
                  .FirstOrDefault();
        if (exam is null || exam.Exam is null)
        {
            throw new DataNotExistsErrorException(nameof(exam));
        }
        if (exam.UserPlanItem is null)
        {
            throw new PermissionExceededErrorException(nameof(exam.UserPlanItem));
        }
        // As with marking items learned, only an Active item can be answered.
        if(exam.UserPlanItem.Status!=UserPlanStatus.Active)
        {
            throw new StatusErrorException(nameof(exam.UserPlanItem.Status));
        }
        // Only enabled questions and enabled options take part in grading, and an exam with none
        // of either is rejected.
        var questions = await _examQuestionsRepository.GetListAsync(x => x.ExamId == input.ExamId && x.Status == EnableOrDisable.Enable)
                                                      .ConfigureAwait(false);
        if (!questions.Any())
        {
            throw new DataNotExistsErrorException(nameof(questions));
        }
        var questionItems = await _examQuestionItemsRepository.GetListAsync(x => x.ExamId == input.ExamId && x.Status == EnableOrDisable.Enable)
                                                              .ConfigureAwait(false);
        if (!questionItems.Any())
        {
            throw new DataNotExistsErrorException(nameof(questionItems));
        }
        // The score is a sum of whole question scores. A question adds its Score only when
        // ListHelper.EqualList reports the selected options equal to that question's IsAnswer
        // options.
        decimal score = 0;
        foreach (var question in questions)
        {
            // Selections are limited to this question's own options, so submitted ids that belong
            // to other questions or to no option are ignored. A question with no matching
            // selection adds nothing and is skipped.
            var questionItemSelected = questionItems.Where(s => s.QuestionId == question.Id
            && input.QuestionItems.Contains(s.Id)).ToList();
            if (!questionItemSelected.Any())// 提交的答案必须是选项id，且必须是这个问题下的，且必须是正确的
            {
                continue;
            }
            var questionItemAll = questionItems.Where(s => s.QuestionId == question.Id && s.IsAnswer == true).ToList();
            var equal = ListHelper.EqualList(questionItemSelected, questionItemAll);
            if (equal)
            {
                score += question.Score;
            }
        }

        response.QualifiedScore = exam.Exam.QualifiedScore;
        response.Score = score;
        // Each graded question is returned with all its enabled options. IsSelected marks what was
        // submitted and IsAnswer shows the correct choices.
        response.Questions = ObjectMapper.Map<List<ExamQuestions>, List<ExamAnswerResponseDtoQuestion>>(questions);
        response.Questions.ForEach(x =>
        {
            var items = questionItems.Where(s => s.QuestionId == x.Id).ToList();
            x.Items.AddRange(items.Select(s => new ExamAnswerResponseDtoQuestionItem
            {
                Id = s.Id,
                IsAnswer = s.IsAnswer,
                IsMulti = s.IsMulti,
                Title = s.Title,
                IsSelected = input.QuestionItems.Contains(s.Id),
            }));
        });
        response.Status = ExamAnswerStatus.Finish;
        // The comparison is inclusive. For example, with QualifiedScore 60, a score of exactly 60
        // passes.
        if (score >= exam.Exam.QualifiedScore)
        {
            response.Status = ExamAnswerStatus.Pass;
            var userPlanAlbumQueryable = await _userPlanAlbumsRepository.GetQueryableAsync().ConfigureAwait(false);
            var userPlanQueryable = await _userPlansRepository.GetQueryableAsync().ConfigureAwait(false);
            var planQueryable = await _plansRepository.GetQueryableAsync().ConfigureAwait(false);
            // The plan and album rows are found the same way as in UpdateUserPlanItemStatusAsync,
            // and then the exam item is finished through the shared UpdateItemStatus.
            var userPlanModel = userPlanQueryable.FirstOrDefault(s => s.UserId == userId && s.AlbumId == exam.UserPlanItem.AlbumId && s.PlanId == exam.UserPlanItem.PlanId);
            var userPlanAlbumModel = userPlanAlbumQueryable.FirstOrDefault(s => s.UserId == userId && s.AlbumId == userPlanModel.AlbumId);
            var planItemModel = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == exam.UserPlanItem.ItemId)
                                                          .ConfigureAwait(false);
            await UpdateItemStatus(exam.UserPlanItem, userPlanModel, userPlanAlbumModel, planItemModel).ConfigureAwait(false);
        }
        return response;
    }

    /// <summary>
    /// Sets the item to Finish with a completion of 1, then rolls progress up to the plan and
    /// album. Callers must have checked that the item is Active, because the counts below assume
    /// the item is not yet finished.
    /// </summary>
    private async Task UpdateItemStatus(UserPlanItems userPlanItemModel, UserPlans userPlanModel, UserPlanAlbums userPlanAlbumModel, PlanItems planItemModel)
    {
        var userId = CurrentUser.Id;
        var userPlanQueryable = await _userPlansRepository.GetQueryableAsync().ConfigureAwait(false);
        var userPlanItemQueryable = await _userPlanItemsRepository.GetQueryableAsync().ConfigureAwait(false);
        var planQueryable = await _plansRepository.GetQueryableAsync().ConfigureAwait(false);
        var planItemQueryable = await _planItemsRepository.GetQueryableAsync().ConfigureAwait(false);
        // All four counts are taken before any status changes, so the item being finished is still
        // counted as unfinished. That is why each comparison below adds 1.
        var totalPlanCount = userPlanQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId);
        var completedPlanCount = userPlanQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId && s.Status == UserPlanStatus.Finish);
        // Item counts cover only the same plan within the same album, while plan counts cover the
        // whole album.
        var totalPlanItemCount = userPlanItemQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId
                                                                                      && s.PlanId == userPlanItemModel.PlanId);
        var completedPlanItemCount = userPlanItemQueryable.Count(s => s.UserId == userId && s.AlbumId == userPlanItemModel.AlbumId
                                                                                          && s.PlanId == userPlanItemModel.PlanId
                                                                                          && s.Status == UserPlanStatus.Finish);

        userPlanItemModel.SetStatus(UserPlanStatus.Finish);
        userPlanItemModel.SetCompletePercent(1);
        // Example: with 4 items in the plan and 3 already finished, 3 + 1 == 4, so finishing this
        // item also finishes the plan.
        if (completedPlanItemCount + 1 == totalPlanItemCount)
        {
            userPlanModel.SetStatus(UserPlanStatus.Finish);
            userPlanModel.SetCompletePercent(1);
            // The same rule applies one level up. If this plan was the album's last unfinished
            // plan, the album is finished too.
            if (completedPlanCount + 1 == totalPlanCount)
            {
                userPlanAlbumModel.SetStatus(UserPlanStatus.Finish);
                userPlanAlbumModel.SetCompletePercent(1);
            }
            else
            {
                // The album percentage is finished plans including this one divided by all plans,
                // rounded to two decimals by formatting with F2 and parsing back. Example: 1 of 3
                // finished before gives 2/3, formatted as 0.67.
                userPlanAlbumModel.SetCompletePercent(decimal.Parse(((decimal)(completedPlanCount + 1) / totalPlanCount).ToString("F2")));
            }
        }
        else
        {
            // The next item is unlocked within the same plan. Among locked items whose plan item
            // is enabled, the one with the highest Sort is chosen, matching the descending-Sort
            // order used for listing.
            var last = userPlanItemQueryable.Join(planItemQueryable,
                        userPlanItem => userPlanItem.ItemId,
                        planItem => planItem.Id,
                        (userPlanItem, planItem) => new { userPlanItem, planItem })
                   .Where(x => x.userPlanItem.UserId == userId && x.userPlanItem.PlanId == userPlanModel.PlanId && x.userPlanItem.AlbumId == planItemModel.AlbumId
                               && x.userPlanItem.Status == UserPlanStatus.NotActive && x.planItem.Status == EnableOrDisable.Enable)
                   .OrderByDescending(x => x.planItem.Sort).Select(x => x.userPlanItem).FirstOrDefault();
            if (last is not null)
            {
                last.SetStatus(UserPlanStatus.Active);
                await _userPlanItemsRepository.UpdateAsync(last).ConfigureAwait(false);
            }
            // Example: with 4 items and 1 already finished, the plan moves to 2/4, which is 0.50.
            userPlanModel.SetCompletePercent(decimal.Parse(((decimal)(completedPlanItemCount + 1) / totalPlanItemCount).ToString("F2")));
        }
        // All three rows are saved even when a level did not change. The item, plan and album are
        // saved with autoSave set to true.
        await _userPlanItemsRepository.UpdateAsync(userPlanItemModel, true).ConfigureAwait(false);
        await _userPlansRepository.UpdateAsync(userPlanModel, true).ConfigureAwait(false);
        await _userPlanAlbumsRepository.UpdateAsync(userPlanAlbumModel, true).ConfigureAwait(false);
        // The test combines the two earlier conditions: this plan has just finished but the album
        // has not. Only in that case is the next plan unlocked.
        if (completedPlanItemCount + 1 == totalPlanItemCount && completedPlanCount + 1 < totalPlanCount)
        {
            // The next plan is the locked user plan in this album whose plan is enabled and has
            // the highest Sort. Its start time is set to the server's local time.
            var nextPlan = userPlanQueryable.Join(planQueryable,
                                          userPlan => userPlan.PlanId,
                                          plan => plan.Id,
                                          (userPlan, plan) => new { userPlan, plan })
                                     .Where(x => x.userPlan.UserId == userId && x.userPlan.AlbumId == planItemModel.AlbumId
                                                 && x.userPlan.Status == UserPlanStatus.NotActive
                                                 && x.plan.Status == EnableOrDisable.Enable)
                                     .OrderByDescending(x => x.plan.Sort).Select(x => x.userPlan).FirstOrDefault();
            if (nextPlan is not null)
            {
                nextPlan.SetStatus(UserPlanStatus.Active);
                nextPlan.SetStartDateTime(DateTime.Now);
                await _userPlansRepository.UpdateAsync(nextPlan, true).ConfigureAwait(false);
                // After the next plan is unlocked, its first item is unlocked by the same rule
                // used for the next item within a plan.
                var last = userPlanItemQueryable.Join(planItemQueryable,
                       userPlanItem => userPlanItem.ItemId,
                       planItem => planItem.Id,
                       (userPlanItem, planItem) => new { userPlanItem, planItem })
                  .Where(x => x.userPlanItem.UserId == userId && x.userPlanItem.PlanId == nextPlan.PlanId && x.userPlanItem.AlbumId == planItemModel.AlbumId
                              && x.userPlanItem.Status == UserPlanStatus.NotActive && x.planItem.Status == EnableOrDisable.Enable)
                  .OrderByDescending(x => x.planItem.Sort).Select(x => x.userPlanItem).FirstOrDefault();
                if (last is not null)
                {
                    last.SetStatus(UserPlanStatus.Active);
                    await _userPlanItemsRepository.UpdateAsync(last).ConfigureAwait(false);
                }
            }
        }
    }
}
