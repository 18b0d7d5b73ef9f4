/*
 * Lets the user edit one offsite destination in a dialog. Each handler reads the window's
 * DataContext as the edit model: the browse buttons write picked paths into it, Test runs its
 * check, and Save closes the dialog only once the model reports no problem. Delete is refused
 * while jobs still use the destination, needs confirmation, and sets Deleted. Save and Delete both
 * close with true, so callers read Deleted to tell them apart.
 */
using Avalonia.Interactivity;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class OffsiteDestinationEditWindow : DialogWindow
{
    public OffsiteDestinationEditWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// True when the user deleted the destination.
    /// </summary>
    public bool Deleted { get; private set; }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // Each handler does nothing when the DataContext is not the edit model.
        if (DataContext is not OffsiteDestinationEditModel model)
            return;

        var folder = UiServices.Dialogs.PickFolder(
            "Choose a folder for offsite copies",
            string.IsNullOrWhiteSpace(model.Folder) ? null : model.Folder);

        // A null result means the picker was cancelled, so the existing folder is kept.
        if (folder is not null)
            model.Folder = folder;
    }

    private void BrowseSftpKey_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OffsiteDestinationEditModel model)
            return;

        // All files comes first, so .ppk keys must be chosen deliberately; no starting location is
        // given.
        var file = UiServices.Dialogs.PickFile("Choose the private key for the SFTP server",
            [
                new FileFilter("All files (*.*)", "*.*"),
                new FileFilter("PuTTY keys (*.ppk)", "*.ppk")
            ], null);

        if (file is not null)
            model.SftpPrivateKeyPath = file;
    }

    private async void Test_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OffsiteDestinationEditModel model)
            return;

        // Testing only calls the model and leaves the window open.
        await model.TestAsync();
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OffsiteDestinationEditModel model)
            return;

        // A non-null message blocks saving and is shown as a warning.
        var problem = model.Problem();
        if (problem is not null)
        {
            MessageBoxWindow.Show(problem, "Offsite destination",
                icon: DialogIcon.Warning, owner: this);
            return;
        }

        CloseDialog(true);
    }

    private void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OffsiteDestinationEditModel model)
            return;

        // With two jobs listed in UsedBy, the message shows two bullet lines.
        if (model.UsedBy.Count > 0)
        {
            MessageBoxWindow.Show(
                "Other backup jobs still copy to this destination:\n• " + string.Join("\n• ", model.UsedBy) +
                "\n\nChoose another destination for them (or turn their offsite copies off) first.",
                "Delete destination", icon: DialogIcon.Information, owner: this);
            return;
        }

        if (!MessageBoxWindow.Confirm(
                $"Delete the destination '{model.Name}'? Copies already made there stay where they are; PostgresBackup just stops copying to it.",
                "Delete destination", DialogIcon.Question, true, owner: this))
        {
            return;
        }

        // Set before closing so the caller sees it once the dialog returns.
        Deleted = true;
        CloseDialog(true);
    }

    /// <summary>
    /// Cancel closes with false and leaves Deleted false.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => CloseDialog(false);
}
