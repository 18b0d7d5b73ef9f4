/*
 * Code-behind for the backup-job editor dialog, whose bound BackupJobEditModel holds all job
 * state. Each handler first takes that model from DataContext and does nothing if it is missing.
 * The destination buttons open a nested modal OffsiteDestinationEditWindow and change the job only
 * when that dialog returns true. Save runs checks in order, warns on the first that fails, and
 * closes with true only if all pass.
 */
using System;
using Avalonia.Interactivity;
using PostgresBackup.Core.Models;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

/// <summary>Backup-job editor.</summary>
public partial class BackupJobEditWindow : DialogWindow
{
	public BackupJobEditWindow()
	{
		InitializeComponent();
	}

	/// <summary>Creates a new offsite destination from the edit dialog, without leaving it.</summary>
	private void NewDestination_Click(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not BackupJobEditModel job)
		{
			return;
		}

		// A new destination has no existing record and no jobs using it yet.
		var destination = new OffsiteDestinationEditModel(null, []);
		if (Modal.Show(new OffsiteDestinationEditWindow { DataContext = destination }, this) is true)
		{
			job.AddDestination(destination.Build());
		}
	}

	/// <summary>Edits or deletes the selected destination — jobs using it follow.</summary>
	private void EditDestination_Click(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not BackupJobEditModel job || job.SelectedDestination is not { } destination)
		{
			return;
		}

		// Hands the editor the jobs that already use this destination.
		var editor = new OffsiteDestinationEditModel(destination, job.JobsUsing(destination.Id));
		var window = new OffsiteDestinationEditWindow { DataContext = editor };
		if (Modal.Show(window, this) is not true)
		{
			return;
		}

		// Deleted is read only after the dialog confirmed; otherwise the edited copy replaces the
		// old one.
		if (window.Deleted)
		{
			job.DeleteDestination(destination);
		}
		else
		{
			job.UpdateDestination(editor.Build());
		}
	}

	/// <summary>Tests the offsite destination with this job's folder.</summary>
	private async void TestOffsite_Click(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not BackupJobEditModel job)
		{
			return;
		}

		await job.TestOffsiteAsync();
	}

	/// <summary>Opens the folder picker.</summary>
	private void BrowseFolder_Click(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not BackupJobEditModel job)
		{
			return;
		}

		// A blank or whitespace folder starts the picker in Documents instead.
		var current = string.IsNullOrWhiteSpace(job.BackupFolder)
			? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
			: job.BackupFolder;
		var picked = Mvvm.UiServices.Dialogs.PickFolder("Choose a folder for backups", current);
		// Null means the picker was cancelled, so the old folder is kept.
		if (picked is not null)
		{
			job.BackupFolder = picked;
		}
	}

	private void SaveButton_Click(object? sender, RoutedEventArgs e)
	{
		if (DataContext is BackupJobEditModel job)
		{
			if (job.Database.Selected is null)
			{
				MessageBoxWindow.Show("Please choose a server and the database to back up.", "Missing database", DialogIcon.Warning, this);
				return;
			}

			if (string.IsNullOrWhiteSpace(job.Name))
			{
				// A blank name is filled in rather than rejected, e.g. database "sales" gives
				// "Backup sales"; this happens before the folder check, so it sticks even if a
				// later check fails.
				job.Name = "Backup " + job.Database.DatabaseName;
			}

			if (string.IsNullOrWhiteSpace(job.BackupFolder))
			{
				MessageBoxWindow.Show("Please choose a backup folder.", "Missing folder", DialogIcon.Warning, this);
				return;
			}

			// Interval matters only without a fixed time; 0 or negative is refused.
			if (!job.UseFixedTime && job.IntervalHours <= 0)
			{
				MessageBoxWindow.Show("Please enter how many hours apart backups should run (more than 0).", "Invalid interval", DialogIcon.Warning, this);
				return;
			}

			// Backing up more often than once a day is a paid feature: enter the code and save again.
			if (job.NeedsLicense)
			{
				job.RequestUnlock?.Invoke("Backing up more often than once a day (hourly, or every few hours) is part of the paid version. Enter your license code to save this schedule, or choose a daily schedule instead.");
				// RequestUnlock may be unset; license state is re-read either way, and the save
				// stops if it is still required.
				job.RefreshLicense();
				if (job.NeedsLicense)
				{
					return;
				}
			}

			// A non-null message means the offsite setup is not usable.
			if (job.OffsiteProblem() is { } problem)
			{
				MessageBoxWindow.Show(problem, "Offsite copies", DialogIcon.Warning, this);
				return;
			}

			CloseDialog(true);
		}
	}

	private void CancelButton_Click(object? sender, RoutedEventArgs e)
	{
		CloseDialog(false);
	}
}
