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
    /// 计划-计划 管理后台接口
    /// </summary>
    public class PlansAdminAppService : MCNAppService, IPlansAdminAppService
    {
        private readonly IPlansRepository _plansRepository;
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        private readonly QuaviNia.XTime.MCN.Plan.Manager.PlansManager _plansManager;
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        private readonly IPlanItemsRepository _planItemsRepository;
        private readonly IExamsRepository _examsRepository;
        private readonly IExamQuestionsRepository _examQuestionsRepository;
        private readonly IExamQuestionItemsRepository _examQuestionItemsRepository;

        /// <summary>
        /// 计划-计划 管理后台接口
        /// </summary>
        /// <param name="plansRepository"></param>
        /// <param name="planAlbumsRepository"></param>
        /// <param name="plansManager"></param>
        /// <param name="userPlanAlbumsRepository"></param>
        /// <param name="planItemsRepository"></param>
        /// <param name="examsRepository"></param>
        /// <param name="examQuestionsRepository"></param>
        /// <param name="examQuestionItemsRepository"></param>
        public PlansAdminAppService(
            IPlansRepository plansRepository,
            IPlanAlbumsRepository planAlbumsRepository,
            QuaviNia.XTime.MCN.Plan.Manager.PlansManager plansManager,
            IUserPlanAlbumsRepository userPlanAlbumsRepository,
            IPlanItemsRepository planItemsRepository,
            IExamsRepository examsRepository,
            IExamQuestionsRepository examQuestionsRepository,
            IExamQuestionItemsRepository examQuestionItemsRepository
            )
        {
            _plansRepository = plansRepository;
            _planAlbumsRepository = planAlbumsRepository;
            _plansManager = plansManager;
            _userPlanAlbumsRepository = userPlanAlbumsRepository;
            _planItemsRepository = planItemsRepository;
            _examsRepository = examsRepository;
            _examQuestionsRepository = examQuestionsRepository;
            _examQuestionItemsRepository = examQuestionItemsRepository;
        }


        /// <summary>
        /// 获取计划-计划
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<PlansDto> GetAsync(Guid id)
        {
            var model = await _plansRepository.FirstOrDefaultAsync(x => x.Id == id);
            return ObjectMapper.Map<Plans, PlansDto>(model);
        }

        /// <summary>
        /// 获取计划-计划列表[带分页-后台使用]
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual async Task<PagedResultDto<PlansPageResponseDto>> GetPageAsync(PlansPageRequestDto input)
        {

            var requestDto = new PagedAndSortedResultRequestDto
            {
                MaxResultCount = input.PageSize,
                SkipCount = input.GetSkipCount()
            };

            var query = (await _plansRepository.GetQueryableAsync())
            .Where(x => x.AlbumId == input.AlbumId)
            .WhereIf(!string.IsNullOrEmpty(input.Keyword), s => s.Title.Contains(input.Keyword));
            var count = query.Count();
            var list = query.PageBy(requestDto).ToList();
            var dtos = ObjectMapper.Map<List<Plans>, List<PlansPageResponseDto>>(list);
            return new PagedResultDto<PlansPageResponseDto>(count, dtos);
        }

        /// <summary>
        /// 创建计划-计划
        /// </summary>
        /// <param name="input"></param>
        public virtual async Task<PlansCreateResponseDto> InsertAsync(PlansCreateDto input)
        {
            var model = await _plansManager.CreateAsync(input.AlbumId, input.Title, input.Code, input.Thumb, input.Synopsis, input.Year, input.Month, input.Day, input.Hour, input.Minute, input.Status, input.Sort, false);
            return ObjectMapper.Map<Plans, PlansCreateResponseDto>(model);
        }

        /// <summary>
        /// 编辑计划-计划
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        public virtual async Task<PlansUpdateResponseDto> UpdateAsync(Guid id, PlansUpdateDto input)
        {
            var model = await _plansManager.UpdateAsync(id, input.Title, input.Code, input.Thumb, input.Synopsis, input.Year, input.Month, input.Day, input.Hour, input.Minute, input.Status, input.Sort, false);
            return ObjectMapper.Map<Plans, PlansUpdateResponseDto>(model);
        }

        /// <summary>
        /// 编辑计划-计划状态
        /// </summary>
        /// <param name="id"></param>
        /// <param name="status"></param>
        public virtual async Task<PlansUpdateResponseDto> UpdateStatusAsync(Guid id, Status status)
        {
            var model = await _plansRepository.FirstOrDefaultAsync(x => x.Id == id);
            model.SetStatus(status);
            model = await _plansRepository.UpdateAsync(model);
            return ObjectMapper.Map<Plans, PlansUpdateResponseDto>(model);

        }

        /// <summary>
        /// 删除计划-计划
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task DeleteAsync(Guid id)
        {
            var model = await _plansRepository.FirstOrDefaultAsync(x => x.Id == id);
            if (model == null)
            {
                throw new DataNotExistsErrorException(nameof(id));
            }
            var usedCount = await _userPlanAlbumsRepository.CountAsync(x => x.AlbumId == model.AlbumId);
            if (usedCount > 0)
            {
                throw new InUseErrorException(nameof(id));
            }
            var exams = await _examsRepository.GetListAsync(x => x.PlanId == id);
            if (exams.Any())
            {
                foreach (var exam in exams)
                {
                    await _examQuestionItemsRepository.DeleteAsync(x => x.ExamId == exam.Id);
                    await _examQuestionsRepository.DeleteAsync(x => x.ExamId == exam.Id);
                    await _examsRepository.DeleteAsync(x => x.Id == exam.Id);

                }
            }
            await _planItemsRepository.DeleteAsync(x => x.PlanId == id);
            await _plansRepository.DeleteAsync(id);
        }
    }
}
