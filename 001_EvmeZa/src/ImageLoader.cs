/*
 * Reads image files from the media container exposed by ContainerManager.MediaHandler and decodes
 * each byte array into a frozen BitmapImage. It then hands the results to the UI thread, where
 * they go onto window brushes, image controls or application resources. ConvertBytesToBitmapImage
 * is the shared decoder; every Load method first checks that the handler exists and is open, then
 * reads its files one after another before dispatching the assignments. A file that fails to read
 * or decode leaves its slot null, and its target keeps whatever image it already had. Each Load
 * method swallows its own exceptions, so callers only ever see an unchanged UI, never an error.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeZa
{
    /// <summary>
    /// Holds no mutable state, only the read-only mapping table, and every UI change goes through
    /// Application.Current.Dispatcher, so these methods can be awaited from a background
    /// continuation.
    /// </summary>
    public static class ImageLoader
    {
        /// <summary>
        /// Pairs an application resource key with a container path. LoadButtonBackgroundsFromMedia
        /// walks this table in order, so if a resource key appeared twice, the later entry that
        /// decodes would win.
        /// </summary>
        private static readonly (string resourceKey, string mediaKey)[] AllImageMappings = new[]
        {
            ("LoginBackgroundImage", "DefaultImages/Backgrounds/AnimeLogin.png"),
            ("RegisterBackgroundImage", "DefaultImages/Backgrounds/AnimeRegister.png"),
            ("HomeBackgroundImage", "DefaultImages/Backgrounds/AnimeHome.png"),
            ("NewsBackgroundImage", "DefaultImages/Backgrounds/News2.png"),
            ("NewsBackgroundImage_123", "DefaultImages/Backgrounds/News123.png"),
            ("GameSettingsBackgroundImage", "DefaultImages/Backgrounds/AnimeGameSettings.png"),
            ("DownloadBackgroundImage", "DefaultImages/Backgrounds/AnimeDownload.png"),
            ("ProfileHomeBackgroundImage", "DefaultImages/Backgrounds/AnimeProfileHome.png"),
            ("ProfileSettingsBackgroundImage", "DefaultImages/Backgrounds/AnimeProfileSettings.png"),
            ("PrivacySecurityBackgroundImage", "DefaultImages/Backgrounds/AnimePrivacySecurity.png"),
            ("ProgressBarImage", "DefaultImages/ProgressBars/6.png"),
            ("ProgressGaugeImage_315", "DefaultImages/ProgressBars/E-8-E-9-E-10-1.png"),
            ("LeftSideImage_1", "DefaultImages/Sliders/Default_1.jpg"),
            ("LeftSideImage_2", "DefaultImages/Sliders/Default_2.jpg"),
            ("LeftSideImage_3", "DefaultImages/Sliders/Default_3.png"),
            ("LeftSideImage_4", "DefaultImages/Sliders/Default_4.png"),
            ("LeftSideImage_5", "DefaultImages/Sliders/Default_5.png")
        };

        /// <summary>
        /// Returns null for null or empty input and for any decode failure, so callers need only a
        /// null check. CacheOption OnLoad makes EndInit read the whole stream into memory, which
        /// allows the stream to be disposed straight after. Freeze lets the bitmap be used on a
        /// thread other than the one that built it; that matters because a caller may decode on a
        /// thread-pool continuation and pass the image to the Dispatcher.
        /// </summary>
        public static BitmapImage? ConvertBytesToBitmapImage(byte[]? imageData)
        {
            BitmapImage? bitmapImage = null;
            Stream? stream = null;

            try
            {
                if (imageData == null || imageData.Length == 0)
                    return null;

                bitmapImage = new BitmapImage();
                stream = new MemoryStream(imageData);

                try
                {
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = stream;
                    // Must be set between BeginInit and EndInit; without OnLoad the bitmap could
                    // defer reading and would later find a disposed stream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();
                }
                finally
                {
                    // Runs even when decoding throws. The outer catch then turns that exception
                    // into a null return.
                    stream?.Dispose();
                }

                return bitmapImage;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Slot 0 goes to BottomBarImageBrush and slot 1 to ProgressBarGaugeImage. These two paths
        /// also appear in AllImageMappings, but here they set window elements directly instead of
        /// resources.
        /// </summary>
        public static async Task LoadProgressBarImagesFromMedia(MainWindow mainWindow)
        {
            try
            {
                if (ContainerManager.MediaHandler == null || !ContainerManager.MediaHandler.IsOpen)
                    return;

                string[] progressBarImages = new[]
                {
                    "DefaultImages/ProgressBars/6.png",
                    "DefaultImages/ProgressBars/E-8-E-9-E-10-1.png"
                };

                try
                {
                    // Index i pairs progressBarImages[i] with its target, so this length must
                    // match the path array.
                    var images = new BitmapImage?[2];

                    for (int i = 0; i < progressBarImages.Length; i++)
                    {
                        try
                        {
                            byte[]? imageData = await ContainerManager.MediaHandler.ReadFileAsync(progressBarImages[i]);
                            if (imageData != null)
                            {
                                images[i] = ConvertBytesToBitmapImage(imageData);
                            }
                        }
                        catch (Exception)
                        {
                            // A failed read only leaves images[i] null, so the other image can
                            // still be applied.
                            continue;
                        }
                    }

                    // Both assignments run in one Dispatcher call after all reads finish, so the
                    // two images change together. Awaiting the DispatcherOperation holds the task
                    // open until the lambda has run.
                    await Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (images[0] != null && mainWindow.BottomBarImageBrush != null)
                        {
                            mainWindow.BottomBarImageBrush.ImageSource = images[0];
                        }
                        if (images[1] != null && mainWindow.ProgressBarGaugeImage != null)
                        {
                            mainWindow.ProgressBarGaugeImage.Source = images[1];
                        }
                    });
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets one application resource per mapping whose file decodes, awaiting each Dispatcher
        /// call before reading the next file so updates land in table order. XAML that uses these
        /// keys through DynamicResource sees the new value; StaticResource references that were
        /// already resolved do not.
        /// </summary>
        public static async Task LoadButtonBackgroundsFromMedia()
        {
            try
            {
                if (ContainerManager.MediaHandler == null || !ContainerManager.MediaHandler.IsOpen)
                    return;

                foreach (var (resourceKey, mediaKey) in AllImageMappings)
                {
                    try
                    {
                        byte[]? imageData = await ContainerManager.MediaHandler.ReadFileAsync(mediaKey);
                        if (imageData != null)
                        {
                            // The null check here keeps a failed decode from replacing an existing
                            // resource with null.
                            var image = ConvertBytesToBitmapImage(imageData);

                            if (image != null)
                            {
                                await Application.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    Application.Current.Resources[resourceKey] = image;
                                });
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Slot 0 is the middle main border, 1 the left border and 2 the right border. Each border
        /// whose image decoded is made Visible, even when its Background is not an ImageBrush and
        /// so receives no image.
        /// </summary>
        public static async Task LoadSliderImagesFromMedia(MainWindow mainWindow)
        {
            try
            {
                if (ContainerManager.MediaHandler == null || !ContainerManager.MediaHandler.IsOpen)
                    return;

                string[] sliderImages = new[]
                {
                    "DefaultImages/MainSliders/Default_1.png",
                    "DefaultImages/Sliders/Default_1.jpg",
                    "DefaultImages/RightSliders/Default_1.jpg"
                };

                try
                {
                    // Length matches sliderImages; the lambda below relies on indices 0, 1 and 2.
                    var images = new BitmapImage?[3];

                    for (int i = 0; i < sliderImages.Length; i++)
                    {
                        try
                        {
                            byte[]? imageData = await ContainerManager.MediaHandler.ReadFileAsync(sliderImages[i]);
                            if (imageData != null)
                            {
                                images[i] = ConvertBytesToBitmapImage(imageData);
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }

                    await Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (images[0] != null)
                        {
                            // The as cast yields null when Background is not an ImageBrush, and
                            // the assignment is then skipped.
                            var mainBrush = mainWindow.SliderMiddleMainImageBorder.Background as ImageBrush;
                            if (mainBrush != null)
                            {
                                mainBrush.ImageSource = images[0];
                            }
                            mainWindow.SliderMiddleMainImageBorder.Visibility = Visibility.Visible;
                        }
                        if (images[1] != null)
                        {
                            var leftBrush = mainWindow.SliderLeftSideImageBorder.Background as ImageBrush;
                            if (leftBrush != null)
                            {
                                leftBrush.ImageSource = images[1];
                            }
                            mainWindow.SliderLeftSideImageBorder.Visibility = Visibility.Visible;
                        }
                        if (images[2] != null)
                        {
                            var rightBrush = mainWindow.SliderRightSideImageBorder.Background as ImageBrush;
                            if (rightBrush != null)
                            {
                                rightBrush.ImageSource = images[2];
                            }
                            mainWindow.SliderRightSideImageBorder.Visibility = Visibility.Visible;
                        }
                    });
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads one fixed file into TopBarImageBrush. A null read, a failed decode or a null brush
        /// leaves the top bar unchanged.
        /// </summary>
        public static async Task LoadMainBackgroundFromMedia(MainWindow mainWindow)
        {
            try
            {
                if (ContainerManager.MediaHandler == null || !ContainerManager.MediaHandler.IsOpen)
                    return;

                byte[]? imageData = await ContainerManager.MediaHandler.ReadFileAsync("DefaultImages/MainBackgrounds/forest-2x-1.jpg");
                if (imageData != null)
                {
                    var image = ConvertBytesToBitmapImage(imageData);

                    if (image != null)
                    {
                        await Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            if (mainWindow.TopBarImageBrush != null)
                            {
                                mainWindow.TopBarImageBrush.ImageSource = image;
                            }
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same slot order as LoadSliderImagesFromMedia, but takes the container paths
        /// from the caller and never changes Visibility, so a border that is currently hidden stays
        /// hidden.
        /// </summary>
        public static async Task LoadCustomSliderImages(MainWindow mainWindow, string mainImageName, string leftImageName, string rightImageName)
        {
            try
            {
                if (ContainerManager.MediaHandler == null || !ContainerManager.MediaHandler.IsOpen)
                    return;

                // Argument order sets the slot: main goes to the middle border, left to the left
                // border and right to the right border.
                string[] imageNames = new[] { mainImageName, leftImageName, rightImageName };
                
                try
                {
                    var images = new BitmapImage?[3];

                    for (int i = 0; i < imageNames.Length; i++)
                    {
                        try
                        {
                            byte[]? imageData = await ContainerManager.MediaHandler.ReadFileAsync(imageNames[i]);
                            if (imageData != null)
                            {
                                images[i] = ConvertBytesToBitmapImage(imageData);
                            }
                        }
                        catch (Exception)
                        {
                            // A failing name leaves only its own slot null, so the other sliders
                            // still update.
                            continue;
                        }
                    }

                    // One Dispatcher call applies all three slots together after every read has
                    // finished.
                    await Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (images[0] != null)
                        {
                            var mainBrush = mainWindow.SliderMiddleMainImageBorder.Background as ImageBrush;
                            if (mainBrush != null)
                            {
                                mainBrush.ImageSource = images[0];
                            }
                        }
                        if (images[1] != null)
                        {
                            var leftBrush = mainWindow.SliderLeftSideImageBorder.Background as ImageBrush;
                            if (leftBrush != null)
                            {
                                leftBrush.ImageSource = images[1];
                            }
                        }
                        if (images[2] != null)
                        {
                            var rightBrush = mainWindow.SliderRightSideImageBorder.Background as ImageBrush;
                            if (rightBrush != null)
                            {
                                rightBrush.ImageSource = images[2];
                            }
                        }
                    });
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
