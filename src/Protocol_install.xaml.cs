/*
 * Installs or uninstalls an app package for a file passed in by navigation, either a web URL or a
 * local StorageFile. OnNavigatedTo stores the source in downloadUrl or localFile and then checks
 * whether a matching package is already installed. That check sets _isAppInstalled, which decides
 * whether the one button installs or uninstalls. An install downloads a URL into the app's local
 * folder if needed, then hands the file to PackageManager with the options chosen in the combo
 * box. While either operation runs, _isOperationInProgress makes further clicks do nothing, and
 * the UI text is Russian for any "ru" language tag and English otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.System.Display;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace WinArchive
{
    public sealed partial class Protocol_install : Page
    {
        /// <summary>
        /// Source URL from the navigation string with any leading "url=" removed; set to null when
        /// a StorageFile is passed instead.
        /// </summary>
        private string downloadUrl;
        /// <summary>
        /// Local package file from navigation; when set, it wins over downloadUrl both for the name
        /// lookup and for installing.
        /// </summary>
        private StorageFile localFile;
        private DisplayRequest _displayRequest;
        /// <summary>
        /// File written into the app's local folder by the last download; this is what gets
        /// installed when the source is a URL.
        /// </summary>
        private StorageFile _downloadedFile;

        // Состояние установки приложения
        private bool _isAppInstalled = false;

        // Состояние операции установки/удаления
        private bool _isOperationInProgress = false;

        /// <summary>
        /// InitializeComponent must run first, because UpdateUIText reads and writes InstallButton
        /// and DeploymentModeComboBox.
        /// </summary>
        public Protocol_install()
        {
            this.InitializeComponent();
            _displayRequest = new DisplayRequest();

            // Обновляем тексты для текущего языка
            UpdateUIText();
        }

        // Метод для обновления текстов интерфейса в соответствии с языком
        private void UpdateUIText()
        {
            // Определяем язык системы
            string systemLanguage = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
            // With no app-level override, the first language in the user's preference list is
            // used.
            if (string.IsNullOrEmpty(systemLanguage))
            {
                systemLanguage = Windows.System.UserProfile.GlobalizationPreferences.Languages[0];
            }

            // Any tag starting with "ru", such as "ru-RU", selects Russian; every other tag gets
            // English.
            if (systemLanguage.StartsWith("ru"))
            {
                // Русский текст
                InstallButton.Content = _isAppInstalled ? "Удалить" : "Установить";

                // The guard keeps indexing items 0 to 2 from failing if the combo box has fewer
                // items; their order must match the indexes in GetDeploymentOptions.
                if (DeploymentModeComboBox.Items.Count >= 3)
                {
                    (DeploymentModeComboBox.Items[0] as ComboBoxItem).Content = "Режим разработки";
                    (DeploymentModeComboBox.Items[1] as ComboBoxItem).Content = "Принудительное закрытие приложения";
                    (DeploymentModeComboBox.Items[2] as ComboBoxItem).Content = "Нет";
                }
            }
            else
            {
                // Английский текст (по умолчанию)
                InstallButton.Content = _isAppInstalled ? "Uninstall" : "Install";

                // Same guard and item order as the Russian branch.
                if (DeploymentModeComboBox.Items.Count >= 3)
                {
                    (DeploymentModeComboBox.Items[0] as ComboBoxItem).Content = "Developer Mode";
                    (DeploymentModeComboBox.Items[1] as ComboBoxItem).Content = "Force Close App";
                    (DeploymentModeComboBox.Items[2] as ComboBoxItem).Content = "None";
                }
            }
        }

        /// <summary>
        /// The parameter decides the source, then the installed check runs so the button shows
        /// Install or Uninstall.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Получаем параметр навигации - может быть строка URL или StorageFile
            var parameter = e.Parameter;

            if (parameter is string urlOrPath)
            {
                // Если параметр - строка URL или пути, удаляем префикс url=
                downloadUrl = urlOrPath.StartsWith("url=") ? urlOrPath.Substring(4) : urlOrPath;
                // Splitting at the first '?' or '#' drops the query and fragment so GetFileName
                // sees only the path part.
                FileNameText.Text = Path.GetFileName(downloadUrl?.Split('?', '#')[0]);
                // Cleared so a file from an earlier navigation cannot override the new URL.
                localFile = null;
            }
            else if (parameter is StorageFile file)
            {
                // Если параметр - StorageFile, используем локальный файл
                localFile = file;
                FileNameText.Text = localFile.Name;
                // Cleared so CheckAppInstallationStatus and the install use the local file only.
                downloadUrl = null;
            }
            else
            {
                // Only the label changes here; the source fields are not touched in this branch.
                FileNameText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                    "Файл не указан" : "No file specified";
            }

            // Проверяем, установлено ли уже приложение
            await CheckAppInstallationStatus();
        }

        private async Task CheckAppInstallationStatus()
        {
            // Получаем пакет по имени файла
            var fileName = localFile?.Name ?? Path.GetFileName(downloadUrl?.Split('?', '#')[0]);
            // Only the last extension is removed, so "a.b.appx" becomes "a.b".
            var packageName = Path.GetFileNameWithoutExtension(fileName);

            // With no name to search for, the app is treated as not installed and the button
            // offers Install.
            if (string.IsNullOrEmpty(packageName))
            {
                _isAppInstalled = false;
            }
            else
            {
                // Ищем установленный пакет
                var packageManager = new PackageManager();
                // Enumerates installed packages through PackageManager; the first match in
                // enumeration order is used.
                var packages = packageManager.FindPackages();

                // Ищем по части имени
                var package = packages.FirstOrDefault(p => p.Id.Name == packageName ||
                                                          packageName.StartsWith(p.Id.Name + "_"));

                // This flag drives both the button text and the branch taken in
                // InstallButton_Click.
                _isAppInstalled = package != null;
            }

            // Обновляем текст кнопки
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                string systemLanguage = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
                if (string.IsNullOrEmpty(systemLanguage))
                {
                    systemLanguage = Windows.System.UserProfile.GlobalizationPreferences.Languages[0];
                }

                // Same language choice as UpdateUIText, applied to the button only.
                InstallButton.Content = systemLanguage.StartsWith("ru") ?
                    (_isAppInstalled ? "Удалить" : "Установить") :
                    (_isAppInstalled ? "Uninstall" : "Install");
            });
        }

        // Получение параметров развертывания по выбранному режиму
        private DeploymentOptions GetDeploymentOptions()
        {
            // SelectedIndex is -1 when nothing is selected, which falls through to default and
            // gives DeploymentOptions.None.
            switch (DeploymentModeComboBox.SelectedIndex)
            {
                case 0: // Developer Mode
                    return DeploymentOptions.DevelopmentMode;
                case 1: // Force Close App
                    return DeploymentOptions.ForceApplicationShutdown;
                case 2: // None
                default:
                    return DeploymentOptions.None;
            }
        }

        // Отображение диалогового окна с ошибкой
        private async Task ShowErrorDialog(string message)
        {
            // Only the title follows the language; the message text is passed in by the caller.
            string title = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                "Ошибка" : "Error";

            // ShowAsync is awaited, so the caller continues only after the dialog is closed.
            var dialog = new MessageDialog(message);
            dialog.Title = title;
            dialog.Commands.Add(new UICommand("OK"));
            await dialog.ShowAsync();
        }

        /// <summary>
        /// One button with three outcomes: ignore the click while busy, uninstall if installed, or
        /// otherwise download if needed and install.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Если операция уже выполняется, игнорируем нажатие
            if (_isOperationInProgress)
                return;

            // В зависимости от состояния кнопки выбираем действие
            if (_isAppInstalled)
            {
                // Удаляем приложение
                await UninstallApp();
                // UninstallApp sets and clears the busy flag itself.
                return;
            }

            // Runs before the busy flag is set, so a missing source only shows a dialog and leaves
            // the page state unchanged.
            if (localFile == null && string.IsNullOrEmpty(downloadUrl))
            {
                await ShowErrorDialog(Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                    "Файл для установки не найден." : "Installation file not found.");
                return;
            }

            // Устанавливаем флаг операции
            _isOperationInProgress = true;

            // Every failure below, including the thrown HTTP and empty-file errors, ends in the
            // catch and is shown in StatusText.
            try
            {
                // Hides the button and shows the progress panel with the bar reset to 0.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    InstallButton.Visibility = Visibility.Collapsed;
                    ProgressContainer.Visibility = Visibility.Visible;
                    StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                        "Подготовка..." : "Preparing...";
                    DownloadProgress.Value = 0;
                });

                StorageFile packageFile;

                // A local file is installed in place, with no copy or download.
                if (localFile != null)
                {
                    // Если есть локальный файл, устанавливаем напрямую
                    packageFile = localFile;

                    // Показываем статус "проверка файла"
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                            "Проверка файла..." : "Checking file...";
                    });
                }
                else
                {
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                            "Загрузка..." : "Downloading...";
                    });

                    // Получаем имя файла из URL
                    var fileName = Path.GetFileName(downloadUrl?.Split('?', '#')[0]);
                    // Значение по умолчанию на случай проблем с URL
                    if (string.IsNullOrEmpty(fileName))
                    {
                        fileName = "download.appx";
                    }

                    // Используем HttpClient для скачивания и отслеживания прогресса
                    using (var httpClient = new HttpClient())
                    {
                        // ResponseHeadersRead returns once the headers arrive, so the body is read
                        // in chunks below and progress can be reported.
                        var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);

                        // Any non-success status aborts before a file is created.
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new Exception(Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                                $"Ошибка при загрузке файла: {response.StatusCode}" :
                                $"File download error: {response.StatusCode}");
                        }

                        // A missing Content-Length becomes 0, and the bar then stays at 0 for the
                        // whole download.
                        var contentLength = response.Content.Headers.ContentLength ?? 0L;

                        // The body goes into a file of the same name in the app's local folder,
                        // and a file with that name is replaced.
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        {
                            // Получаем папку локального хранения
                            var localFolder = Windows.Storage.ApplicationData.Current.LocalFolder;

                            // Создаем файл в локальной папке (перезаписываем, если существует)
                            _downloadedFile = await localFolder.CreateFileAsync(fileName,
                                    Windows.Storage.CreationCollisionOption.ReplaceExisting);

                            // Открываем поток для записи
                            using (var fileStream = await _downloadedFile.OpenStreamForWriteAsync())
                            {
                                // The body is copied in 8192-byte chunks.
                                var buffer = new byte[8192];
                                int bytesRead;
                                var totalBytes = 0L;

                                // ReadAsync returns 0 at the end of the stream, which ends the
                                // loop.
                                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                                    totalBytes += bytesRead;

                                    // Обновляем прогресс
                                    if (contentLength > 0)
                                    {
                                        // Example: 4096 of 16384 bytes gives 0.25, shown as 25 on
                                        // the bar.
                                        double progress = (double)totalBytes / contentLength;
                                        await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                        {
                                            DownloadProgress.Value = progress * 100;
                                        });
                                    }
                                }

                                // Flushing before the stream is disposed and the size is read
                                // makes the size check see every byte written.
                                await fileStream.FlushAsync();
                            }
                        }
                    }

                    // Проверяем, что файл существует и не пустой
                    var fileInfo = await _downloadedFile.GetBasicPropertiesAsync();
                    // A zero-byte result counts as a failed download.
                    if (fileInfo.Size <= 0)
                    {
                        throw new Exception(Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                            "Загруженный файл пуст или поврежден." : "The downloaded file is empty or corrupted.");
                    }

                    packageFile = _downloadedFile;

                    // Показываем статус "проверка файла"
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                            "Проверка файла..." : "Checking file...";
                    });
                }

                // Ждем 2 секунды перед установкой (чтобы пользователь увидел проверку)
                await Task.Delay(2000);

                // Shown after a fixed two-second pause that follows the "Checking file..." status.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                        "Установка..." : "Installing...";
                });

                // The combo box selection is read here, so changes made during the download still
                // apply.
                var packageManager = new PackageManager();
                var deploymentOptions = GetDeploymentOptions();

                // The file's path is passed as a file Uri, with no dependency packages.
                var result = await packageManager.AddPackageAsync(
                    new Uri(packageFile.Path), null, deploymentOptions);

                // Success is judged only by an empty ErrorText; the flag then turns the next click
                // into an uninstall.
                if (string.IsNullOrEmpty(result.ErrorText))
                {
                    // Обновляем состояние
                    _isAppInstalled = true;

                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                            "Установка завершена!" : "Installation completed!";
                        InstallButton.Content = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                            "Удалить" : "Uninstall";
                    });
                }
                else
                {
                    StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                        $"Установка не удалась: {result.ErrorText}" :
                        $"Installation failed: {result.ErrorText}";
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to a localized "Error:" prefix.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                        $"Ошибка: {ex.Message}" : $"Error: {ex.Message}";
                });
            }
            finally
            {
                // Сбрасываем флаг операции
                _isOperationInProgress = false;

                // Гарантируем, что кнопка снова видна, даже если была ошибка
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    // Runs after success, failure or exception, so the button always comes back
                    // and the progress panel is hidden.
                    InstallButton.Visibility = Visibility.Visible;
                    ProgressContainer.Visibility = Visibility.Collapsed;
                });
            }
        }

        /// <summary>
        /// Finds the package with the same name rule as CheckAppInstallationStatus and removes it
        /// by full name. Failures are shown in a dialog, not in StatusText.
        /// </summary>
        private async Task UninstallApp()
        {
            // Set before any work, so clicks during the lookup and removal are ignored too.
            _isOperationInProgress = true;

            try
            {
                // Получаем информацию о пакете
                var fileName = localFile?.Name ?? Path.GetFileName(downloadUrl?.Split('?', '#')[0]);
                // The name must be derived the same way as in CheckAppInstallationStatus, or the
                // package found there may not be found here.
                var packageName = Path.GetFileNameWithoutExtension(fileName);

                // Ищем установленный пакет
                var packageManager = new PackageManager();
                var packages = packageManager.FindPackages();

                // Ищем по части имени, так как может быть content_package_1.3
                var package = packages.FirstOrDefault(p => p.Id.Name == packageName ||
                                                          packageName.StartsWith(p.Id.Name + "_"));

                // The progress panel is shown only once a package is found; a failed lookup just
                // shows a dialog.
                if (package != null)
                {
                    // Показываем индикатор операции
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        InstallButton.Visibility = Visibility.Collapsed;
                        ProgressContainer.Visibility = Visibility.Visible;
                        StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                            "Удаление приложения..." : "Uninstalling application...";
                    });

                    // Удаляем пакет и ждем завершения операции
                    var result = await packageManager.RemovePackageAsync(package.Id.FullName);

                    // On success the flag and button switch back, so the next click installs
                    // again.
                    if (string.IsNullOrEmpty(result.ErrorText))
                    {
                        // Обновляем состояние
                        _isAppInstalled = false;

                        await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                        {
                            StatusText.Text = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                                "Приложение успешно удалено!" : "Application successfully uninstalled!";
                            InstallButton.Content = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                                "Установить" : "Install";
                        });
                    }
                    else
                    {
                        // Если есть текст ошибки, показываем его
                        await ShowErrorDialog(result.ErrorText);
                    }
                }
                else
                {
                    // Shown when the package was removed outside this page after the status check.
                    await ShowErrorDialog(Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                        "Не удалось найти установленное приложение для удаления." :
                        "Could not find the installed application to uninstall.");
                }
            }
            catch (Exception ex)
            {
                // Lookup and removal exceptions are shown with a localized prefix.
                await ShowErrorDialog(Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("ru") ?
                    $"Ошибка при удалении: {ex.Message}" : $"Error during uninstallation: {ex.Message}");
            }
            finally
            {
                // Cleared in finally so a failed uninstall does not leave the button ignoring
                // clicks.
                _isOperationInProgress = false;

                // Скрываем панель прогресса
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    InstallButton.Visibility = Visibility.Visible;
                    ProgressContainer.Visibility = Visibility.Collapsed;
                });
            }
        }
    }
}
