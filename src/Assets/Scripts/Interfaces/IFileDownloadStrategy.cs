using CoreEngine.BundleManager;
using System;

/// <summary>
/// Strategy for allowing the bundle infrastructure to provide the feature of downloading files
/// to the tools that runs inside of Unity so that we could use the Editor pipeline available
/// for files!
/// </summary>
public interface IFileDownloadStrategy
{
    void LoadAsync(string fileName, string destinationSubFolder = "");
    void RegisterOnDownloadBegin(string fileName, Action<FileDownload> callback);
    void RegisterOnDownloadCompleted(string fileName, Action<string> callback);
    string GetFileUrl(string fileName);
}
