/*
 * Declares the module's enums: response outcomes, sex, plan and item states and kinds, exam
 * outcomes, and enabled or disabled status. Every member has an explicit value, so the stored
 * numbers stay fixed if members are reordered.
 */
namespace QuaviNia.XTime.Enum
{
    public enum ResponseStatus
    {
        Fail = 0,
        Success = 1,
        NotExit = 2,
        ParamsError = 3
    }
}

namespace QuaviNia.XTime.MCN.Enum
{
    public enum Sex
    {
        Unknown = 0,
        Male = 1,
        Female = 2
    }
}

namespace QuaviNia.XTime.MCN.Enum.Plan
{
    public enum UserPlanStatus
    {
        /// <summary>Locked, not reached yet.</summary>
        NotActive = 0,
        /// <summary>Unlocked, being studied.</summary>
        Active = 1,
        Finish = 2,
        /// <summary>Filter value only: not finished (active or not yet active).</summary>
        UnFinshed = 3
    }

    public enum PlanItemType
    {
        Course = 0,
        Video = 1,
        ImageGallery = 2,
        Exam = 3
    }

    public enum PlanType
    {
        EBook = 0,
        VIDEO = 1
    }

    public enum ExamAnswerStatus
    {
        /// <summary>
        /// Finish means answered without reaching the qualified score. Pass means the score reached
        /// it.
        /// </summary>
        Finish = 0,
        Pass = 1
    }
}

namespace QuaviNia.XTime.MCN.Enums
{
    public enum Status
    {
        Disable = 0,
        Enable = 1
    }
}
