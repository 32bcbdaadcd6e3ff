// Stand-in for the Plugin.Media package (not served here): only the members ObvaFen calls.
// The photo the user picks comes from whoever drives the device, through PickPhoto.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static DeviceMedia Current { get; } = new DeviceMedia();
    }

    public class DeviceMedia
    {
        /// <summary>Asked each time the app opens the photo picker: the path of the photo the user
        /// picks, or null when the user cancels. While it is null every pick is cancelled.</summary>
        public Func<string> PickPhoto { get; set; }

        public Task Initialize() => Task.CompletedTask;

        /// <summary>Hands back the picked file as it is; the options are not applied.</summary>
        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            var path = PickPhoto?.Invoke();
            return Task.FromResult(path == null ? null : new MediaFile(path));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Full,
        Small
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
        public int CompressionQuality { get; set; }
        public bool RotateImage { get; set; }
        public bool SaveMetaData { get; set; }
    }

    public class MediaFile : IDisposable
    {
        bool disposed;

        public MediaFile(string path)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public string Path { get; }

        public Stream GetStream()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(MediaFile));
            return File.OpenRead(Path);
        }

        public void Dispose() => disposed = true;
    }
}
