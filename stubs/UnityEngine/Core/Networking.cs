// Stand-in for the Unity engine: UnityWebRequest reading local files (audio clips come back blank, named after the file).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private readonly string _uri;
        internal DownloadHandlerAudioClip Handler;

        internal UnityWebRequest(string uri)
        {
            _uri = uri;
        }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        /// <summary>
        /// The request finishes inside this call, and the returned operation is already done. Only
        /// file URIs or plain local paths can succeed. Unity sends the request asynchronously and
        /// can reach network hosts.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path;
            try
            {
                var uri = new Uri(_uri);
                path = uri.IsFile ? uri.LocalPath : null;
            }
            catch (UriFormatException)
            {
                path = _uri;
            }
            if (path == null)
            {
                result = Result.ConnectionError;
                error = "Cannot resolve destination host";
            }
            else if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                Handler?.Receive(path);
                result = Result.Success;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { Handler = new DownloadHandlerAudioClip() };
    }

    public sealed class DownloadHandlerAudioClip
    {
        private AudioClip _clip;

        internal void Receive(string path)
        {
            // The clip is 44100 samples at 44100 Hz, which makes one second of silence. The file
            // contents are never read.
            _clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), 44100, 1, 44100, false);
        }

        public static AudioClip GetContent(UnityWebRequest www) => www?.Handler?._clip;
    }
}
