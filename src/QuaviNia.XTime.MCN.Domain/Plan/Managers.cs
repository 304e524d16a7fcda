/*
 * Domain services that create and update the plan content tree (plans, items with their content
 * rows, exams, questions and options) and a student's own copy of an album. Creating an item, exam
 * or option first loads its parent and copies the parent's ids down, so the parent must exist or
 * DataNotExistsErrorException is thrown. Updates load by id, overwrite the editable fields and
 * save. UserExamHistoriesManager only builds a history row, and the caller saves it.
 */
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Enums;
using QuaviNia.XTime.MCN.Exceptions;
using Volo.Abp;
using Volo.Abp.Domain.Services;

namespace QuaviNia.XTime.MCN.Plan.Manager
{
    public class PlansManager(IPlansRepository plansRepository) : DomainService
    {
        /// <summary>
        /// Does not look the album up; the plan gets the given AlbumId and the fields written by
        /// Set.
        /// </summary>
        public async Task<Plans> CreateAsync(Guid albumId, string title, string code, string thumb, string synopsis, int year, int month, int day, int hour, int minute, Status status, int sort, bool autoSave)
        {
            var plan = new Plans { Id = GuidGenerator.Create(), AlbumId = albumId };
            // Create and update share Set, so both write the same fields. AlbumId is set only
            // here, so an update never moves a plan to another album.
            Set(plan, title, code, thumb, synopsis, year, month, day, hour, minute, status, sort);
            return await plansRepository.InsertAsync(plan, autoSave);
        }

        public async Task<Plans> UpdateAsync(Guid id, string title, string code, string thumb, string synopsis, int year, int month, int day, int hour, int minute, Status status, int sort, bool autoSave)
        {
            // A missing id throws before anything changes.
            var plan = await plansRepository.FindAsync(id) ?? throw new DataNotExistsErrorException(nameof(id));
            Set(plan, title, code, thumb, synopsis, year, month, day, hour, minute, status, sort);
            return await plansRepository.UpdateAsync(plan, autoSave);
        }

        /// <summary>
        /// Date and time are kept as five separate ints, not one DateTime, and are stored as given.
        /// </summary>
        private static void Set(Plans plan, string title, string code, string thumb, string synopsis, int year, int month, int day, int hour, int minute, Status status, int sort)
        {
            (plan.Title, plan.Code, plan.Thumb, plan.Synopsis, plan.Status, plan.Sort) = (title, code, thumb, synopsis, status, sort);
            (plan.Year, plan.Month, plan.Day, plan.Hour, plan.Minute) = (year, month, day, hour, minute);
        }
    }

    /// <summary>Plan items with their content (PlanItemInfos); an item belongs to the album of its plan.</summary>
    public class PlanItemsManager(IPlanItemsRepository planItemsRepository, IPlanItemInfosRepository planItemInfosRepository, IPlansRepository plansRepository) : DomainService
    {
        public async Task<PlanItems> CreateAsync(Guid planId, string title, string code, string media, string synopsis, PlanItemType type, Status status, int sort, string content, bool autoSave)
        {
            var plan = await plansRepository.FindAsync(planId) ?? throw new DataNotExistsErrorException(nameof(planId));
            // AlbumId is copied from the plan, so an album's items can be loaded by AlbumId alone,
            // as UserPlanAlbumsManager does.
            var item = new PlanItems { Id = GuidGenerator.Create(), PlanId = planId, AlbumId = plan.AlbumId, Type = type };
            (item.Title, item.Code, item.Media, item.Synopsis, item.Status, item.Sort) = (title, code, media, synopsis, status, sort);
            // The item's Id is made in memory first, so the content row can point at it before the
            // item is inserted. This insert passes no autoSave.
            await planItemInfosRepository.InsertAsync(new PlanItemInfos { Id = GuidGenerator.Create(), PlanItemId = item.Id, Content = content });
            return await planItemsRepository.InsertAsync(item, autoSave);
        }

        /// <summary>
        /// Takes no type, so an item's PlanItemType is fixed once it is created.
        /// </summary>
        public async Task<PlanItems> UpdateAsync(Guid id, string title, string code, string media, string synopsis, Status status, int sort, string content, bool autoSave)
        {
            var item = await planItemsRepository.FindAsync(id) ?? throw new DataNotExistsErrorException(nameof(id));
            (item.Title, item.Code, item.Media, item.Synopsis, item.Status, item.Sort) = (title, code, media, synopsis, status, sort);
            var info = await planItemInfosRepository.FirstOrDefaultAsync(x => x.PlanItemId == id);
            // Items with no content row get one here, and otherwise the first row found is
            // overwritten.
            if (info == null)
            {
                await planItemInfosRepository.InsertAsync(new PlanItemInfos { Id = GuidGenerator.Create(), PlanItemId = id, Content = content });
            }
            else
            {
                info.Content = content;
                await planItemInfosRepository.UpdateAsync(info);
            }
            return await planItemsRepository.UpdateAsync(item, autoSave);
        }
    }

    /// <summary>The exam of a plan item; it belongs to the item's plan and album.</summary>
    public class ExamsManager(IExamsRepository examsRepository, IPlanItemsRepository planItemsRepository) : DomainService
    {
        public async Task<Exams> CreateAsync(Guid planItemId, string title, string code, string ico, string thumb, string synopsis, string description, decimal qualifiedScore, Status status, int sort)
        {
            var item = await planItemsRepository.FindAsync(planItemId) ?? throw new DataNotExistsErrorException(nameof(planItemId));
            // PlanId and PlanAlbumId come from the item, so exams can be found by plan or album
            // without joining items.
            var exam = new Exams { Id = GuidGenerator.Create(), PlanItemId = planItemId, PlanId = item.PlanId, PlanAlbumId = item.AlbumId };
            Set(exam, title, code, ico, thumb, synopsis, description, qualifiedScore, status, sort);
            // Passes no autoSave, so saving follows the repository's default.
            return await examsRepository.InsertAsync(exam);
        }

        public async Task<Exams> UpdateAsync(Guid id, string title, string code, string ico, string thumb, string synopsis, string description, decimal qualifiedScore, Status status, int sort)
        {
            var exam = await examsRepository.FindAsync(id) ?? throw new DataNotExistsErrorException(nameof(id));
            Set(exam, title, code, ico, thumb, synopsis, description, qualifiedScore, status, sort);
            return await examsRepository.UpdateAsync(exam);
        }

        private static void Set(Exams exam, string title, string code, string ico, string thumb, string synopsis, string description, decimal qualifiedScore, Status status, int sort)
        {
            (exam.Title, exam.Code, exam.ICO, exam.Thumb, exam.Synopsis, exam.Description) = (title, code, ico, thumb, synopsis, description);
            (exam.QualifiedScore, exam.Status, exam.Sort) = (qualifiedScore, status, sort);
        }
    }

    public class ExamQuestionsManager(IExamQuestionsRepository examQuestionsRepository) : DomainService
    {
        /// <summary>
        /// Does not check the exam, and returns the insert task without awaiting it.
        /// </summary>
        public Task<ExamQuestions> CreateAsync(Guid examId, string title, string ico, string media, string synopsis, bool isMulti, Status status, decimal score, int sort)
        {
            return examQuestionsRepository.InsertAsync(new ExamQuestions
            {
                Id = GuidGenerator.Create(), ExamId = examId, Title = title, ICO = ico, Media = media, Synopsis = synopsis,
                IsMulti = isMulti, Status = status, Score = score, Sort = sort
            });
        }
    }

    /// <summary>Options of a question; an option belongs to the exam of its question.</summary>
    public class ExamQuestionItemsManager(IExamQuestionItemsRepository examQuestionItemsRepository, IExamQuestionsRepository examQuestionsRepository) : DomainService
    {
        public async Task<ExamQuestionItems> CreateAsync(Guid questionId, string title, bool isMulti, bool isAnswer, string ico, string synopsis, string media, Status status, int sort)
        {
            var question = await examQuestionsRepository.FindAsync(questionId) ?? throw new DataNotExistsErrorException(nameof(questionId));
            // ExamId is copied from the question, so an exam's options can be loaded by ExamId
            // directly.
            return await examQuestionItemsRepository.InsertAsync(new ExamQuestionItems
            {
                Id = GuidGenerator.Create(), ExamId = question.ExamId, QuestionId = questionId, Title = title, IsMulti = isMulti,
                IsAnswer = isAnswer, ICO = ico, Synopsis = synopsis, Media = media, Status = status, Sort = sort
            });
        }
    }

    /// <summary>Makes the history of an answered exam, with the exam's qualified score; the caller inserts it.</summary>
    public class UserExamHistoriesManager(IExamsRepository examsRepository) : DomainService
    {
        public async Task<UserExamHistories> CreateAsync(Guid userId, Guid examId, decimal score, string questions)
        {
            var exam = await examsRepository.FindAsync(examId) ?? throw new DataNotExistsErrorException(nameof(examId));
            // Built but not inserted, so saving it is up to the caller.
            return new UserExamHistories
            {
                Id = GuidGenerator.Create(), UserId = userId, ExamId = examId, Score = score, QualifiedScore = exam.QualifiedScore,
                Status = score >= exam.QualifiedScore ? ExamAnswerStatus.Pass : ExamAnswerStatus.Finish, Questions = questions, CreateDate = DateTime.Now
            };
        }
    }

    /// <summary>
    /// Assigns an album to a student: the UserPlanAlbums row and a UserPlans and UserPlanItems row for each plan and
    /// item of the album. The first plan and its first item, in the order the study goes (highest Sort first), are
    /// Active, the rest NotActive.
    /// </summary>
    public class UserPlanAlbumsManager(IUserPlanAlbumsRepository userPlanAlbumsRepository, IUserPlansRepository userPlansRepository,
        IUserPlanItemsRepository userPlanItemsRepository, IPlanAlbumsRepository planAlbumsRepository, IPlansRepository plansRepository,
        IPlanItemsRepository planItemsRepository) : DomainService
    {
        /// <summary>
        /// Status and completePercent are stored as passed, not derived from the plan rows.
        /// </summary>
        public async Task<UserPlanAlbums> CreateAsync(Guid userId, Guid albumId, UserPlanStatus status, decimal completePercent, bool autoSave)
        {
            if (await planAlbumsRepository.FindAsync(albumId) == null)
            {
                throw new DataNotExistsErrorException(nameof(albumId));
            }
            // A second assignment of the same album to the same user throws before any row is
            // inserted.
            if (await userPlanAlbumsRepository.CountAsync(x => x.UserId == userId && x.AlbumId == albumId) > 0)
            {
                throw new BusinessException("MCN:AlbumAlreadyAssigned", $"The student already has the album {albumId}.");
            }
            // One timestamp for the album row, each user plan's CreateDate and the first plan's
            // StartDateTime, so they match exactly.
            var now = DateTime.Now;
            // Built first so its Id can go into every UserPlans row, but inserted last, after all
            // the children.
            var userPlanAlbum = new UserPlanAlbums
            {
                Id = GuidGenerator.Create(), UserId = userId, AlbumId = albumId, Status = status, CompletePercent = completePercent, CreateDate = now
            };
            // Sorted in memory, highest Sort first. With Sorts 1, 3, 2 the order is 3, 2, 1, and
            // the plan with Sort 3 becomes Active.
            var plans = (await plansRepository.GetListAsync(x => x.AlbumId == albumId)).OrderByDescending(x => x.Sort).ToList();
            var items = await planItemsRepository.GetListAsync(x => x.AlbumId == albumId);
            foreach (var plan in plans)
            {
                // True only for the first plan. Later plans start with it false, so all their
                // items are NotActive.
                var first = plan == plans[0];
                var userPlan = await userPlansRepository.InsertAsync(new UserPlans
                {
                    Id = GuidGenerator.Create(), UserId = userId, AlbumId = albumId, PlanId = plan.Id, UserPlanAlbumId = userPlanAlbum.Id, Type = plan.Type,
                    Status = first ? UserPlanStatus.Active : UserPlanStatus.NotActive, StartDateTime = first ? now : null, Sort = plan.Sort, CreateDate = now
                });
                // Items are taken from the single list loaded above. Items whose PlanId is not one
                // of the album's plans get no row.
                foreach (var item in items.Where(x => x.PlanId == plan.Id).OrderByDescending(x => x.Sort))
                {
                    await userPlanItemsRepository.InsertAsync(new UserPlanItems
                    {
                        Id = GuidGenerator.Create(), UserId = userId, AlbumId = albumId, PlanId = plan.Id, ItemId = item.Id, UserPlanId = userPlan.Id, Sort = item.Sort,
                        Status = first ? UserPlanStatus.Active : UserPlanStatus.NotActive
                    });
                    // Cleared after the first item. With plan A (items Sort 5 and 1) first, the
                    // Sort 5 item is Active and the Sort 1 item is NotActive. If A has no items, A
                    // is still Active but no item is.
                    first = false;
                }
            }
            // An album with no plans ends up with only this row.
            return await userPlanAlbumsRepository.InsertAsync(userPlanAlbum, autoSave);
        }
    }
}
