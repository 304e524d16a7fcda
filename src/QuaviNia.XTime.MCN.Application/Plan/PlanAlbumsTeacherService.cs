/*
 * Returns one page of the enabled albums in a channel, optionally narrowed by a title keyword,
 * wrapped in a response envelope. The page size and skip count are copied into an ABP paging
 * request. The repository query is filtered, counted, sorted by Sort descending, then paged and
 * mapped to DTOs. Any exception is caught and its message returned instead.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Threading.Tasks;
using QuaviNia.XTime.MCN.Plan.Teacher.Dtos;

namespace QuaviNia.XTime.MCN.Plan
{
    // 课程频道
    [Authorize]
    public class PlanAlbumsTeacherService : ApplicationService, IPlanAlbumsTeacherService
    {
        private readonly IPlanAlbumsRepository _planAlbumsRepository;
        public PlanAlbumsTeacherService(
            IPlanAlbumsRepository planAlbumsRepository)
        {
            _planAlbumsRepository = planAlbumsRepository;
        }

        //课程专栏教师端分页接口
        public virtual async Task<ResponseData<PagedResultDto<PlanAlbumsPageResponseDto>>> GetPageAsync(PlanAlbumsPageRequestDto input)
        {
            var response = new ResponseData<PagedResultDto<PlanAlbumsPageResponseDto>>();
            var requestDto = new PagedAndSortedResultRequestDto();
            try
            {
                requestDto.MaxResultCount = input.PageSize;
                requestDto.SkipCount = input.GetSkipCount();
                var query = (await _planAlbumsRepository.GetQueryableAsync().ConfigureAwait(false))
                                                        .Where(x => x.ChannelId == input.ChannelId)                 //课程专栏频道
                                                        .Where(s => s.Status == Enums.Status.Enable)        //课程专栏状态为正常
                                                        .WhereIf(!string.IsNullOrEmpty(input.Keyword), s => s.Title.Contains(input.Keyword)); //搜索条件
                // The count runs before paging, so the total covers all matches, not just this
                // page.
                var count = query.Count();
                var list = query.OrderByDescending(x => x.Sort)
                                .PageBy(requestDto)
                                .ToList();

                // Data and Success status are set only after mapping succeeds.
                var dtos = ObjectMapper.Map<List<PlanAlbums>, List<PlanAlbumsPageResponseDto>>(list);
                response.Data = new PagedResultDto<PlanAlbumsPageResponseDto>(count, dtos);
                response.Status = XTime.Enum.ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // On failure Data stays null and Status keeps its default, so callers must check
                // Status.
                response.Message = ex.Message;
            }
            return response;
        }
    }
}
