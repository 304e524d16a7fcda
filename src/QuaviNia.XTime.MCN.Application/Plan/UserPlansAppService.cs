/*
 * An ABP application service that requires an authenticated caller and takes ten repository
 * interfaces through constructor injection. It stores each one in a readonly field so that every
 * method on an instance works against the same set of repositories.
 */
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;

namespace QuaviNia.XTime.MCN.Plan
{
    /// <summary>
    /// Placed on the class, the attribute covers every public method, so ASP.NET Core authorization
    /// rejects unauthenticated calls before any method body runs.
    /// </summary>
    [Authorize]
    public class UserPlansAppService : ApplicationService, IUserPlansAppService
    {
        /// <summary>
        /// These fields are assigned once, in the constructor, and cannot be reassigned afterwards.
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
        /// The dependency injection container resolves all ten parameters when it creates the
        /// service, and each one is stored exactly as it is passed in.
        /// </summary>
        public UserPlansAppService(IUserPlanAlbumsRepository userPlanAlbumsRepository, IUserPlansRepository userPlansRepository, IUserPlanItemsRepository userPlanItemsRepository, IPlanAlbumsRepository planAlbumsRepository, IPlansRepository plansRepository, IPlanItemsRepository planItemsRepository,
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
    }
}
