/*
 * Holds the shared paging request that every page DTO extends, an empty ABP module for the
 * contracts, and a sample service contract with its DTO.
 */
using Volo.Abp.Application.Services;
using Volo.Abp.Modularity;

namespace QuaviNia.XTime
{
    /// <summary>A page request: PageIndex counts from 1.</summary>
    public class PageRequestDto
    {
        public int PageIndex { get; set; } = 1;

        public int PageSize { get; set; } = 10;

        public string Keyword { get; set; }

        /// <summary>
        /// Turns the 1-based page into a row offset: page 3 of size 10 skips 20, and page 0 or
        /// below clamps to 0.
        /// </summary>
        public int GetSkipCount() => Math.Max(PageIndex - 1, 0) * PageSize;
    }
}

namespace QuaviNia.XTime.MCN
{
    public class MCNApplicationContractsModule : AbpModule
    {
    }
}

namespace QuaviNia.XTime.MCN.Samples
{
    public interface ISampleAppService : IApplicationService
    {
    }

    public class SampleDto
    {
        public int Value { get; set; }
    }
}
