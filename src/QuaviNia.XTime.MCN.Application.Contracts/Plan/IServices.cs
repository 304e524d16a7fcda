/*
 * Declares the ABP application service contracts for plans, exams, albums and users, split by
 * audience (app, admin, teacher). All the interfaces but IUserPlanItemsAppService declare nothing
 * of their own, so each only marks a service for ABP through IApplicationService. The answer DTOs
 * come from Plan.App.Dtos.
 */
using QuaviNia.XTime.MCN.Plan.App.Dtos;
using Volo.Abp.Application.Services;

namespace QuaviNia.XTime.MCN.Plan
{
    public interface IExamsAdminAppService : IApplicationService;

    public interface IPlansAdminAppService : IApplicationService;

    public interface IPlanItemsAdminAppService : IApplicationService;

    public interface IPlanAlbumsTeacherAppService : IApplicationService;

    public interface IPlanAlbumsTeacherService : IApplicationService;

    public interface IUserPlanAlbumsAdminAppService : IApplicationService;

    public interface IUserPlanAlbumsAppService : IApplicationService;

    public interface IUserPlanAlbumsTeacherAppService : IApplicationService;

    public interface IUserPlanAlbumsTeacherService : IApplicationService;

    public interface IUserPlansAppService : IApplicationService;

    public interface IUserPlansTeacherAppService : IApplicationService;

    public interface IUserPlansTeacherService : IApplicationService;

    public interface IUserExamHistoriesAppService : IApplicationService;

    public interface IUserPlanItemsAppService : IApplicationService
    {
        /// <summary>
        /// Takes the exam id and the ids of the chosen options. Answers with the score, the
        /// qualified score, the pass status and every question with its options.
        /// </summary>
        Task<ExamAnswerResponseDto> ExamAnswerAsync(ExamAnswerRequestDto input);
    }
}

namespace QuaviNia.XTime.MCN.Plan.Admin
{
    /// <summary>
    /// Lives in Plan.Admin, unlike the other plan contracts in Plan.
    /// </summary>
    public interface IUserPlansAdminAppService : IApplicationService;
}

namespace QuaviNia.XTime.MCN.User
{
    public interface IAccountAppService : IApplicationService;

    public interface IUsersAppService : IApplicationService;

    public interface IUsersAdminAppService : IApplicationService;

    public interface IUsersTeacherAppService : IApplicationService;
}
