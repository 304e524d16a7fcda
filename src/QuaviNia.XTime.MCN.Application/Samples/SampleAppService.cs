/*
 * Serves two sample calls that each return a completed task holding a SampleDto with Value 42;
 * only the second requires the caller to pass authorization.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;

namespace QuaviNia.XTime.MCN.Samples;

public class SampleAppService : MCNAppService, ISampleAppService
{
    public Task<SampleDto> GetAsync()
    {
        // Task.FromResult gives an already finished task, so no asynchronous work happens.
        return Task.FromResult(
            new SampleDto
            {
                Value = 42
            }
        );
    }

    /// <summary>
    /// Callers failing the default authorization policy are rejected before this body runs.
    /// </summary>
    [Authorize]
    public Task<SampleDto> GetAuthorizedAsync()
    {
        return Task.FromResult(
            new SampleDto
            {
                Value = 42
            }
        );
    }
}
