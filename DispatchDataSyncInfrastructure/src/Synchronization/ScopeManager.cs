/*
 * Names the scope that the server provisions, snapshots and synchronizes, and builds the SyncSetup
 * listing its tables. Every table is set to sync download-only, so changes flow only toward
 * clients.
 */
using Dotmim.Sync;
using Dotmim.Sync.Enumerations;

namespace Dispatch.DataSync.Infrastructure.Synchronization;

public static class ScopeManager
{
    /// <summary>
    /// Server provisioning, snapshots and snapshot folder paths all use this name, so changing it
    /// points them at a different scope.
    /// </summary>
    public const string CurrentScope = "V4";

    public static SyncSetup BuildSetup()
    {
        var setup = new SyncSetup(
                    "Accounts",
                    "OrderDetails",
                    "InternalRoles",
                    "InternalUserRoles",
                    "InternalUsers",
                    "InternalUsersInformations",
                    "OrderChargeDetails",
                    "OrderChargeSummaries",
                    "OrderPayouts",
                    "OrderPayoutDriverDetails",
                    "OrderItemDetails",
                    "OrderUserFields",
                    "OrderExceptionCodes",
                    "Attributes",
                    "InvoiceAccountingItemDetail",
                    "InvoiceAccountingItemTaxDetails",
                    "InvoiceBalanceEntries",
                    "InvoiceDetails",
                    "InvoiceDiscountItemDetails",
                    "InvoiceDiscountTaxItemDetails",
                    "InvoiceLineChargeItemDetails",
                    "InvoiceLineDriverPayoutItemDetails",
                    "InvoiceLineItemDetails",
                    "InvoiceLineTaxItemDetails",
                    "InvoiceTaxDetails",
                    "OrderTrackedItems",
                    "ScanSessionDetails")
        {
            StoredProceduresPrefix = "datasync_"
        };
        foreach (var table in setup.Tables)
        {
            // Every table except InternalUserRoles is filtered on its TenantId column, so a tenant
            // receives only its own rows. InternalUserRoles is sent unfiltered.
            if (table.TableName != "InternalUserRoles")
            {
                setup.Filters.Add(table.TableName, "TenantId");
            }

            // The "_cdatasync_deleted" column is left out of the synced columns for every table.
            table.Columns.ExcludedCollection.Add("_cdatasync_deleted");
            // Download-only means client-side changes to these tables are never uploaded to the
            // server.
            table.SyncDirection = SyncDirection.DownloadOnly;
        }

        return setup;
    }

}
