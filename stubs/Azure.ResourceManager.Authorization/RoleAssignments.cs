// Stand-in for Azure.ResourceManager.Authorization, which no registry here serves, and for the role
// assignments of Azure Resource Manager, which can't be had here. A plain stand-in written from
// AzureBlobProvider's calls: assignments are kept in this process's memory, not in Azure.
using System.Collections;
using System.Collections.Concurrent;
using Azure.Core;
using Azure.ResourceManager.Authorization.Models;

namespace Azure.ResourceManager.Authorization.Models
{
    public enum RoleManagementPrincipalType { User, Group, ServicePrincipal }

    public class RoleAssignmentCreateOrUpdateContent(ResourceIdentifier roleDefinitionId, Guid principalId)
    {
        public ResourceIdentifier RoleDefinitionId { get; } = roleDefinitionId;
        public Guid PrincipalId { get; } = principalId;
        public RoleManagementPrincipalType? PrincipalType { get; set; }
    }
}

namespace Azure.ResourceManager.Authorization
{
    public class RoleAssignmentData(string scope, Guid? principalId)
    {
        public string Scope { get; } = scope;
        public Guid? PrincipalId { get; } = principalId;
    }

    public class RoleAssignmentResource(ArmClient client, ResourceIdentifier id) : ArmResource(client, id)
    {
        private const string Provider = "/providers/Microsoft.Authorization/roleAssignments/";
        internal static readonly ConcurrentDictionary<ResourceIdentifier, RoleAssignmentResource> Assignments = new();

        /// <summary>
        /// Data is set as soon as the resource is made from an id, with the scope taken from that
        /// id and no principal; in the Azure SDK, Data throws until the resource has been fetched.
        /// </summary>
        public RoleAssignmentData Data { get; private set; } = new(id.ToString().Split(Provider)[0], null);

        public static ResourceIdentifier CreateResourceIdentifier(string scope, string roleAssignmentName) =>
            new($"{scope}{Provider}{roleAssignmentName}");

        public Task<ArmOperation<RoleAssignmentResource>> UpdateAsync(WaitUntil waitUntil, RoleAssignmentCreateOrUpdateContent content, CancellationToken cancellationToken = default)
        {
            Data = new RoleAssignmentData(Data.Scope, content.PrincipalId);
            Assignments[Id] = this;
            return Task.FromResult<ArmOperation<RoleAssignmentResource>>(new CompletedOperation(this));
        }

        private sealed class CompletedOperation(RoleAssignmentResource value) : ArmOperation<RoleAssignmentResource>
        {
            public override string Id => value.Id.ToString();
            public override RoleAssignmentResource Value => value;
            public override bool HasValue => true;
            public override bool HasCompleted => true;
            /// <summary>
            /// These return null here; in the Azure SDK they return the service's HTTP response.
            /// </summary>
            public override Response GetRawResponse() => null!;
            public override Response UpdateStatus(CancellationToken cancellationToken = default) => null!;
            public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new((Response)null!);
        }
    }

    public class RoleAssignmentCollection(ResourceIdentifier scope) : IEnumerable<RoleAssignmentResource>
    {
        public IEnumerator<RoleAssignmentResource> GetEnumerator() =>
            RoleAssignmentResource.Assignments.Values.Where(a => a.Data.Scope == scope.ToString()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class AuthorizationExtensions
    {
        public static RoleAssignmentCollection GetRoleAssignments(this ArmResource resource) => new(resource.Id);

        public static RoleAssignmentResource GetRoleAssignmentResource(this ArmClient client, ResourceIdentifier id) => new(client, id);
    }
}
