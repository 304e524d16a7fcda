/*
 * Declares the maps used by the student-facing app services. Exams, exam questions and question
 * items map to app DTOs, and exam history maps in both directions. Identity users map to teacher
 * page rows, and user info maps to the student response.
 */
using AutoMapper;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.MCN.Plan.App.Dtos;
using QuaviNia.XTime.MCN.Plan.Dtos;
using QuaviNia.XTime.MCN.User;
using QuaviNia.XTime.MCN.User.App.Dtos;
using QuaviNia.XTime.Site.User;

namespace QuaviNia.XTime.MCN;

public class MCNApplicationAutoMapperProfile : Profile
{
    public MCNApplicationAutoMapperProfile()
    {

        CreateMap<Exams, ExamDto>(MemberList.Source);
        CreateMap<ExamQuestions, ExamQuestionDto>(MemberList.Source);
        CreateMap<ExamQuestionItems, ExamQuestionItemDto>(MemberList.Source);
        CreateMap<PlanAlbums, UserPlanAlbum>(MemberList.Source);
        /*
         * You can configure your AutoMapper mapping configuration here.
         * Alternatively, you can split your mapping configurations
         * into multiple profile classes for a better organization. */

        CreateMap<ExamQuestions, ExamAnswerResponseDtoQuestion>(MemberList.Source);
        // With no MemberList argument, AutoMapper defaults to checking destination members, unlike
        // the other maps here.
        CreateMap<UserExamHistories, UserExamHistoriesDto>();


        // These maps run in the reverse direction, copying create and update DTO values onto a
        // UserExamHistories entity.
        CreateMap<UserExamHistoriesCreateDto, UserExamHistories>(MemberList.Source);
        CreateMap<UserExamHistoriesUpdateDto, UserExamHistories>(MemberList.Source);


        CreateMap<Volo.Abp.Identity.IdentityUser, TeacherPageResponseDto>(MemberList.Source);

        #region UserInfos

        CreateMap<UserInfos, StudentAppResponseDto>(MemberList.Source);

        CreateMap<QuaviNia.XTime.Site.User.UserAddresses, UserAddressInfo>(MemberList.Source);
        #endregion
    }
}
