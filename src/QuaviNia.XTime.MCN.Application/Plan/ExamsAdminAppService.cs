/*
 * Handles admin reads and writes of the exam attached to a plan item, together with its questions
 * and their answer items. Reading finds the enabled exam for the item, left-joins its questions to
 * their items and nests the items under each question. Writing either creates the exam or updates
 * it. In the update case it refuses when any user plan album row references the exam's album, then
 * deletes the existing questions and items and rebuilds them from the input. Both paths find the
 * exam by plan item id and enabled status, taking the first match.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common;
using QuaviNia.XTime.MCN.Exceptions;
using QuaviNia.XTime.MCN.Plan.Admin.Dtos;
using QuaviNia.XTime.MCN.Plan.Manager;
using ExamsDto = QuaviNia.XTime.MCN.Plan.Admin.Dtos.ExamsDto;

namespace QuaviNia.XTime.MCN.Plan;

[Authorize]
public class ExamsAdminAppService : MCNAppService, IExamsAdminAppService
{
    /// <summary>
    /// Repositories are used for direct queries and bulk deletes; the managers below create and
    /// update the entities.
    /// </summary>
    private readonly IExamsRepository _examsRepository;
    private readonly IExamQuestionsRepository _examQuestionsRepository;
    private readonly IExamQuestionItemsRepository _examQuestionItemsRepository;
    private readonly ExamsManager _examsManager;
    private readonly IPlanAlbumsRepository _planAlbumsRepository;
    /// <summary>
    /// Queried only to tell whether the exam's album is already used by any user.
    /// </summary>
    private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
    private readonly ExamQuestionsManager _examQuestionsManager;
    private readonly ExamQuestionItemsManager _examQuestionItemsManager;

    public ExamsAdminAppService(
        IExamsRepository examsRepository,
        IExamQuestionsRepository examQuestionsRepository,
        IExamQuestionItemsRepository examQuestionItemsRepository,
        ExamsManager examsManager,
        IPlanAlbumsRepository planAlbumsRepository,
        IUserPlanAlbumsRepository userPlanAlbumsRepository,
        ExamQuestionsManager examQuestionsManager,
        ExamQuestionItemsManager examQuestionItemsManager
    )
    {
        _examsRepository = examsRepository;
        _examQuestionsRepository = examQuestionsRepository;
        _examQuestionItemsRepository = examQuestionItemsRepository;
        _examsManager = examsManager;
        _planAlbumsRepository = planAlbumsRepository;
        _userPlanAlbumsRepository = userPlanAlbumsRepository;
        _examQuestionsManager = examQuestionsManager;
        _examQuestionItemsManager = examQuestionItemsManager;
    }

    public virtual async Task<ExamsDto> GetAsync(Guid itemId)
    {
        try
        {
            // The lookup key is a plan item id, not an exam id, and disabled exams count as
            // missing.
            var exam = await _examsRepository.FirstOrDefaultAsync(x =>
                    x.PlanItemId == itemId
                    && x.Status == Enums.Status.Enable
                );
            if (exam == null)
            {
                // This exception also passes through the catch below, which logs it and rethrows
                // it unchanged.
                throw new DataNotExistsErrorException(nameof(itemId));
            }

            var result = ObjectMapper.Map<Exams, ExamsDto>(exam);
            var questions = await _examQuestionsRepository.GetQueryableAsync();
            var items = await _examQuestionItemsRepository.GetQueryableAsync();

            // Left join: a question with no items still yields one row whose Item is null, and a
            // question with n items yields n rows. The ExamId filter applies after the join, and
            // ToList loads every row at once.
            var itemList = (from question in questions
                            join item in items
                             on question.Id equals item.QuestionId into questionItems
                            from item in questionItems.DefaultIfEmpty()
                            where question.ExamId == exam.Id
                            select new
                            {
                                Question = question,
                                Item = item
                            }).ToList();
            // With no questions, the mapped exam is returned as is and Questions is never
            // assigned.
            if (!itemList.Any())
            {
                return result;
            }

            // Rows repeat once per item, so questions are deduplicated by Id before ordering, with
            // higher Sort first.
            var questionList = itemList.Select(x => new ExamsDtoQuestion
            {
                Id = x.Question.Id,
                ICO = x.Question.ICO,
                IsMulti = x.Question.IsMulti,
                Media = x.Question.Media,
                Title = x.Question.Title,
                Sort = x.Question.Sort,
                Status = x.Question.Status,
                Synopsis = x.Question.Synopsis,
                Score = x.Question.Score
            }).DistinctBy(x => x.Id).OrderByDescending(x => x.Sort).ToList();
            questionList.ForEach(x =>
            {
                // Example: a question Q with items A (Sort 2) and B (Sort 5) has two rows, which
                // gives Items [B, A].
                var items = itemList.Where(s => s.Question.Id == x.Id).Select(s =>
                {
                    if (s != null && s.Item != null)
                    {
                        return new ExamsDtoQuestionItem
                        {
                            Id = s.Item.Id,
                            ICO = s.Item.ICO,
                            IsMulti = s.Item.IsMulti,
                            Synopsis = s.Item.Synopsis,
                            Status = s.Item.Status,
                            Sort = s.Item.Sort,
                            IsAnswer = s.Item.IsAnswer,
                            Media = s.Item.Media,
                            Title = s.Item.Title
                        };
                    }

                    // Reached for the null Item of a question that has no items; the blank item's
                    // Id is Guid.Empty.
                    return new ExamsDtoQuestionItem();
                }).OrderByDescending(x => x.Sort).ToList();
                x.Items = items;
                // A single blank item marks a question with no real items, so the list becomes
                // null instead of holding a placeholder.
                if (x.Items.Count == 1 && x.Items[0].Id == Guid.Empty)
                {
                    x.Items = null;
                }
            });
            result.Questions = questionList;

            return result;
        }
        catch (Exception ex)
        {
            // Every failure, including the not-found case, is logged here and rethrown with its
            // original stack by the bare throw.
            Logger.LogError(ex, "获取用户计划失败");

            throw;
        }
    }

    /// <summary>
    /// 当更新时：未被用户使用的考试也允许编辑（不存在有垃圾数据，所以此时传入的id均为有效数据）
    /// 被用户使用过的考试不允许编辑
    /// </summary>
    /// <param name="input">数据</param>
    /// <returns></returns>
    /// <exception cref="InUseErrorException">考试已被用户使用时抛出</exception>
    [UnitOfWork]
    public virtual async Task UpdateAsync(Guid itemId, ExamsCreateDto input)
    {
        // Uses the same lookup as GetAsync, but a missing enabled exam leads to creating one
        // instead of an error.
        var exam = await _examsRepository.FirstOrDefaultAsync(x =>
            x.PlanItemId == itemId
            && x.Status == Enums.Status.Enable
        );
        if (exam == null)
        {
            // A new exam has no questions yet, so this path skips the usage check and the deletes.
            exam = await _examsManager.CreateAsync(
                itemId,
                input.Title,
                input.Code,
                input.ICO,
                input.Thumb,
                input.Synopsis,
                input.Description,
                input.QualifiedScore,
                input.Status,
                input.Sort
            );
        }
        else
        {
            // The update runs before the usage check and shares this method's unit of work with
            // the exception thrown below.
            exam = await _examsManager.UpdateAsync(
                exam.Id,
                input.Title,
                input.Code,
                input.ICO,
                input.Thumb,
                input.Synopsis,
                input.Description,
                input.QualifiedScore,
                input.Status,
                input.Sort
            );
            // Usage is measured by user plan album rows pointing at the exam's album, and one such
            // row is enough to block the edit.
            var usedCount = await _userPlanAlbumsRepository.CountAsync(x => x.AlbumId == exam.PlanAlbumId);
            if (usedCount > 0)
            {
                throw new InUseErrorException(nameof(itemId));
            }

            // Questions and items are replaced wholesale rather than merged, so every question and
            // item gets a new id on each save. Items are deleted before the questions they belong
            // to.
            await _examQuestionItemsRepository.DeleteAsync(x => x.ExamId == exam.Id);
            await _examQuestionsRepository.DeleteAsync(x => x.ExamId == exam.Id);
        }

        // 存储新的数据
        foreach (var question in input.Questions)
        {
            // Each question is tied to the exam id produced by whichever branch ran above.
            var questionModel = await _examQuestionsManager.CreateAsync(
                exam.Id,
                question.Title,
                question.ICO,
                question.Media,
                question.Synopsis,
                question.IsMulti,
                question.Status,
                question.Score,
                question.Sort
            );
            foreach (var item in question.Items)
            {
                // Items are linked to the id of the question just created, not to any id sent in
                // the input.
                var itemModel = await _examQuestionItemsManager.CreateAsync(
                     questionModel.Id,
                     item.Title,
                     item.IsMulti,
                     item.IsAnswer,
                     item.ICO,
                     item.Synopsis,
                     item.Media,
                     item.Status,
                     item.Sort
                 );

            }
        }
    }
}
