/*
 * Provides a slide-in navigation sidebar, a top search box and a blurred backdrop "glass" layer
 * for a UWP page. The constructor hooks window resizing, sets English or Russian labels and starts
 * a 3-second timer that keeps restarting the glass animation. Loaded builds the composition effect
 * at most once. Unloaded disposes it and clears the flag, so a later Loaded builds it again. Menu
 * navigation uses a static frame shared by every instance, filled lazily from
 * Window.Current.Content, while search navigates through Window.Current.Content directly. The
 * sidebar opens instantly, and it closes through storyboards whose Completed handlers hide the
 * panel and overlay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Windows.System.UserProfile;
using Windows.ApplicationModel;
using Windows.Globalization;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Composition;
using Windows.UI.Composition.Interactions;
using Windows.UI.Xaml.Hosting;
using Windows.Foundation;
using System.Numerics;
using System.Net.Http;
using Microsoft.Graphics.Canvas.Effects;
using Windows.Graphics.Effects;

namespace WinArchive
{
    public sealed partial class SidebarControl : UserControl
    {
        /// <summary>
        /// Set true only by the toggle button and cleared only in OverlayAnimation_Completed, so it
        /// stays true while the close animation is still running.
        /// </summary>
        private bool _sidebarOpen = false;
        /// <summary>
        /// Static, so every SidebarControl instance shares it. It is filled either by SetMainFrame
        /// or lazily by EnsureMainFrame.
        /// </summary>
        private static Frame _mainFrame;
        private string _searchQuery = string.Empty;
        private SpriteVisual _glassVisual;
        private CompositionEffectBrush _glassBrush;
        /// <summary>
        /// Guards SetupGlassEffectAsync against building the effect twice. DisposeGlassEffect
        /// resets it so the effect can be rebuilt.
        /// </summary>
        private bool _glassEffectInitialized;
        private DispatcherTimer _glassAnimationTimer;

        public SidebarControl()
        {
            this.InitializeComponent();
            Window.Current.SizeChanged += Current_SizeChanged;
            UpdateUIText();

            // Перезапуск жидкой анимации стекла
            _glassAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // The tick interval equals the 3-second animation duration, so each tick calls
            // StartGlassAnimation again while the effect exists.
            _glassAnimationTimer.Tick += GlassAnimationTimer_Tick;
            _glassAnimationTimer.Start();
        }
        
        /// <summary>
        /// Builds the glass effect only when it is not already set up, which also covers a reload
        /// after Unloaded disposed it.
        /// </summary>
        private async void SidebarControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_glassEffectInitialized)
            {
                await SetupGlassEffectAsync();
            }
        }

        /// <summary>
        /// Chains backdrop brush, Gaussian blur of 12, then an identity Transform2D into one effect
        /// brush, and paints it on a sprite visual hosted inside GlassEffectContainer. The body
        /// contains no await, so it runs synchronously. Any exception collapses the container and
        /// leaves the initialized flag false, so the next Loaded tries again.
        /// </summary>
        private async Task SetupGlassEffectAsync()
        {
            try
            {
                var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
                
                // Create more visible liquid glass effect
                var blurEffect = new GaussianBlurEffect
                {
                    Name = "Blur",
                    BlurAmount = 12.0f, // More visible blur
                    BorderMode = EffectBorderMode.Hard,
                    Source = new CompositionEffectSourceParameter("source")
                };

                // Create liquid distortion effect
                var distortionEffect = new Transform2DEffect
                {
                    Name = "Distortion",
                    Source = blurEffect,
                    TransformMatrix = new Matrix3x2
                    {
                        M11 = 1.0f, M12 = 0, M21 = 0, M22 = 1.0f, M31 = 0, M32 = 0
                    }
                };

                // Create composition effect factory
                var effectFactory = compositor.CreateEffectFactory(distortionEffect);
                // The source parameter set on this brush must use the same "source" name as the
                // CompositionEffectSourceParameter in the blur, or the backdrop is not bound.
                _glassBrush = effectFactory.CreateBrush();

                // Set up backdrop as source
                _glassBrush.SetSourceParameter("source", compositor.CreateBackdropBrush());

                // Create glass visual
                _glassVisual = compositor.CreateSpriteVisual();
                // Sizing and animation below both work on this visual, so it must be assigned
                // before they run.
                _glassVisual.Brush = _glassBrush;

                // Set glass visual to container
                ElementCompositionPreview.SetElementChildVisual(GlassEffectContainer, _glassVisual);

                // Update size
                UpdateGlassVisualSize();

                // Start liquid animation
                StartGlassAnimation();

                // Set last so that a failure at any earlier step leaves the effect marked as not
                // built.
                _glassEffectInitialized = true;
            }
            catch (Exception)
            {
                // Fallback: disable glass effect
                GlassEffectContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the container's laid-out size onto the visual. Before layout ActualWidth and
        /// ActualHeight are 0, so the visual stays zero-sized until the container's SizeChanged
        /// fires.
        /// </summary>
        private void UpdateGlassVisualSize()
        {
            if (_glassVisual != null && GlassEffectContainer != null)
            {
                _glassVisual.Size = new Vector2(
                    (float)GlassEffectContainer.ActualWidth,
                    (float)GlassEffectContainer.ActualHeight);
            }
        }

        /// <summary>
        /// Keeps the sprite visual matching the container whenever layout resizes it.
        /// </summary>
        private void GlassEffectContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateGlassVisualSize();
        }

        /// <summary>
        /// Stops the Offset.X animation before disposing the visual, then nulls both fields. After
        /// that, UpdateGlassVisualSize and the timer tick do nothing until the effect is rebuilt.
        /// </summary>
        public void DisposeGlassEffect()
        {
            if (_glassVisual != null)
            {
                _glassVisual.StopAnimation("Offset.X");
                _glassVisual.Dispose();
                _glassVisual = null;
            }

            if (_glassBrush != null)
            {
                _glassBrush.Dispose();
                _glassBrush = null;
            }

            // Clearing the flag lets the next Loaded build a fresh visual and brush.
            _glassEffectInitialized = false;
        }

        /// <summary>
        /// Releases the composition resources when the control leaves the tree.
        /// </summary>
        private void SidebarControl_Unloaded(object sender, RoutedEventArgs e)
        {
            DisposeGlassEffect();
        }

        /// <summary>
        /// Offset.X swings 0 → 0.5 → 0 → -0.5 → 0 pixels over 3 seconds and repeats forever.
        /// Starting it again on the same property replaces the running animation.
        /// </summary>
        private void StartGlassAnimation()
        {
            // Liquid animation effect
            if (_glassVisual != null)
            {
                var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
                var animation = compositor.CreateScalarKeyFrameAnimation();
                animation.Duration = TimeSpan.FromSeconds(3);
                animation.IterationBehavior = AnimationIterationBehavior.Forever;
                
                animation.InsertKeyFrame(0.0f, 0.0f);
                animation.InsertKeyFrame(0.25f, 0.5f);
                animation.InsertKeyFrame(0.5f, 0.0f);
                animation.InsertKeyFrame(0.75f, -0.5f);
                animation.InsertKeyFrame(1.0f, 0.0f);
                
                _glassVisual.StartAnimation("Offset.X", animation);
            }
        }

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            var currentWidth = e.Size.Width;
            // Sidebar width is 20% of the window, clamped to 180–300. For example, 1200 gives 240,
            // 800 gives 160 which is raised to 180, and 2000 gives 400 which is capped at 300.
            double sidebarWidth = Math.Min(300, Math.Max(180, currentWidth * 0.2));

            SidebarPanel.Width = sidebarWidth;
            // Shifts the panel left by exactly its own width, placing it just off the left edge.
            SidebarTransform.X = -sidebarWidth;

            UpdateGlassVisualSize();
        }

        /// <summary>
        /// Lets the host supply the frame before any menu navigation. Because the field is static,
        /// this affects all instances.
        /// </summary>
        public static void SetMainFrame(Frame frame)
        {
            _mainFrame = frame;
        }

        /// <summary>
        /// Falls back to the window's root content when no frame was supplied. The result stays
        /// null if that root is not a Frame.
        /// </summary>
        private void EnsureMainFrame()
        {
            if (_mainFrame == null)
            {
                _mainFrame = Window.Current.Content as Frame;
            }
        }

        /// <summary>
        /// A tap on the dimming overlay closes the sidebar only when it is marked open.
        /// </summary>
        public void SidebarOverlay_Click(object sender, TappedRoutedEventArgs e)
        {
            if (_sidebarOpen)
                CloseSidebarAnimated();
        }

        /// <summary>
        /// Opens without animation by moving the panel to X 0 and showing both panel and overlay at
        /// once.
        /// </summary>
        private void SidebarToggleButton_Click(object sender, RoutedEventArgs e)
        {
            SidebarTransform.X = 0;
            SidebarPanel.Visibility = Visibility.Visible;
            SidebarOverlay.Visibility = Visibility.Visible;
            _sidebarOpen = true;
        }

        /// <summary>
        /// Both storyboards run at the same time, and their Completed handlers at the end of the
        /// class finish the close.
        /// </summary>
        public void CloseSidebarAnimated()
        {
            // Completed-обработчики анимаций скрывают панель и затемнение
            SidebarCloseAnimation.Begin();
            OverlayAnimation.Begin();
        }

        /// <summary>
        /// Only edits in TopSearchBox update the cached query, which SearchButton_Click reads
        /// later.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null && textBox == TopSearchBox)
            {
                _searchQuery = textBox.Text;
            }
        }

        /// <summary>
        /// An empty or whitespace-only query does nothing. Otherwise the sidebar and search panel
        /// are collapsed at once, and the query is passed to SearchPage as the navigation
        /// parameter.
        /// </summary>
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                if (SidebarPanel.Visibility == Visibility.Visible)
                {
                    SidebarPanel.Visibility = Visibility.Collapsed;
                    SidebarOverlay.Visibility = Visibility.Collapsed;
                }

                if (SearchPanel.Visibility == Visibility.Visible)
                {
                    SearchPanel.Visibility = Visibility.Collapsed;
                    // Clearing the box and showing both toggle buttons puts the bar back in the
                    // same state CloseSearchButton_Click leaves it.
                    TopSearchBox.Text = string.Empty;
                    
                    SidebarToggleButton.Visibility = Visibility.Visible;
                    SearchToggleButton.Visibility = Visibility.Visible;
                }

                // Search navigation reads the window's root content here, not the shared
                // _mainFrame field.
                var mainFrame = Window.Current.Content as Frame;
                if (mainFrame != null)
                {
                    mainFrame.Navigate(typeof(SearchPage), _searchQuery);
                }
            }
        }

        /// <summary>
        /// Maps the selected item's Tag to a page type and parameter. Navigation is skipped when no
        /// frame can be found.
        /// </summary>
        private void SidebarMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnsureMainFrame();
            if (_mainFrame == null)
            {
                return; // Навигация невозможна
            }

            // AddedItems is empty when the selection is cleared, and non-ListBoxItem entries cast
            // to null, so itemTag is null in both cases.
            var item = e.AddedItems.FirstOrDefault() as ListBoxItem;
            var itemTag = item?.Tag?.ToString();
            if (itemTag != null)
            {
                var pageType = itemTag switch
                {
                    "MainPage" => typeof(MainPage),
                    "PuzzlesPage" => typeof(CategoryPage),
                    "GamesPage" => typeof(CategoryPage),
                    "InternetPage" => typeof(CategoryPage),
                    "OfficePage" => typeof(CategoryPage),
                    "SocialPage" => typeof(CategoryPage),
                    "StoresPage" => typeof(CategoryPage),
                    "AppsPage" => typeof(CategoryPage),
                    "EmulatorsPage" => typeof(CategoryPage),
                    "DependenciesPage" => typeof(DependenciesPage),
                    "SettingsPage" => typeof(SettingsPage),
                    "AccountPage" => typeof(AccountPage),
                    _ => null,
                };

                // All eight category tags open the same CategoryPage, and this string tells it
                // which category to show. For example, "OfficePage" passes "Office Software".
                // Every other tag passes null.
                object parameter = itemTag switch
                {
                    "PuzzlesPage" => "Puzzles",
                    "GamesPage" => "Games",
                    "InternetPage" => "Internet",
                    "OfficePage" => "Office Software",
                    "SocialPage" => "Social Networks",
                    "StoresPage" => "Stores",
                    "AppsPage" => "Applications",
                    "EmulatorsPage" => "Emulators",
                    _ => null
                };
                // Tags missing from the first switch give a null type and cause no navigation.
                if (pageType != null)
                {
                    _mainFrame.Navigate(pageType, parameter);
                }
            }
        }
        
        /// <summary>
        /// Uses the app's language override when set, otherwise the user's first preferred
        /// language. Any tag starting with "ru" selects Russian, so "ru-RU" gives Russian labels
        /// and "en-US" gives English.
        /// </summary>
        private void UpdateUIText()
        {
            var lang = ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(lang))
                lang = GlobalizationPreferences.Languages[0];

            bool isRussian = lang.StartsWith("ru");
            
            // Update search box placeholder
            TopSearchBox.PlaceholderText = isRussian ? "Поиск приложений..." : "Search apps...";
            
            // Update menu items
            var menuItems = SidebarMenu.Items.Cast<ListBoxItem>();
            // Cast<ListBoxItem> throws if any menu entry is not a ListBoxItem, so every item in
            // SidebarMenu must be one.
            foreach (var item in menuItems)
            {
                if (item.Tag != null)
                {
                    var stackPanel = item.Content as StackPanel;
                    // The label is expected as the second child of the item's StackPanel content.
                    // Items with fewer children or a non-TextBlock there are left unchanged.
                    if (stackPanel != null && stackPanel.Children.Count > 1)
                    {
                        var textBlock = stackPanel.Children[1] as TextBlock;
                        if (textBlock != null)
                        {
                            var pageTag = item.Tag.ToString();
                            switch (pageTag)
                            {
                                case "MainPage":
                                    textBlock.Text = isRussian ? "Главная" : "Home";
                                    break;
                                case "PuzzlesPage":
                                    textBlock.Text = isRussian ? "Головоломки" : "Puzzles";
                                    break;
                                case "GamesPage":
                                    textBlock.Text = isRussian ? "Игры" : "Games";
                                    break;
                                case "InternetPage":
                                    textBlock.Text = isRussian ? "Интернет" : "Internet";
                                    break;
                                case "OfficePage":
                                    textBlock.Text = isRussian ? "Офис" : "Office";
                                    break;
                                case "SocialPage":
                                    textBlock.Text = isRussian ? "Социальные сети" : "Social";
                                    break;
                                case "StoresPage":
                                    textBlock.Text = isRussian ? "Магазины" : "Stores";
                                    break;
                                case "AppsPage":
                                    textBlock.Text = isRussian ? "Приложения" : "Apps";
                                    break;
                                case "EmulatorsPage":
                                    textBlock.Text = isRussian ? "Эмуляторы" : "Emulators";
                                    break;
                                case "DependenciesPage":
                                    textBlock.Text = isRussian ? "Зависимости" : "Dependencies";
                                    break;
                                case "SettingsPage":
                                    textBlock.Text = isRussian ? "Настройки" : "Settings";
                                    break;
                                case "AccountPage":
                                    textBlock.Text = isRussian ? "Аккаунт" : "Account";
                                    break;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Overwrites the localized placeholder set by UpdateUIText with any caller-supplied text.
        /// </summary>
        public void UpdateSearchBoxPlaceholder(string text)
        {
            TopSearchBox.PlaceholderText = text;
        }

        private void SearchToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Скрываем обе кнопки
            SidebarToggleButton.Visibility = Visibility.Collapsed;
            // The search panel takes the place of both toggle buttons, so they are hidden while it
            // is shown.
            SearchToggleButton.Visibility = Visibility.Collapsed;
            
            // Показываем панель поиска
            SearchPanel.Visibility = Visibility.Visible;
            // Moves focus into the search box so typing can start right away.
            TopSearchBox.Focus(FocusState.Programmatic);
        }

        private void CloseSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the box as well as hiding it, so the search panel always reopens empty.
            SearchPanel.Visibility = Visibility.Collapsed;
            TopSearchBox.Text = string.Empty;
            
            // Показываем обе кнопки снова
            SidebarToggleButton.Visibility = Visibility.Visible;
            SearchToggleButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Does nothing while the effect is not built or has been disposed, so the timer cannot
        /// animate a released visual.
        /// </summary>
        private void GlassAnimationTimer_Tick(object sender, object e)
        {
            if (_glassEffectInitialized && _glassVisual != null)
            {
                StartGlassAnimation();
            }
        }

        /// <summary>
        /// The overlay animation's completion is where the sidebar is finally marked closed.
        /// </summary>
        private void OverlayAnimation_Completed(object sender, object e)
        {
            SidebarOverlay.Visibility = Visibility.Collapsed;
            _sidebarOpen = false;
        }

        /// <summary>
        /// Hides the panel once the slide-out finishes, so it stays visible for the whole
        /// animation.
        /// </summary>
        private void SidebarCloseAnimation_Completed(object sender, object e)
        {
            SidebarPanel.Visibility = Visibility.Collapsed;
        }
    }
}
