/*
 * Declares the AutoMapper maps used by the admin services. It maps plan albums, plans, plan items,
 * exams and exam questions to DTOs, and user info and address records to student DTOs. Each plan
 * group maps one entity to a general DTO and to separate page, create and update response DTOs.
 * This lets one entity loaded from a repository be shaped for each admin endpoint. The module
 * finds these maps by assembly scanning, and services use them through the object mapper.
 */
using AutoMapper;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.MCN.Plan.Admin.Dtos;
using QuaviNia.XTime.MCN.User;
using QuaviNia.XTime.MCN.User.Admin.Dtos;
using QuaviNia.XTime.Site.User;

namespace QuaviNia.XTime.MCN;

public class MCNAdminApplicationAutoMapperProfile : Profile
{
    public MCNAdminApplicationAutoMapperProfile()
    {
        /*
         * You can configure your AutoMapper mapping configuration here.
         * Alternatively, you can split your mapping configurations
         * into multiple profile classes for a better organization. */

        #region PlanAlbums

        CreateMap<PlanAlbums, PlanAlbumsDtoAlbum>(MemberList.Source);
        CreateMap<PlanAlbums, PlanAlbumsPageResponseDto>(MemberList.Source);
        CreateMap<PlanAlbums, PlanAlbumsCreateResponseDto>(MemberList.Source);
        CreateMap<PlanAlbums, PlanAlbumsUpdateResponseDto>(MemberList.Source);

        #endregion
        #region Plans

        CreateMap<Plans, PlansDto>(MemberList.Source);
        CreateMap<Plans, PlansPageResponseDto>(MemberList.Source);
        CreateMap<Plans, PlansCreateResponseDto>(MemberList.Source);
        CreateMap<Plans, PlansUpdateResponseDto>(MemberList.Source);

        #endregion

        #region PlanItems

        CreateMap<PlanItems, PlanItemsDto>(MemberList.Source);
        CreateMap<PlanItems, PlanItemsPageResponseDto>(MemberList.Source);
        CreateMap<PlanItems, PlanItemsCreateResponseDto>(MemberList.Source);
        CreateMap<PlanItems, PlanItemsUpdateResponseDto>(MemberList.Source);

        #endregion
        #region UserInfos

        CreateMap<UserInfos, StudentPageResponseDto>(MemberList.Source);
        CreateMap<PlanAlbums, Albums>(MemberList.Source);

        CreateMap<UserInfos, StudentResponseDto>(MemberList.Source); 
        CreateMap<QuaviNia.XTime.Site.User.UserAddresses, UserAddressInfo>(MemberList.Source);

        #endregion
        #region Exams


        CreateMap<Exams, ExamsDto>(MemberList.Source);

        CreateMap<Exams, ExamsCreateResponseDto>(MemberList.Source);


        CreateMap<Exams, ExamsUpdateResponseDto>(MemberList.Source);
        #endregion

        CreateMap<PlanAlbums, UserPlanAlbum>(MemberList.Source);


        #region ExamQuestions

        CreateMap<ExamQuestions, ExamQuestionsDto>(MemberList.Source);
        CreateMap<ExamQuestionItems, ExamQuestionsDtoItem>(MemberList.Source);

   
        CreateMap<ExamQuestions, ExamQuestionsUpdateResponseDto>(MemberList.Source);
        #endregion
    }
}
