// Stand-in for the Unity engine: loading audio files through web requests (local file URIs; the file is read when the
// request is sent and decoded into a clip's samples where the format allows).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal readonly string Uri;
        internal readonly AudioType Type;
        internal byte[] Data;

        internal UnityWebRequest(string uri, AudioType type)
        {
            Uri = uri;
            Type = type;
        }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new System.Uri(Uri).LocalPath;
                Data = File.ReadAllBytes(path);
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = "Cannot read " + Uri + ": " + ex.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
            Data = null;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        // WAV (16-bit PCM) is decoded to samples; Ogg Vorbis and MPEG give a silent clip of the stream's length, read from
        // its headers. Content that does not parse (a blank placeholder file) gives an empty clip.
        public static AudioClip GetContent(UnityWebRequest request)
        {
            if (request == null || request.result != UnityWebRequest.Result.Success || request.Data == null)
            {
                return null;
            }
            byte[] data = request.Data;
            string name = Path.GetFileNameWithoutExtension(new System.Uri(request.Uri).LocalPath);
            int samples = 0, channels = 1, frequency = 44100;
            float[] pcm = null;
            try
            {
                if (!ReadWav(data, ref samples, ref channels, ref frequency, ref pcm) && !ReadOgg(data, ref samples, ref channels, ref frequency))
                {
                    ReadMpeg(data, ref samples, ref channels, ref frequency);
                }
            }
            catch (Exception)
            {
                samples = 0;
                pcm = null;
            }
            return AudioClip.Decoded(name, samples, channels, frequency, pcm);
        }

        private static bool ReadWav(byte[] d, ref int samples, ref int channels, ref int frequency, ref float[] pcm)
        {
            if (d.Length < 12 || d[0] != 'R' || d[1] != 'I' || d[2] != 'F' || d[3] != 'F' || d[8] != 'W' || d[9] != 'A')
            {
                return false;
            }
            int bits = 16;
            int pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(d, body + 2);
                    frequency = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToInt16(d, body + 14);
                }
                else if (id == "data")
                {
                    if (bits != 16 || channels <= 0)
                    {
                        return false;
                    }
                    int count = Math.Min(size, d.Length - body) / 2;
                    pcm = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        pcm[i] = BitConverter.ToInt16(d, body + i * 2) / 32768f;
                    }
                    samples = count / channels;
                    return true;
                }
                pos = body + size + (size & 1);
            }
            return false;
        }

        private static bool ReadOgg(byte[] d, ref int samples, ref int channels, ref int frequency)
        {
            if (d.Length < 58 || d[0] != 'O' || d[1] != 'g' || d[2] != 'g' || d[3] != 'S')
            {
                return false;
            }
            int header = 27 + d[26];
            if (d[header] != 1 || d[header + 1] != 'v')
            {
                return false;
            }
            channels = d[header + 11];
            frequency = BitConverter.ToInt32(d, header + 12);
            // The last page's granule position is the stream's length in sample frames.
            for (int pos = d.Length - 27; pos >= 0; pos--)
            {
                if (d[pos] == 'O' && d[pos + 1] == 'g' && d[pos + 2] == 'g' && d[pos + 3] == 'S')
                {
                    samples = (int)BitConverter.ToInt64(d, pos + 6);
                    break;
                }
            }
            return true;
        }

        private static void ReadMpeg(byte[] d, ref int samples, ref int channels, ref int frequency)
        {
            int[] bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
            int[] rates = { 44100, 48000, 32000 };
            int pos = d.Length > 10 && d[0] == 'I' && d[1] == 'D' && d[2] == '3'
                ? 10 + ((d[6] & 0x7F) << 21 | (d[7] & 0x7F) << 14 | (d[8] & 0x7F) << 7 | (d[9] & 0x7F)) : 0;
            int frames = 0;
            // MPEG-1 Layer III frames only: 1152 sample frames each.
            while (pos + 4 <= d.Length && d[pos] == 0xFF && (d[pos + 1] & 0xFE) == 0xFA)
            {
                int bitrate = (d[pos + 2] >> 4) & 0xF;
                int rate = (d[pos + 2] >> 2) & 0x3;
                if (bitrate == 0 || bitrate == 15 || rate == 3)
                {
                    break;
                }
                frequency = rates[rate];
                channels = (d[pos + 3] >> 6) == 3 ? 1 : 2;
                pos += 144000 * bitrates[bitrate] / frequency + ((d[pos + 2] >> 1) & 1);
                frames++;
            }
            samples = frames * 1152;
        }
    }
}
