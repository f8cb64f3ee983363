using Azure.Core;
using Azure.Storage.Blobs;
using Dispatch.DataSync.Application.Interfaces;

namespace Dispatch.DataSync.Infrastructure;

public class BlobClientService(TokenCredential credential) : IStorageClient
{
    private TokenCredential _credential = credential;

    /// <summary>
    /// Only direct blobs under the prefix are returned; entries for virtual directories come back
    /// with IsBlob false and are skipped. An empty extension downloads every blob. Returns the
    /// local paths in listing order.
    /// </summary>
    public async Task<IEnumerable<string>> DownloadAllAsync(string remotePath, string localPath, string extension = "", string prefix = "", CancellationToken cancellationToken = default)
    {
        var localFiles = new List<string>();

        var containerClient = new BlobContainerClient(new Uri(remotePath), _credential);

        // Get all blobs in the container
        await foreach (var blob in containerClient.GetBlobsByHierarchyAsync(prefix: prefix, cancellationToken: cancellationToken))
        {
            if (!blob.IsBlob)
            {
                continue;
            }

            // The extension is given without its dot and matched case-insensitively, so "sql"
            // matches "001.SQL".
            if (string.IsNullOrEmpty(extension) || blob.Blob.Name.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
            {
                // Define the local file path
                string localFilePath = Path.Combine(localPath, blob.Blob.Name);

                // Ensure the directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));

                // Download the blob to the local file path
                await containerClient.GetBlobClient(blob.Blob.Name).DownloadToAsync(localFilePath, cancellationToken);

                // Add the local file path to the list
                localFiles.Add(localFilePath);
            }
        }

        return localFiles;
    }

    /// <summary>
    /// Returns false when the blob does not exist, without touching the local file. Otherwise the local
    /// file is replaced and holds exactly the blob.
    /// </summary>
    public async Task<bool> DownloadAsync(string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        // Create a BlobClient
        var blobClient = new BlobClient(new(remotePath), _credential);

        // Download the blob contents to the local file
        if (await blobClient.ExistsAsync(cancellationToken))
        {
            await blobClient.DownloadToAsync(localPath, cancellationToken);
            return true;
        }

        return false;
    }
}
