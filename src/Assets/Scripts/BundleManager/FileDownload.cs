/*
 * Downloads one named file by searching the parent FileDownloadManager's Sources in order for a
 * matching KnownFiles entry. It copies that file into a local folder and reports the resulting
 * path back to the parent. Download is a coroutine that starts LoadImpl on the parent and checks
 * the shared flags mDownloadFinished and mFileDownloaded at the end of each frame. LoadImpl
 * fetches the file with WWW, writes its bytes and sets both flags. Progress and the byte counts
 * are read from the current file entry and request.
 */
using UnityEngine;
using System.Collections;
using System.IO;

namespace CoreEngine.BundleManager
{
    public class FileDownload
    {
        private FileDownloadManager mParent;
        private bool mDownloadFinished;
        /// <summary>
        /// Set true either when the destination file already exists or when LoadImpl has written
        /// it; Progress then reports 1.
        /// </summary>
        private bool mFileDownloaded;
        private FileDownloadManager.RemoteFile mFile;
        private WWW mRequest;

        public FileDownload(FileDownloadManager parent)
        {
            mParent = parent;
        }

        /// <summary>
        /// Size of the file in bytes.
        /// </summary>
        public long TotalBytes
        {
            get
            {
                if (mFile != null)
                {
                    return mFile.TotalBytes;
                }

                return 0;
            }
        }

        /// <summary>
        /// Size of the received data in bytes
        /// </summary>
        public long ReceivedBytes
        {
            get
            {
                // This is estimated from Progress rather than counted. At Progress 0.5, a
                // 1000-byte file gives 500, and a 1001-byte file gives 500.5, which rounds up to
                // 501.
                return Mathf.CeilToInt(Progress * TotalBytes);
            }
        }

        /// <summary>
        /// Represents the progress of the download in terms of percentage between [0, 1]
        /// </summary>
        public float Progress
        {
            get
            {
                if (mFile != null)
                {
                    if (mFileDownloaded)
                    {
                        return 1.0f;
                    }
                    else if (mRequest != null && string.IsNullOrEmpty(mRequest.error))
                    {
                        return mRequest.progress;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Starts the download.
        /// 
        /// Will try to check all known locations for the file requested
        /// </summary>
        public IEnumerator Download(string fileName, string destinationSubFolder = "")
        {
            string destinationFullPath = string.Empty;
            string destination = string.Empty;
            if (Application.platform == RuntimePlatform.WebGLPlayer)
			{
                destination = Path.Combine(Application.persistentDataPath, destinationSubFolder);
			}
			else
			{
				destination = Path.Combine(Application.temporaryCachePath, destinationSubFolder);
			}

            foreach (var source in mParent.Sources)
            {
                if (source.KnownFiles.ContainsKey(fileName))
                {
                    mDownloadFinished = false;
                    // file found
                    mFile = source.KnownFiles[fileName];
                    string sourcePath = Path.Combine(source.BasePath, mFile.Path);
                    destinationFullPath = Path.Combine(destination, Path.GetFileName(sourcePath));
                    // A file already at the destination counts as downloaded and ends the search
                    // without any request. Its content is not compared with the source.
                    if (File.Exists(destinationFullPath))
                    {
                        // early bailout
                        mFileDownloaded = true;
                        break;
                    }
                    Directory.CreateDirectory(destination);
                    // LoadImpl runs on the parent's coroutine runner, and this loop waits frame by
                    // frame until it sets mDownloadFinished.
                    mParent.StartCoroutine(LoadImpl(sourcePath, destinationFullPath));
                    while (!mDownloadFinished)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    // On failure the loop moves on to the next source that lists the file,
                    // replacing mFile.
                    if (mFileDownloaded)
                    {
                        break;
                    }
                }
            }

            if (!mFileDownloaded)
            {
                Debug.LogError("File not found in any sources");
            }
            // The parent is notified even when every source failed. In that case the path is the
            // last one tried, or empty if no source listed the file.
            mParent.NotifyDownloadCompleted(fileName, destinationFullPath);
        }

        private IEnumerator LoadImpl(string path, string destination)
        {
            mRequest = new WWW(path);

            while (!mRequest.isDone && string.IsNullOrEmpty(mRequest.error))
            {
                yield return null;
            }

            // Success requires an empty error string. On error, mFileDownloaded is reset to false
            // so that Download tries the next source.
            if (mRequest != null && string.IsNullOrEmpty(mRequest.error))
            {
                File.WriteAllBytes(destination, mRequest.bytes);
                mFileDownloaded = true;
            }
            else
            {
                Debug.LogWarning("Error for location " + path + "! " + mRequest.error);
                mFileDownloaded = false;
            }

            mDownloadFinished = true;
        }
    }
}
