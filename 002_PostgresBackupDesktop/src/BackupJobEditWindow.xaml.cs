using System.Windows;
using Microsoft.Win32;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class BackupJobEditWindow : Window
{
    public BackupJobEditWindow()
    {
        InitializeComponent();

        // Fill the secret boxes once, after DataContext is in place. WPF's PasswordBox
        // Password property has no {Binding Password}, so the secrets never move
        // through XAML data binding — present them here and read them back at Save.
        Loaded += (_, _) =>
        {
            // Loaded fires after the caller has set DataContext, unlike the constructor, so the
            // model is visible here.
            if (DataContext is not BackupJobEditModel model)
                return;

            S3SecretBox.Password = model.S3SecretAccessKey;
            SftpPasswordBox.Password = model.SftpPassword;
            SftpPassphraseBox.Password = model.SftpPrivateKeyPassphrase;
        };
    }

    /// <summary>
    /// Copies the three password boxes into the model; used both before a connection test and at
    /// Save.
    /// </summary>
    private void ReadSecrets(BackupJobEditModel model)
    {
        model.S3SecretAccessKey = S3SecretBox.Password;
        model.SftpPassword = SftpPasswordBox.Password;
        model.SftpPrivateKeyPassphrase = SftpPassphraseBox.Password;
    }

    private void BrowseSftpKey_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BackupJobEditModel model)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Choose the private key for the SFTP server",
            Filter = "All files (*.*)|*.*|PuTTY keys (*.ppk)|*.ppk",
        };

        if (dialog.ShowDialog() == true)
        {
            model.SftpPrivateKeyPath = dialog.FileName;
        }
    }

    private void BrowseOffsiteFolder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BackupJobEditModel model)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder for offsite copies",
            InitialDirectory = string.IsNullOrWhiteSpace(model.OffsiteFolder)
                ? string.Empty
                : model.OffsiteFolder,
        };

        if (dialog.ShowDialog() == true)
        {
            model.OffsiteFolder = dialog.FolderName;
        }
    }

    private async void TestOffsite_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BackupJobEditModel model)
            return;

        // Secrets are read from the password boxes only at Save; a connection test
        // has to see them too, or the first test after typing credentials would
        // always fail with the stored (empty) secret.
        ReadSecrets(model);
        await model.TestOffsiteAsync();
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BackupJobEditModel model)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder for backups",
            InitialDirectory = string.IsNullOrWhiteSpace(model.BackupFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : model.BackupFolder,
        };

        if (dialog.ShowDialog() == true)
        {
            model.BackupFolder = dialog.FolderName;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is BackupJobEditModel model)
        {
            // Checked before the name default below, which reads the database name.
            if (model.Database.Selected == null)
            {
                MessageBox.Show("Please choose a server and the database to back up.", "Missing database",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(model.Name))
            {
                model.Name = "Backup " + model.Database.DatabaseName;
            }

            if (string.IsNullOrWhiteSpace(model.BackupFolder))
            {
                MessageBox.Show("Please choose a backup folder.", "Missing folder",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A fixed-time schedule ignores IntervalHours, so only interval schedules need a
            // positive value.
            if (!model.UseFixedTime && model.IntervalHours <= 0)
            {
                MessageBox.Show("Please enter how many hours apart backups should run (more than 0).",
                    "Invalid interval", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Sub-daily schedules (hourly, every few hours) are a paid-app feature.
            // Ordinary daily and weekly schedules save without it. The re-check after
            // the unlock request lets someone unlock and save in one go.
            if (model.NeedsLicense)
            {
                // RequestUnlock may be null; then RefreshLicense leaves NeedsLicense as it was and
                // Save stops.
                model.RequestUnlock?.Invoke(
                    "Backing up more often than once a day (hourly, or every few hours) is part of the paid version. Enter your license code to save this schedule, or choose a daily schedule instead.");
                model.RefreshLicense();

                if (model.NeedsLicense)
                {
                    return;
                }
            }

            // Secrets are read before OffsiteProblem so its checks see what was just typed, not
            // the stored values.
            ReadSecrets(model);

            var offsiteProblem = model.OffsiteProblem();
            if (offsiteProblem != null)
            {
                MessageBox.Show(offsiteProblem, "Offsite copies",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting DialogResult on a modal window already closes it; Close keeps the path the
            // same for a modeless window.
            DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
