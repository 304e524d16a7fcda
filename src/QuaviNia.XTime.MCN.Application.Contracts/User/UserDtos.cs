/*
 * Student and teacher DTOs for registration, profile editing and paged lists, split into App,
 * Admin and Teacher namespaces. The student answers extend StudentInfoDto, which merges the MCN
 * profile with the account's phone, sex and avatar. The admin and teacher answers add the
 * student's albums, and the admin list adds the inviter. Admin and Teacher each declare their own
 * Albums and UserAddressInfo subclasses with no new members, so each audience has its own names
 * for the same shapes.
 */
using QuaviNia.XTime.MCN.Enum;
using QuaviNia.XTime.MCN.Plan.Admin.Dtos;

namespace QuaviNia.XTime.MCN.User
{
    /// <summary>A student as the answers show them: the profile (UserInfos) and the user's phone, sex and avatar.</summary>
    public abstract class StudentInfoDto
    {
        public Guid UserId { get; set; }
        public string PhoneNumber { get; set; }
        public Sex Sex { get; set; }
        public string Avatar { get; set; }
        /// <summary>
        /// TeacherId, TeacherName, DouYinId, DouYinName, UserAddress, UserSynopsis and
        /// StudyStartDate match the UserInfos entity's properties by name.
        /// </summary>
        public Guid? TeacherId { get; set; }
        public string TeacherName { get; set; }
        public string DouYinId { get; set; }
        public string DouYinName { get; set; }
        public string UserAddress { get; set; }
        public string UserSynopsis { get; set; }
        public DateTime StudyStartDate { get; set; }
    }
}

namespace QuaviNia.XTime.MCN.User.App.Dtos
{
    /// <summary>
    /// A phone registration: the password, the verification code sent to that phone, and an
    /// optional inviter code.
    /// </summary>
    public class RegisterStudentRequestDto
    {
        public string Phone { get; set; }
        public string Password { get; set; }
        /// <summary>The verification code sent to the phone.</summary>
        public string Code { get; set; }
        /// <summary>The inviter's invitation code, if any.</summary>
        public string Inviter { get; set; }
    }

    public class RegisterStudentResponseDto
    {
        public bool Result { get; set; }
    }

    /// <summary>
    /// Only paging and Keyword from PageRequestDto.
    /// </summary>
    public class TeacherPageRequestDto : PageRequestDto;

    public class TeacherPageResponseDto
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// The app's view of the student's own profile: the admin StudentResponseDto without the album
    /// list.
    /// </summary>
    public class StudentAppResponseDto : StudentInfoDto
    {
        public string UserName { get; set; }
        public Guid RecommendId { get; set; }
        public string RecommendName { get; set; }
        /// <summary>
        /// A structured address kept beside the free-text UserAddress inherited from
        /// StudentInfoDto.
        /// </summary>
        public UserAddressInfo UserAddressInfo { get; set; }
    }

    /// <summary>
    /// Fields the student may change. Name, Sex and Avatar sit here beside the profile fields.
    /// </summary>
    public class UpdateStudentAppRequestDto
    {
        public Guid? TeacherId { get; set; }
        public string DouYinId { get; set; }
        public string DouYinName { get; set; }
        public string UserAddress { get; set; }
        public string UserSynopsis { get; set; }
        public string Name { get; set; }
        /// <summary>A value of Sex.</summary>
        public int Sex { get; set; }
        public string Avatar { get; set; }
        public UserAddressInfo UserAddressInfo { get; set; }
    }

    public class UpdateStudentAppResponseDto
    {
    }

    /// <summary>
    /// Province, city and county are carried as string ids.
    /// </summary>
    public class UserAddressInfo
    {
        public string UserName { get; set; }
        public string Mobile { get; set; }
        public string ProvinceId { get; set; }
        public string CityId { get; set; }
        public string CountyId { get; set; }
        public string Address { get; set; }
    }
}

namespace QuaviNia.XTime.MCN.User.Admin.Dtos
{
    /// <summary>
    /// Only paging and Keyword. The Teacher namespace has a class of the same name and shape.
    /// </summary>
    public class StudentPageRequestDto : PageRequestDto;

    public class StudentPageResponseDto : StudentInfoDto
    {
        public string Name { get; set; }
        /// <summary>
        /// Not nullable, so a student with no inviter still carries a Guid value here.
        /// </summary>
        public Guid InviterId { get; set; }
        public string InviterName { get; set; }
        public List<Albums> Albums { get; set; }
    }

    public class StudentResponseDto : StudentInfoDto
    {
        public string UserName { get; set; }
        public Guid RecommendId { get; set; }
        public string RecommendName { get; set; }
        public UserAddressInfo UserAddressInfo { get; set; }
        public List<Albums> Albums { get; set; }
    }

    public class UpdateStudentRequestDto
    {
        public Guid? TeacherId { get; set; }
        public string DouYinId { get; set; }
        public string DouYinName { get; set; }
        public string UserSynopsis { get; set; }
    }

    /// <summary>
    /// Adds nothing to PlanAlbumsDtoAlbum from Plan.Admin.Dtos and gives the admin answers their
    /// own name for it.
    /// </summary>
    public class Albums : PlanAlbumsDtoAlbum;

    /// <summary>
    /// Adds nothing to App.Dtos.UserAddressInfo, so admin and app addresses have the same fields.
    /// </summary>
    public class UserAddressInfo : App.Dtos.UserAddressInfo;
}

namespace QuaviNia.XTime.MCN.User.Teacher.Dtos
{
    public class StudentPageRequestDto : PageRequestDto;

    /// <summary>
    /// Like the admin list row, but without the inviter fields.
    /// </summary>
    public class StudentPageResponseDto : StudentInfoDto
    {
        public string Name { get; set; }
        public List<Albums> Albums { get; set; }
    }

    /// <summary>
    /// Same members as the admin StudentResponseDto, declared again in the teacher namespace.
    /// </summary>
    public class StudentResponseDto : StudentInfoDto
    {
        public string UserName { get; set; }
        public Guid RecommendId { get; set; }
        public string RecommendName { get; set; }
        public UserAddressInfo UserAddressInfo { get; set; }
        public List<Albums> Albums { get; set; }
    }

    public class Albums : PlanAlbumsDtoAlbum;

    public class UserAddressInfo : App.Dtos.UserAddressInfo;
}
