/*
 * Request and response shapes for the student-facing plan services: paging a user's assigned
 * albums, today's plan, an album's plans, a plan item's content and exams, item progress updates
 * and exam answers. Several types extend the admin DTOs or the generic base DTOs, and some reuse
 * an admin class name in this namespace. Responses nest: today's plan groups the album, its plan,
 * the user's progress row and the items. An exam answer returns each question with its options, so
 * a client can show the chosen options next to the ones flagged as answers.
 */
using QuaviNia.XTime.MCN.Enum.Plan;

namespace QuaviNia.XTime.MCN.Plan.App.Dtos
{
    /// <summary>
    /// Paging and Keyword come from PageRequestDto. ChannelId and Status narrow the user's albums.
    /// </summary>
    public class UserPlanAlbumsPageRequestDto : PageRequestDto
    {
        public Guid? ChannelId { get; set; }
        /// <summary>
        /// Can hold UnFinshed, the enum's filter-only value for active or not yet active.
        /// </summary>
        public UserPlanStatus? Status { get; set; }
    }

    public class UserPlanAlbumsPageResponseDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Synopsis { get; set; }
        public string Thumb { get; set; }
        public UserPlanStatus Status { get; set; }
        public decimal CompletePercent { get; set; }
    }

    public class PlanAlbumsDto
    {
        public UserPlanAlbums UserPlanAlbum { get; set; }
        public List<UserPlan> Plans { get; set; }
    }

    /// <summary>
    /// The unqualified UserPlanItemDto here binds to the class declared in this namespace, not the
    /// admin one, so each item carries the album, plan and listen count.
    /// </summary>
    public class UserPlan : UserPlanBaseDto<UserPlanItemDto>;

    /// <summary>
    /// Shares its name with the admin DTO it extends. Inside this namespace the short name means
    /// this class, and elsewhere it must be qualified.
    /// </summary>
    public class UserPlanItemDto : Admin.Dtos.UserPlanItemDto
    {
        public Guid AlbumId { get; set; }
        public Guid PlanId { get; set; }
        public int ListenCount { get; set; }
    }

    public class UserTodayPlanRequestDto
    {
        /// <summary>No status: plans of any status.</summary>
        public UserPlanStatus? Status { get; set; }
        /// <summary>
        /// Chooses between EBook and VIDEO plans.
        /// </summary>
        public PlanType Type { get; set; }
    }

    /// <summary>
    /// Brings together one album, its plan, the user's progress on that plan and the plan's items
    /// in one answer.
    /// </summary>
    public class UserTodayPlanResponseDto
    {
        public PlanAlbumDto PlanAlbum { get; set; }
        public PlanDto Plan { get; set; }
        public UserPlanDto UserPlan { get; set; }
        public List<UserTodayPlanItemDto> PlanItems { get; set; }
    }

    public class PlanAlbumDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Synopsis { get; set; }
        public string Banner { get; set; }
        public string Cover { get; set; }
        public PlanType Type { get; set; }
        public int AlbumCycle { get; set; }
        public int PlanDays { get; set; }
        public bool IsShare { get; set; }
        public DateTime CreationTime { get; set; }
    }

    public class PlanDto
    {
        public Guid Id { get; set; }
        public Guid AlbumId { get; set; }
        public string Title { get; set; }
        public string Synopsis { get; set; }
        public PlanType Type { get; set; }
        public int Day { get; set; }
        public int DayCount { get; set; }
    }

    public class UserPlanDto
    {
        public Guid Id { get; set; }
        public Guid AlbumId { get; set; }
        public Guid PlanId { get; set; }
        public string Title { get; set; }
        public string Synopsis { get; set; }
        public int Day { get; set; }
        public int Sort { get; set; }
        /// <summary>
        /// NotActive marks a plan still locked, and Active one unlocked and being studied.
        /// </summary>
        public UserPlanStatus Status { get; set; }
        public decimal CompletePercent { get; set; }
        public List<UserPlanItemDto> UserPlanItems { get; set; }
    }

    /// <summary>
    /// The admin item DTO as is, without the AlbumId, PlanId and ListenCount that UserPlanItemDto
    /// adds.
    /// </summary>
    public class UserTodayPlanItemDto : Admin.Dtos.UserPlanItemDto;

    public class UserPlanRequestDto
    {
        public Guid AlbumId { get; set; }
    }

    public class UserPlanResponseDto
    {
        public bool IsStudy { get; set; }
        public List<UserPlanDto> UserPlan { get; set; }
    }

    public class UserPlanItemInfoRequestDto
    {
        /// <summary>The plan item's id.</summary>
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Carries both single and list forms of the content and the exam. Type says whether the item
    /// is a course, video, image gallery or exam.
    /// </summary>
    public class UserPlanItemInfoResponseDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Media { get; set; }
        public string Synopsis { get; set; }
        public PlanItemType Type { get; set; }
        /// <summary>
        /// The user's own progress on this item, with the same states as UserPlanStatus.
        /// </summary>
        public UserPlanStatus Status { get; set; }
        public UserPlanItemInfoDto Info { get; set; }
        public List<UserPlanItemInfoDto> UserPlanItemInfos { get; set; }
        public bool IsExam { get; set; }
        public ExamDto Exam { get; set; }
        public List<ExamDto> Exams { get; set; }
    }

    public class UserPlanItemInfoDto
    {
        public Guid PlanItemId { get; set; }
        public string Content { get; set; }
    }

    public class ExamDto : ExamBaseDto<ExamQuestionDto>
    {
        /// <summary>
        /// Nullable, so an exam can be sent with no history id.
        /// </summary>
        public Guid? LatestHistoryId { get; set; }
    }

    public class ExamQuestionDto : ExamQuestionBaseDto<ExamQuestionItemDto>;

    public class ExamQuestionItemDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string ICO { get; set; }
        public string Media { get; set; }
        public string Synopsis { get; set; }
        public bool IsMulti { get; set; }
        public int Sort { get; set; }
    }

    /// <summary>
    /// Reports progress on one item. Id names the plan item, and the answer only says whether the
    /// update took.
    /// </summary>
    public class UserPlanItemStatusUpdateRequestDto
    {
        /// <summary>The plan item's id.</summary>
        public Guid Id { get; set; }
        public UserPlanStatus Status { get; set; }
        public decimal CompletePercent { get; set; }
        public decimal ViewDuration { get; set; }
    }

    public class UserPlanItemStatusUpdateResponseDto
    {
        public bool Result { get; set; }
    }

    public class ExamAnswerRequestDto
    {
        /// <summary>
        /// The exam being answered. The chosen option ids travel in QuestionItems.
        /// </summary>
        public Guid ExamId { get; set; }
        /// <summary>The ids of the chosen options.</summary>
        public List<Guid> QuestionItems { get; set; } = new();
    }

    /// <summary>
    /// Sends Score beside QualifiedScore. In UserExamHistoriesManager, Status becomes Pass when the
    /// score reaches the qualified score (60 against 60 passes) and Finish otherwise (59.5 against
    /// 60).
    /// </summary>
    public class ExamAnswerResponseDto
    {
        public Guid HistoryId { get; set; }
        public decimal Score { get; set; }
        public decimal QualifiedScore { get; set; }
        public ExamAnswerStatus Status { get; set; }
        public List<ExamAnswerResponseDtoQuestion> Questions { get; set; }
    }

    public class ExamAnswerResponseDtoQuestion
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public decimal Score { get; set; }
        public bool IsMulti { get; set; }
        /// <summary>
        /// Starts empty, so a question with no options serializes as an empty list, not null.
        /// </summary>
        public List<ExamAnswerResponseDtoQuestionItem> Items { get; set; } = new();
    }

    /// <summary>
    /// One option of a question, with IsAnswer and IsSelected side by side, so a client can show
    /// the pick against the flagged answers.
    /// </summary>
    public class ExamAnswerResponseDtoQuestionItem
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public bool IsMulti { get; set; }
        public bool IsAnswer { get; set; }
        public bool IsSelected { get; set; }
    }
}
