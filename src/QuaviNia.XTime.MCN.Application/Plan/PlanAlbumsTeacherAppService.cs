using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using QuaviNia.XTime.MCN.Plan.Teacher.Dtos;
using Volo.Abp.Application.Dtos;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enums;
using Volo.Abp.Application.Services;

namespace QuaviNia.XTime.MCN.Plan
{
    [Authorize]
    /// <summary>
    /// 计划-专辑 讲师接口
    /// </summary>
    public class PlanAlbumsTeacherAppService : ApplicationService, IPlanAlbumsTeacherAppService
    {
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        /// <summary>
        /// 计划-专辑 讲师接口
        /// </summary>
        /// <param name="planAlbumsRepository"></param>
        public PlanAlbumsTeacherAppService(
            IPlanAlbumsRepository planAlbumsRepository
            )
        {
            _planAlbumsRepository = planAlbumsRepository;
        }

        /// <summary>
        /// 获取计划-专辑列表[带分页]
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual async Task<PagedResultDto<PlanAlbumsPageResponseDto>> GetPageAsync(PlanAlbumsPageRequestDto input)
        {

            var requestDto = new PagedAndSortedResultRequestDto
            {
                MaxResultCount = input.PageSize,
                SkipCount = input.GetSkipCount()
            };

            var query = (await _planAlbumsRepository.GetQueryableAsync())
            .Where(x => x.ChannelId == input.ChannelId)
            .Where(s => s.Status == Status.Enable)
            .WhereIf(!string.IsNullOrEmpty(input.Keyword), s => s.Title.Contains(input.Keyword));
            var count = query.Count();
            var list = query.OrderByDescending(x => x.Sort).PageBy(requestDto).ToList();
            var dtos = ObjectMapper.Map<List<PlanAlbums>, List<PlanAlbumsPageResponseDto>>(list);
            return new PagedResultDto<PlanAlbumsPageResponseDto>(count, dtos);
        }
    }
}
