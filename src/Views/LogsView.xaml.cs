/*
 * Shows the application log file, whose path comes from LogService, in a text box and offers
 * refresh, clear and export actions. Each action works directly on the file at that path. Loading
 * reads the whole file, clearing empties it after a Yes/No confirmation, and exporting copies it
 * to a place the user picks. Each handler catches exceptions and shows them in a message box
 * instead of letting them propagate.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using QUADETRA.Services;

namespace QUADETRA.Views
{
    public partial class LogsView : UserControl
    {
        /// <summary>
        /// Read once when the view is created, so every action in this view uses the same path.
        /// </summary>
        private readonly string logFile = LogService.LogFilePath;

        public LogsView()
        {
            InitializeComponent();

            LoadLogs();
        }

        private void LoadLogs()
        {
            try
            {
                // Creates the log folder up front so a missing directory does not cause a failure.
                // If the path had no directory part, this call would throw and land in the catch
                // below.
                Directory.CreateDirectory(
                    Path.GetDirectoryName(logFile)!);

                if (!File.Exists(logFile))
                {
                    txtLogs.Text =
                        "No log file found.";

                    return;
                }

                // Reads the whole file into memory at once, so a large log is loaded in full.
                txtLogs.Text =
                    File.ReadAllText(logFile);

                // Putting the caret at the end and scrolling there shows the last lines of the
                // file first.
                txtLogs.CaretIndex =
                    txtLogs.Text.Length;

                txtLogs.ScrollToEnd();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnRefreshLogs_Click(
            object sender,
            RoutedEventArgs e)
        {
            LoadLogs();
        }

        private void btnClearLogs_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                MessageBoxResult result =
                    MessageBox.Show(
                        "Are you sure you want to clear all application logs?",
                        "Confirmation",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                // Only an explicit Yes goes on, and any other result leaves the file untouched.
                if (result !=
                    MessageBoxResult.Yes)
                {
                    return;
                }

                Directory.CreateDirectory(
                    Path.GetDirectoryName(logFile)!);

                // Writes empty text instead of deleting the file, so the file still exists and the
                // next load shows an empty box rather than the not-found message.
                File.WriteAllText(
                    logFile,
                    string.Empty);

                LoadLogs();

                MessageBox.Show(
                    "Application logs cleared successfully.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnExportLogs_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                if (!File.Exists(logFile))
                {
                    MessageBox.Show(
                        "No log file is available to export.",
                        "Information",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // The suggested name carries local time down to the second, so exports made in
                // different seconds get different default names.
                SaveFileDialog dialog =
                    new()
                    {
                        Title =
                            "Export Application Logs",

                        Filter =
                            "Text Files (*.txt)|*.txt",

                        FileName =
                            $"ApplicationLogs_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                    };

                // ShowDialog returns a nullable bool, and comparing to true treats cancel and null
                // alike as no export.
                if (dialog.ShowDialog() == true)
                {
                    // With overwrite enabled, an existing target picked in the dialog is replaced
                    // instead of causing an exception.
                    File.Copy(
                        logFile,
                        dialog.FileName,
                        overwrite: true);

                    MessageBox.Show(
                        "Logs exported successfully.",
                        "Export Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Export Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
