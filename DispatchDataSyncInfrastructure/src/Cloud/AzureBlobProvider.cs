/*
 * Makes sure a tenant has its own private blob container in a preconfigured storage account and
 * that a given directory group holds a reader role on it. The subscription, resource group,
 * account name and role definition all come from StorageOptions. A missing container is created
 * with public access off, with progress reported to the status tracker before and after. A role
 * assignment for the group is then added at the container's scope unless one for that principal
 * and scope already exists.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.Authorization;
using Azure.ResourceManager.Authorization.Models;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Storage;
using Azure.ResourceManager.Storage.Models;
using Microsoft.Extensions.Options;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;

namespace Dispatch.DataSync.Infrastructure.Cloud
{
    public class AzureBlobProvider(IOptions<StorageOptions> storageOptions, ISyncStatusTrackerService syncStatusTracker, TokenCredential credential) : IStorageProvider
    {
        private IOptions<StorageOptions> _storageOptions = storageOptions;
        private ISyncStatusTrackerService _syncStatusTracker = syncStatusTracker;
        private readonly ArmClient _armClient = new ArmClient(credential);

        public async Task CreateStorageIfNotExistsAsync(string tenantId, string tenantGroupId, CancellationToken cancellationToken = default)
        {
            // The resource group and storage account are read, never created, so both must already
            // exist or these lookups fail.
            var resourceGroup = await _armClient.GetSubscriptionResource(SubscriptionResource.CreateResourceIdentifier(_storageOptions.Value.SubscriptionId)).GetResourceGroups().GetAsync(_storageOptions.Value.ResourceGroupName, cancellationToken);
            var storageAccountCollection = resourceGroup.Value.GetStorageAccounts();
            var storageAccount = await storageAccountCollection.GetAsync(_storageOptions.Value.StorageAccountName, cancellationToken: cancellationToken);

            var blobContainerCollection = storageAccount.Value.GetBlobService().GetBlobContainers();

            // Only a missing container is created. The role assignment below is checked on every call, so
            // a call after one whose assignment failed still grants the read access.
            BlobContainerResource blobContainer;
            if (!await blobContainerCollection.ExistsAsync(tenantId, cancellationToken))
            {
                await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, SyncStatuses.ExportInProgress, $"Creating blob container '{tenantId}'..."));

                var blobData = new BlobContainerData()
                {
                    PublicAccess = StoragePublicAccessType.None
                };

                // WaitUntil.Completed holds the call until the container exists, so the role
                // assignment below has a scope to attach to.
                blobContainer = (await blobContainerCollection.CreateOrUpdateAsync(WaitUntil.Completed, tenantId, blobData, cancellationToken)).Value;

                await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, SyncStatuses.ExportInProgress, $"Blob container '{tenantId}' created."));
            }
            else
            {
                blobContainer = await blobContainerCollection.GetAsync(tenantId, cancellationToken);
            }

            // tenantGroupId must parse as a GUID; if it doesn't, this throws after a new container
            // may already have been created.
            var groupId = new Guid(tenantGroupId);
            // Built from the same option values used in the lookups above; it must match the Scope
            // string the service returns for the duplicate check to find an earlier assignment.
            var scope = $"/subscriptions/{_storageOptions.Value.SubscriptionId}/resourceGroups/{_storageOptions.Value.ResourceGroupName}/providers/Microsoft.Storage/storageAccounts/{_storageOptions.Value.StorageAccountName}/blobServices/default/containers/{tenantId}";

            // Walks the container's role assignments page by page and stops at the first one that
            // matches both the group and this exact scope.
            var hasExistingRoleAssignment = blobContainer.GetRoleAssignments().Any(a => a.Data.PrincipalId == groupId && a.Data.Scope == scope);

            if (!hasExistingRoleAssignment)
            {
                // Each new assignment gets a fresh random name, so only the check above keeps a
                // second assignment for the same group from being made.
                var roleAssignmentIdentifier = RoleAssignmentResource.CreateResourceIdentifier(scope, Guid.NewGuid().ToString());
                var roleAssignment = _armClient.GetRoleAssignmentResource(roleAssignmentIdentifier);
                // The role definition is resolved at subscription level from ReaderRoleId and
                // given to the group as a Group principal.
                var roleAssignmentData = new RoleAssignmentCreateOrUpdateContent(new ResourceIdentifier($"/subscriptions/{_storageOptions.Value.SubscriptionId}/providers/Microsoft.Authorization/roleDefinitions/{_storageOptions.Value.ReaderRoleId}"), groupId) { PrincipalType = RoleManagementPrincipalType.Group };

                if ((await roleAssignment.UpdateAsync(WaitUntil.Completed, roleAssignmentData, cancellationToken)).HasCompleted)
                    await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, SyncStatuses.ExportInProgress, $"Blob Storage Read permissions set for {tenantId}."));
            }
        }
    }
}
