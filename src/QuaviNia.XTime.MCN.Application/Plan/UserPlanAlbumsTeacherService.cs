/*
 * Grants one user several albums. For each requested album id, the domain manager creates a record
 * in the Active state, with a zero decimal amount and a false flag. The response reports success
 * once every creation has finished.
 */
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using System.Threading.Tasks;
using QuaviNia.XTime.MCN.Plan.Teacher.Dtos;
using QuaviNia.XTime.MCN.Plan.Manager;
using QuaviNia.XTime.MCN.Enum.Plan;

namespace QuaviNia.XTime.MCN.Plan
{
    // 用户专栏
    public class UserPlanAlbumsTeacherService : ApplicationService, IUserPlanAlbumsTeacherService
    {
        private readonly IUserPlanAlbumsRepository _userPlanAlbumsRepository;
        private readonly UserPlanAlbumsManager _userPlanAlbumsManager;

        public UserPlanAlbumsTeacherService(IUserPlanAlbumsRepository userPlanAlbumsRepository, 
            UserPlanAlbumsManager userPlanAlbumsManager)
        {
            _userPlanAlbumsRepository = userPlanAlbumsRepository;
            _userPlanAlbumsManager = userPlanAlbumsManager;
        }

        public virtual async Task<ResponseData<UserPlanAlbumsCreateResponseDto>> InsertAsync(UserPlanAlbumsCreateRequestDto input)
        {
            var response = new ResponseData<UserPlanAlbumsCreateResponseDto>();
            // Data is created up front, so callers get a non-null Data even when an exception is
            // caught.
            response.Data = new UserPlanAlbumsCreateResponseDto();
            try
            {
                // Creations are awaited one at a time. An empty AlbumIds list skips the loop and
                // still returns Result true. A failure stops at that album, so later ids are not
                // processed.
                foreach (var albumId in input.AlbumIds)
                {
                    await _userPlanAlbumsManager.CreateAsync(input.UserId, albumId, UserPlanStatus.Active, 0M, false).ConfigureAwait(false);
                }

                response.Data.Result = true;
                response.Status = XTime.Enum.ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // After a failure, Result is not set to true and Status is left unchanged.
                response.Message = ex.Message;
            }
            return response;
        }
    }
}
