/*
 * Gives the banner control a frosted-glass backdrop built through the composition layer and
 * defines the JSON shapes for a token response and a user profile. On load the control builds the
 * glass once: it blurs and darkens whatever lies behind it and hosts that brush on a sprite visual
 * parented to BannerGlassContainer. SizeChanged keeps the sprite the size of its container.
 * DisposeBannerGlassEffect releases the visual and brush and clears the flag, so the next Loaded
 * builds them again. Taps are passed up to the enclosing MainPage.
 */
using Newtonsoft.Json;
using Windows.UI.Composition;
using Windows.UI.Xaml.Hosting;
using System;
using System.Numerics;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Devices.Input;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.UI.Xaml.Documents;
using Windows.UI.Text;
using Text = Windows.UI.Xaml.Documents.Run;
using Windows.System;
using Windows.Graphics.Effects;
using Microsoft.Graphics.Canvas.Effects;

namespace WinArchive
{
    public sealed partial class BannerItemControl : UserControl
    {
        /// <summary>
        /// Null until setup succeeds and again after disposal; UpdateBannerGlassVisualSize relies
        /// on that null check.
        /// </summary>
        private SpriteVisual _bannerGlassVisual;
        private CompositionEffectBrush _bannerGlassBrush;
        /// <summary>
        /// Set only after a successful setup, so a failed attempt is retried on the next Loaded
        /// event.
        /// </summary>
        private bool _bannerGlassEffectInitialized = false;

        public BannerItemControl()
        {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Loaded can fire each time the control re-enters the tree; the flag stops a second effect
        /// chain being built over a working one.
        /// </summary>
        private async void BannerItemControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Настраиваем визуальный эффект
            if (!_bannerGlassEffectInitialized)
            {
                await SetupBannerGlassEffectAsync();
            }
        }
        
        private async Task SetupBannerGlassEffectAsync()
        {
            // Takes the compositor from this control's own visual, so the effect brush and the
            // sprite belong to the same compositor as the container.
            var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;

            // Any exception anywhere in this block, including a missing packaged file, lands in
            // the catch and leaves the flag false.
            try
            {
                // Попробуем загрузить effect файл, если доступен
                var uri = new Uri("ms-appx:///GlassEffect.fx");
                var storageFile = await StorageFile.GetFileFromApplicationUriAsync(uri);
                string effectString = await FileIO.ReadTextAsync(storageFile);

                // Hard border mode keeps edge pixels from blurring into transparency, so the glass
                // has no faded rim.
                var blurEffect = new GaussianBlurEffect()
                {
                    Name = "Blur",
                    BlurAmount = 12.0f,
                    BorderMode = EffectBorderMode.Hard,
                    Source = new CompositionEffectSourceParameter("source")
                };

                // Halves each colour channel and scales alpha by 0.9; for example, a backdrop
                // pixel (200, 100, 50, 255) becomes about (100, 50, 25, 230).
                var darkeningEffect = new ColorMatrixEffect()
                {
                    Name = "Darkening",
                    Source = blurEffect,
                    ColorMatrix = new Matrix5x4
                    {
                        M11 = 0.5f, M12 = 0.0f, M13 = 0.0f, M14 = 0.0f,
                        M21 = 0.0f, M22 = 0.5f, M23 = 0.0f, M24 = 0.0f,
                        M31 = 0.0f, M32 = 0.0f, M33 = 0.5f, M34 = 0.0f,
                        M41 = 0.0f, M42 = 0.0f, M43 = 0.0f, M44 = 0.9f, // Alpha 90% для стекла
                        M51 = 0.0f, M52 = 0.0f, M53 = 0.0f, M54 = 0.0f
                    }
                };

                var effectFactory = compositor.CreateEffectFactory(darkeningEffect);
                _bannerGlassBrush = effectFactory.CreateBrush();
                // Binds the "source" parameter named in the blur effect to the backdrop, meaning
                // the content rendered behind the sprite.
                _bannerGlassBrush.SetSourceParameter("source", compositor.CreateBackdropBrush());

                // A new sprite has zero size, which is why the size update below must follow its
                // creation.
                _bannerGlassVisual = compositor.CreateSpriteVisual();
                _bannerGlassVisual.Brush = _bannerGlassBrush;

                // Связываем с контейнером
                ElementCompositionPreview.SetElementChildVisual(BannerGlassContainer, _bannerGlassVisual);

                // Подстраиваем размер визуального объекта
                UpdateBannerGlassVisualSize();

                // The flag is raised last, so an exception on any earlier step leaves it false.
                _bannerGlassEffectInitialized = true;
            }
            catch (Exception)
            {
                // Fallback - полупрозрачный чёрный фон если файл не найден или с ошибкой
                BannerGlassContainer.Background = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(160, 0, 0, 0));
            }
        }
        
        /// <summary>
        /// Before setup or after disposal the visual is null and this does nothing.
        /// </summary>
        private void UpdateBannerGlassVisualSize()
        {
            if (_bannerGlassVisual != null && BannerGlassContainer != null)
            {
                _bannerGlassVisual.Size = new Vector2(
                    (float)BannerGlassContainer.ActualWidth, 
                    (float)BannerGlassContainer.ActualHeight);
            }
        }
        
        /// <summary>
        /// The sprite does not follow XAML layout by itself, so each container resize is copied
        /// onto it.
        /// </summary>
        private void BannerGlassContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateBannerGlassVisualSize();
        }
        
        /// <summary>
        /// Forwards the tap with this control as the sender; outside a MainPage the tap is ignored.
        /// </summary>
        private void Banner_Tapped(object sender, TappedRoutedEventArgs e)
        {
            var mainPage = FindVisualParent<MainPage>(this);
            if (mainPage != null)
            {
                mainPage.Banner_Tapped(this, e);
            }
        }
        
        /// <summary>
        /// Starts at the parent, so the child itself is never returned, and gives null when no
        /// ancestor is of type T.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }
        
        /// <summary>
        /// After this, UpdateBannerGlassVisualSize becomes a no-op until the next setup.
        /// </summary>
        public void DisposeBannerGlassEffect()
        {
            if (_bannerGlassVisual != null)
            {
                _bannerGlassVisual.Dispose();
                _bannerGlassVisual = null;
            }
            
            if (_bannerGlassBrush != null)
            {
                _bannerGlassBrush.Dispose();
                _bannerGlassBrush = null;
            }
            
            // Clearing the flag lets a later Loaded event rebuild the effect.
            _bannerGlassEffectInitialized = false;
        }
    }

    /// <summary>
    /// Property names are the JSON keys themselves, so no attributes are needed to bind them.
    /// </summary>
    public sealed class TokenResponse
    {
        public string confirmation_token { get; set; }
        public string userid { get; set; }
    }
    /// <summary>
    /// Each attribute names the JSON key for its property; the "CheckMark" key is matched exactly
    /// as written.
    /// </summary>
    public sealed class UserData
    {
        [JsonProperty("id")]
        public int id { get; set; }

        [JsonProperty("username")]
        public string username { get; set; }

        [JsonProperty("CheckMark")]
        public int CheckMark { get; set; }

        [JsonProperty("developer")]
        public int developer { get; set; }

        [JsonProperty("ban")]
        public int ban { get; set; }

        [JsonProperty("icon")]
        public string icon { get; set; }

        [JsonProperty("headcolor")]
        public string headcolor { get; set; }

        [JsonProperty("borderheadcolor")]
        public string borderheadcolor { get; set; }

        [JsonProperty("headbackground")]
        public string headbackground { get; set; }

        [JsonProperty("background")]
        public string background { get; set; }

        [JsonProperty("customprofilebg")]
        public string customprofilebg { get; set; }

        /// <summary>
        /// Timestamps stay raw strings; nothing here parses them into dates.
        /// </summary>
        [JsonProperty("last_login_at")]
        public string last_login_at { get; set; }

        [JsonProperty("created_at")]
        public string created_at { get; set; }

        [JsonProperty("youtube")]
        public string youtube { get; set; }

        [JsonProperty("telegram")]
        public string telegram { get; set; }

        [JsonProperty("bio")]
        public string bio { get; set; }

        [JsonProperty("confirmed")]
        public int confirmed { get; set; }

        [JsonProperty("date")]
        public string date { get; set; }
    }
}
