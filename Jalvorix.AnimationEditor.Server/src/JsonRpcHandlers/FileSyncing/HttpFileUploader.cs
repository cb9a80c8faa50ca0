/*
 * Moves files over HTTP with the injected HttpClient: uploads stream a local file as the body of a
 * PUT and throw on a non-success status, while downloads stream a GET response into a local file.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public class HttpFileUploader : IFileUploader
{
    private HttpClient _httpClient;

    public HttpFileUploader(HttpClient uploadClient)
    {
        _httpClient = uploadClient;
    }

    public async Task UploadFileAsync(string localPath, UploadUrl uploadUrl)
    {
        await using var fileStream = File.OpenRead(localPath);
        using var content = new StreamContent(fileStream);

        (await _httpClient.PutAsync(uploadUrl.Url, content))
            .EnsureSuccessStatusCode();
    }

    public async Task DownloadFileAsync(string localPath, DownloadUrl downloadUrl)
    {
        await using var downloadStream = await _httpClient.GetStreamAsync(downloadUrl.Url);
        // FileMode.Create overwrites any existing file at localPath.
        await using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);

        await downloadStream.CopyToAsync(fileStream);
        await fileStream.FlushAsync();
        fileStream.Close();
    }
}
