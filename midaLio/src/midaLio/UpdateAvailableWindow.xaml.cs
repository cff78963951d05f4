using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace midaLio;

/// <summary>
/// Defines a dialog to ask the user about downloading a new update
/// </summary>
public sealed partial class UpdateAvailableWindow : Window, IUpdateAvailable
{
    /// <summary>The latest item we can download</summary>
    private readonly AppCastItem _currentItem;

    /// <summary>Set to true after the user makes a decision</summary>
    private bool _respondedToUpdate = false;

    /// <summary>Set to true once the window is closing</summary>
    private bool _isClosing = false;

    /// <summary>Did the user install this update or ask to be reminded later</summary>
    private UpdateAvailableResult _userResult;

    /// <summary>The update summary text</summary>
    private readonly string _updateSummary;

    /// <summary>The title for the release notes/summary section</summary>
    private readonly string _summaryTitle;

    /// <summary>The combined release notes</summary>
    private readonly string _allReleaseNotes;

    /// <summary>Whether there are any release notes to show</summary>
    private readonly bool _hasReleaseNotes;

    public UpdateAvailableWindow(List<AppCastItem> items, string currentVersion, string appTitle, bool allItemsDisplayAsHTML)
    {
        InitializeComponent();

        _currentItem = items.First();
        Title = appTitle + StringDecoder.Decode("irZkPhu9pQ==");
        _updateSummary = StringDecoder.Decode("/IZmKROmrqA=") + _currentItem.Version + StringDecoder.Decode("") + currentVersion + StringDecoder.Decode("hA==");
        _summaryTitle = allItemsDisplayAsHTML ? StringDecoder.Decode("441nLhulrA==") : StringDecoder.Decode("7oxjNBamoeQ=");
        _allReleaseNotes = GetAllReleaseNotesHTML(items);
        _hasReleaseNotes = !string.IsNullOrWhiteSpace(GetReleaseNotes());

        DataContext = this;
        ReleaseNotesViewer.Document = MarkdownRenderer.RenderMarkdownToFlowDocument(GetReleaseNotes());
    }

    /// <summary>Called when the user makes a decision</summary>
    public event UserRespondedToUpdate? UserResponded;

    /// <summary>
    /// Gets the result of the user interacting with the dialog
    /// </summary>
    public UpdateAvailableResult Result => _userResult;

    /// <summary>Stores the user's decision</summary>
    private void SetUserResult(UpdateAvailableResult result) => _userResult = result;

    /// <summary>
    /// Gets the app cast item
    /// </summary>
    public AppCastItem CurrentItem => _currentItem;

    /// <summary>
    /// Update summary in string, in format of [number] version available, [number] currently installed
    /// </summary>
    public string Summary => _updateSummary;

    /// <summary>
    /// Title of the release notes/summary section
    /// </summary>
    public string ActionText => _summaryTitle;

    /// <summary>
    /// Gets the combined release notes of all items
    /// </summary>
    public string GetReleaseNotes() => _allReleaseNotes;

    /// <summary>Whether there are any release notes to show</summary>
    public bool HasReleaseNotes => _hasReleaseNotes;

    /// <summary>
    /// Shows the dialog
    /// </summary>
    void IUpdateAvailable.Show()
    {
        ShowDialog();
    }

    /// <summary>
    /// Close the dialog
    /// </summary>
    void IUpdateAvailable.Close()
    {
        if (!_isClosing)
        {
            Close();
        }
    }

    /// <summary>
    /// Removes the release notes group box
    /// </summary>
    public void HideReleaseNotes()
    {
        ReleaseNotesBorder.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Hides the remind me later button -- must be called before update available window is shown
    /// to take effect
    /// </summary>
    public void HideRemindMeLaterButton()
    {
        RemindMeLaterButton.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Hide the skip button -- must be called before update available window is shown
    /// to take effect
    /// </summary>
    public void HideSkipButton()
    {
        // no-op. Skips don't exist in this UI
    }

    /// <summary>
    /// Brings this window to the front
    /// </summary>
    public void BringToFront()
    {
        Activate();
        Topmost = true; // important
        Topmost = false; // important
    }

    /// <summary>Joins the non-empty release notes of all items into one string</summary>
    private static string GetAllReleaseNotesHTML(IEnumerable<AppCastItem> items)
    {
        IEnumerable<string> items2 = items.Select(item => item.Description).Where(s => !string.IsNullOrWhiteSpace(s));
        return string.Join(StringDecoder.Decode("oOk="), items2).Trim();
    }

    /// <summary>
    /// The user wants to install this version
    /// </summary>
    private void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        UserRespondedToDialog(UpdateAvailableResult.InstallUpdate, closeWindow: true);
    }

    /// <summary>
    /// We should remind the user at a later time
    /// </summary>
    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        UserRespondedToDialog(UpdateAvailableResult.RemindMeLater, closeWindow: true);
    }

    /// <summary>
    /// In case the user tries to close it
    /// </summary>
    /// <param name="e">Event args</param>
    protected override void OnClosing(CancelEventArgs e)
    {
        _isClosing = true; // don't want to call Close twice
        UserRespondedToDialog(UpdateAvailableResult.None, false);
        base.OnClosing(e);
    }

    /// <summary>
    /// Shared code for updates
    /// </summary>
    /// <param name="result">The result of the user's decision</param>
    /// <param name="closeWindow">True to close the window, false otherwise</param>
    private void UserRespondedToDialog(UpdateAvailableResult result, bool closeWindow)
    {
        if (_respondedToUpdate)
        {
            return;
        }

        _respondedToUpdate = true;
        SetUserResult(result);
        UserResponded?.Invoke(this, new UpdateResponseEventArgs(result, _currentItem));
        if (closeWindow && !_isClosing)
        {
            Close();
        }
    }
}
