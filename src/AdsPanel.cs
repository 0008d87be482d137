/*
 * Builds a horizontal strip of banner ads for a project. FillWithBanners clears the strip, fetches
 * the banner lists from the REST API and adds one BannerControl per banner, large ones first. Each
 * image goes through a local file cache: AddPanel resolves the cache path, and LoadAndCacheImage
 * reuses a decodable cached file or downloads a fresh one. Any image failure still leaves the
 * banner in place, just without an image. The banners field keeps the last response so IsEmpty can
 * report on it.
 */
using System;
using System.Threading.Tasks;
using _belraDex.Public;
using System.IO;
using System.Net;
using System.Windows.Media.Imaging;

namespace Launcher
{
    using Core.Logger;
    using System.Windows;
    using System.Windows.Controls;
    using System.Linq;
    using System.Windows.Media.Effects;

    public sealed class AdsPanel
    {
        public BannersResponse banners;
        public StackPanel Component;

        /// <summary>
        /// When banners or either list is null the sum is null, and null == 0 is false; with 0
        /// large and 0 small items the sum is 0 and the result is true.
        /// </summary>
        public bool IsEmpty { get => banners?.large?.Count + banners?.small?.Count == 0; }

        public AdsPanel()
        {
            Component = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0,0,20,0),
            };
            Component.Effect = new DropShadowEffect
            {
                BlurRadius = 10,
                ShadowDepth = 0,
                RenderingBias = RenderingBias.Performance,
            };
        }

        public async Task FillWithBanners(int ProjectId)
        {
            // Clearing first makes a repeat call replace the banners rather than append to them;
            // if the request throws, the strip stays empty and only a warning is logged.
            Component.Children.Clear();
            try
            {
                banners = await RestApi.API.GetBanners(ProjectId);
                
                foreach (var item in banners.large)
                {
                    // Only items whose alpha is true are skipped; null and false both pass.
                    if (item.alpha != true)
                        await AddPanel(item, true);
                }
                
                foreach (var item in banners.small)
                {
                    if (item.alpha != true)
                        await AddPanel(item, false);
                }
            }
            catch (Exception e)
            {
                LogService.Instance.Warning(e.Message);
            }
        }

        public async Task AddPanel(BannerItem panel, bool IsBig)
        {
            BitmapImage img = null;

            try
            {
                // The download URL is RestApi.Banner formatted with the banner id and image name;
                // a name that leaves the cache folder throws here and is logged like any load
                // error.
                img = await LoadAndCacheImage(string.Format(RestApi.Banner, panel.id, panel.image), GetCachePath(panel.image));
            }
            catch(Exception e)
            {
                LogService.Instance.Warning("Error loading info panel '"+ panel.title + "': "+ e.Message);
            }
            // The control is added even when img is null, so a failed image still yields a banner
            // at its default size.
            Component.Children.Add(new BannerControl(panel, img, IsBig));
        }

        private static string GetCachePath(string name)
        {
            // An empty CacheFolder falls back to the current directory.
            var baseFolder = Path.GetFullPath(string.IsNullOrEmpty(Settings.CacheFolder) ? "." : Settings.CacheFolder);
            var fullPath = Path.GetFullPath(Path.Combine(baseFolder, name));
            // The trailing separator stops a sibling folder such as C:\cacheX from passing the
            // prefix check for C:\cache.
            var prefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
            // Example: base C:\cache with name ..\x.png resolves to C:\x.png, which lacks the
            // prefix C:\cache\ and is rejected; img.png resolves to C:\cache\img.png and is
            // accepted.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Image name '" + name + "' points outside the cache folder");
            return fullPath;
        }

        public async Task<BitmapImage> LoadAndCacheImage(string URI, string LocalURI)
        {
            // A cached file is first fully decoded as a check, and if it cannot be read as an
            // image it is deleted so the next block downloads it again. The decoded copy itself is
            // not returned.
            if (File.Exists(LocalURI))
            {
                try
                {
                    var cachedSource = new BitmapImage();
                    using (FileStream stream = new FileStream(LocalURI, FileMode.Open))
                    {
                        cachedSource.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the image stays usable
                        // after the using block disposes the stream.
                        cachedSource.CacheOption = BitmapCacheOption.OnLoad;
                        cachedSource.StreamSource = stream;
                        cachedSource.EndInit();
                    }
                    cachedSource.Freeze();
                }
                catch
                {
                    File.Delete(LocalURI);
                }
            }
            
            if(!File.Exists(LocalURI))
            {
                LogService.Instance.Info("Caching image '" + URI + "'");
	            using var client = new WebClient();
                FileExtension.ForceCreateDirectory(Settings.CacheFolder);
                try
                {
                    // On a failed download null is returned, and the caller shows the banner
                    // without an image.
                    await client.DownloadFileTaskAsync(URI, LocalURI);
                }
                catch(Exception e)
                {
                    LogService.Instance.Warning("Error caching image from '" + URI + "':" + e.Message);
                    return null;
                }
            }
            
            var source = new BitmapImage();
            source.BeginInit();
            // The returned image is loaded again from the file path with OnLoad, so its pixels are
            // read at EndInit and the file is not kept open afterwards.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(LocalURI, UriKind.Absolute);
            source.EndInit();
            return source;
        }
    }
}
