/*
 * Registers AutoMapper maps from exam, plan, album, user and address entities to teacher-facing
 * DTOs, which apply once this profile is added to the mapper configuration.
 */
using AutoMapper;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.MCN.Plan.Teacher.Dtos;
using QuaviNia.XTime.MCN.User;
using QuaviNia.XTime.MCN.User.Teacher.Dtos;
using QuaviNia.XTime.Site.User;

namespace QuaviNia.XTime.MCN;

public class MCNTeacherApplicationAutoMapperProfile : Profile
{
    public MCNTeacherApplicationAutoMapperProfile()
    {
        /*
         * You can configure your AutoMapper mapping configuration here.
         * Alternatively, you can split your mapping configurations
         * into multiple profile classes for a better organization. */
        CreateMap<Exams, ExamTeacherDto>(MemberList.Source);
        CreateMap<ExamQuestions, ExamQuestionTeacherDto>(MemberList.Source);
        CreateMap<ExamQuestionItems, ExamQuestionItemTeacherDto>(MemberList.Source);


        // PlanAlbums gets three independent maps here, each validated against its own destination
        // type.
        CreateMap<PlanAlbums, PlanAlbumsPageResponseDto>(MemberList.Source);


        CreateMap<PlanAlbums, UserPlanAlbum>(MemberList.Source);
        // The DTO's Id comes from PlanId, not the row's own Id.
        CreateMap<UserPlans, UserPlanTeacherDto>(MemberList.Source).ForMember(x => x.Id, x => x.MapFrom(s => s.PlanId));
        CreateMap<UserPlanItems, UserPlanItemTeacherDto>(MemberList.Source);


        CreateMap<UserInfos, StudentPageResponseDto>(MemberList.Source);

        CreateMap<PlanAlbums, Albums>(MemberList.Source);

        CreateMap<UserInfos, StudentResponseDto>(MemberList.Source);

        // The full name picks the UserAddresses type from the Site.User namespace.
        CreateMap<QuaviNia.XTime.Site.User.UserAddresses, UserAddressInfo>(MemberList.Source);

    }
}
