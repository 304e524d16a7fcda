using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using QuaviNia.XTime.MCN.Exceptions;
using QuaviNia.XTime.MCN.Plan.Admin.Dtos;
using Volo.Abp.Application.Dtos;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enums;
using Volo.Abp.Application.Services;

namespace QuaviNia.XTime.MCN.Plan
{
    /// <summary>
    /// 计划-计划子项 管理后台接口
    /// </summary>
    public class PlanItemsAdminAppService : MCNAppService, IPlanItemsAdminAppService
    {
        private readonly IPlansRepository _plansRepository;
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        private readonly QuaviNia.XTime.MCN.Plan.Manager.PlanItemsManager _planItemsManager;
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        private readonly IPlanItemsRepository _planItemsRepository;
        private readonly IPlanItemInfosRepository _planItemInfosRepository;
        private readonly IExamsRepository _examsRepository;
        private readonly IExamQuestionsRepository _examQuestionsRepository;
        private readonly IExamQuestionItemsRepository _examQuestionItemsRepository;
        /// <summary>
        /// 计划-计划子项 管理后台接口
        /// </summary>
        /// <param name="plansRepository"></param>
        /// <param name="planAlbumsRepository"></param>
        /// <param name="planItemsManager"></param>
        /// <param name="userPlanAlbumsRepository"></param>
        /// <param name="planItemsRepository"></param>
        /// <param name="planItemInfosRepository"></param>
        /// <param name="examsRepository"></param>
        /// <param name="examQuestionsRepository"></param>
        /// <param name="examQuestionItemsRepository"></param>
        public PlanItemsAdminAppService(
            IPlansRepository plansRepository,
            IPlanAlbumsRepository planAlbumsRepository,
            QuaviNia.XTime.MCN.Plan.Manager.PlanItemsManager planItemsManager,
            IUserPlanAlbumsRepository userPlanAlbumsRepository,
            IPlanItemsRepository planItemsRepository,
            IPlanItemInfosRepository planItemInfosRepository,
            IExamsRepository examsRepository,
            IExamQuestionsRepository examQuestionsRepository,
            IExamQuestionItemsRepository examQuestionItemsRepository
            )
        {
            _plansRepository = plansRepository;
            _planAlbumsRepository = planAlbumsRepository;
            _planItemsManager = planItemsManager;
            _userPlanAlbumsRepository = userPlanAlbumsRepository;
            _planItemsRepository = planItemsRepository;
            _planItemInfosRepository = planItemInfosRepository;
            _examsRepository = examsRepository;
            _examQuestionsRepository = examQuestionsRepository;
            _examQuestionItemsRepository = examQuestionItemsRepository;
        }


        /// <summary>
        /// 获取计划-计划子项详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<PlanItemsDto> GetAsync(Guid id)
        {
            var model = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == id);
            var response = ObjectMapper.Map<PlanItems, PlanItemsDto>(model);
            var info = await _planItemInfosRepository.FirstOrDefaultAsync(x => x.PlanItemId == id);
            if (info is not null)
            {
                response.Content = info.Content;
            }
            return response;

        }

        /// <summary>
        /// 获取计划-计划子项列表[带分页-后台使用]
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual async Task<PagedResultDto<PlanItemsPageResponseDto>> GetPageAsync(PlanItemsPageRequestDto input)
        {

            var requestDto = new PagedAndSortedResultRequestDto
            {
                MaxResultCount = input.PageSize,
                SkipCount = input.GetSkipCount()
            };

            var query = (await _planItemsRepository.GetQueryableAsync())
            .Where(x => x.PlanId == input.PlanId)
            .WhereIf(!string.IsNullOrEmpty(input.Keyword), s => s.Title.Contains(input.Keyword));
            var count = query.Count();
            var list = query.PageBy(requestDto).ToList();
            var dtos = ObjectMapper.Map<List<PlanItems>, List<PlanItemsPageResponseDto>>(list);
            return new PagedResultDto<PlanItemsPageResponseDto>(count, dtos);
        }

        /// <summary>
        /// 创建计划-计划子项
        /// </summary>
        /// <param name="input"></param>
        public virtual async Task<PlanItemsCreateResponseDto> InsertAsync(PlanItemsCreateDto input)
        {
            var model = await _planItemsManager.CreateAsync(input.PlanId, input.Title, input.Code, input.Media, input.Synopsis, input.Type, input.Status, input.Sort, input.Content, false);
            var response = ObjectMapper.Map<PlanItems, PlanItemsCreateResponseDto>(model);
            response.Content = input.Content;
            return response;

        }

        /// <summary>
        /// 编辑计划-计划子项
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        public virtual async Task<PlanItemsUpdateResponseDto> UpdateAsync(Guid id, PlanItemsUpdateDto input)
        {
            var model = await _planItemsManager.UpdateAsync(id, input.Title, input.Code, input.Media, input.Synopsis, input.Status, input.Sort,input.Content, false);
            var response = ObjectMapper.Map<PlanItems, PlanItemsUpdateResponseDto>(model);
            response.Content = input.Content;
            return response;
        }

        /// <summary>
        /// 编辑计划-计划子项状态
        /// </summary>
        /// <param name="id"></param>
        /// <param name="status"></param>
        public virtual async Task<PlanItemsUpdateResponseDto> UpdateStatusAsync(Guid id, Status status)
        {
            var model = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == id);
            model.SetStatus(status);
            model = await _planItemsRepository.UpdateAsync(model);
            var response = ObjectMapper.Map<PlanItems, PlanItemsUpdateResponseDto>(model);
            return response;
            
        }

        /// <summary>
        /// 删除计划-计划子项
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task DeleteAsync(Guid id)
        {
            var model = await _planItemsRepository.FirstOrDefaultAsync(x => x.Id == id);
            if (model == null)
            {
                throw new DataNotExistsErrorException(nameof(id));
            }
            var usedCount = await _userPlanAlbumsRepository.CountAsync(x => x.AlbumId == model.AlbumId);
            if (usedCount > 0)
            {
                throw new InUseErrorException(nameof(id));
            }

            var exams = await _examsRepository.GetListAsync(x => x.PlanItemId == id);
            if (exams.Any())
            {
                foreach (var  exam in exams)
                {
                    await _examQuestionItemsRepository.DeleteAsync(x => x.ExamId == exam.Id);
                    await _examQuestionsRepository.DeleteAsync(x => x.ExamId == exam.Id);
                    await _examsRepository.DeleteAsync(x => x.Id == exam.Id);

                }
            }

            await _planItemsRepository.DeleteAsync(id);
        }
    }
}
