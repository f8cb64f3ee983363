/*
 * Holds the current user's tenant identity, taken from group membership. SetUserClaims looks up
 * the user by the "oid" claim. From the first group whose name starts with "datasync-", it takes
 * TenantId and TenantGroupId.
 */
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Domain.Exceptions;
using System.Security.Claims;

namespace Dispatch.DataSync.Application.Services;

public class UserContextService : IUserContextService
{
    private IUserProvider _userProvider;

    public UserContextService(IUserProvider userProvider)
    {
        _userProvider = userProvider;
    }

    public required string TenantId { get; set; }
    public required string TenantGroupId { get; set; }

    public async Task SetUserClaims(ClaimsPrincipal user)
    {
        // Unauthenticated principals leave both properties unchanged.
        if (user.Identity?.IsAuthenticated == true)
        {
            var objectId = user.FindFirst("oid")!.Value;
            var userInfo = await _userProvider.GetUserInfo(objectId);
            var datasyncGroup = userInfo.Groups.FirstOrDefault(g => g.Name.StartsWith("datasync-"))
                ?? throw new InvalidUserException("User is not a member of a datasync-* group.");
            // Strips the prefix, so a group named "datasync-north" gives TenantId "north".
            TenantId = datasyncGroup.Name["datasync-".Length..];
            TenantGroupId = datasyncGroup.Id;
        }
    }
}
