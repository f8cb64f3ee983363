/*
 * Looks up the groups a user belongs to through Microsoft Graph and returns them as the
 * application's User model. A Graph client is built for each call from the shared credential and
 * the configured scope. Only group-type memberships are read, and paging links are followed until
 * all are collected. Each group is mapped to its id and display name.
 */
using Azure.Core;
using Microsoft.Extensions.Options;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Microsoft.Graph;
using Azure.Identity;
using Dispatch.DataSync.Domain.Exceptions;

namespace Dispatch.DataSync.Infrastructure.Cloud
{
    public class AzureGraphUserProvider(IOptions<AzureAdOptions> azureAdOptions, TokenCredential credential) : IUserProvider
    {
        private IOptions<AzureAdOptions> _azureAdOptions = azureAdOptions;
        private TokenCredential _credential = credential;

        public async Task<User> GetUserInfo(string userId)
        {
            using var graphClient = new GraphServiceClient(_credential, [_azureAdOptions.Value.Scope]);
            var response = await graphClient.Users[userId].MemberOf.GraphGroup.GetAsync();
            var groups = response?.Value;
            // This throws only when Graph returns no response or no list. An empty list passes and
            // yields a user with no groups.
            if(groups == null)
            {
                throw new InvalidUserException("User is not a member of any group.");
            }

            // Graph returns the groups a page at a time; the next link leads to the rest.
            while (response?.OdataNextLink != null)
            {
                response = await graphClient.Users[userId].MemberOf.GraphGroup.WithUrl(response.OdataNextLink).GetAsync();
                // A page with no value adds nothing and does not stop the loop.
                groups.AddRange(response?.Value ?? []);
            }
           
            // Select is deferred, so the groups are mapped only when Groups is enumerated.
            return new User()
            {
                Id = userId,
                Groups = groups.Select(g => new Application.Models.Group()
                {
                    Id = g.Id,
                    Name = g.DisplayName,
                })
            };
        }
    }
}
