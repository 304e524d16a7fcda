/*
 * Declares the UserInfos aggregate, keyed by its own Guid and tied to an account through UserId,
 * and its repository contract.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;

namespace QuaviNia.XTime.MCN.User
{
    /// <summary>A student's MCN profile: the chosen teacher, the Douyin account, address and synopsis.</summary>
    public class UserInfos : CreationAuditedAggregateRoot<Guid>
    {
        /// <summary>
        /// Lets EF Core create instances when reading rows, without the public constructor's
        /// arguments.
        /// </summary>
        protected UserInfos()
        {
        }

        /// <summary>
        /// Sets every profile field but leaves Id to be assigned elsewhere.
        /// </summary>
        public UserInfos(Guid userId, DateTime studyStartDate, string douYinId, string douYinName, Guid? teacherId, string teacherName, string userAddress, string userSynopsis)
        {
            UserId = userId;
            StudyStartDate = studyStartDate;
            DouYinId = douYinId;
            DouYinName = douYinName;
            TeacherId = teacherId;
            TeacherName = teacherName;
            UserAddress = userAddress;
            UserSynopsis = userSynopsis;
        }

        public Guid UserId { get; set; }
        public DateTime StudyStartDate { get; set; }
        public string DouYinId { get; set; }
        public string DouYinName { get; set; }
        public Guid? TeacherId { get; set; }
        public string TeacherName { get; set; }
        public string UserAddress { get; set; }
        public string UserSynopsis { get; set; }
    }

    /// <summary>
    /// Adds nothing to the generic ABP repository.
    /// </summary>
    public interface IUserInfosRepository : IRepository<UserInfos, Guid>;
}
