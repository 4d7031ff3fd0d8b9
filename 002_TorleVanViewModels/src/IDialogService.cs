/*
 * Defines the dialogs and windows a view model can request through an interface. The void members
 * only start something. The Task members can be awaited: ConfirmAsync yields a bool,
 * PickApplicationAsync and MapNetworkDriveAsync yield a nullable string, and others take a view
 * model as their parameter.
 */
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

public interface IDialogService
{
    void ShowProperties(PropertiesViewModel properties);
    Task<string?> PickApplicationAsync();
    Task<bool> ConfirmAsync(Confirmation confirmation);
    Task ChooseApplicationAsync(ChooseApplicationViewModel chooser);
    Task RenameItemsAsync(RenameItemsViewModel rename);
    Task AskNameConflictAsync(NameConflictViewModel question);
    Task ConnectToServerAsync(ConnectToServerViewModel connect);
    Task AskWhatWillBeSentAsync(WhatWillBeSentViewModel screen);
    Task<string?> MapNetworkDriveAsync();
    Task<bool> DisconnectNetworkDriveAsync();
    void OpenWindow(string folder);
    void OpenWindow(MainViewModel tab);
    void ShowFullDiskAccess();
    void ShowWelcome(MainViewModel tab);
    void ShowAbout();
    void ShowSettings();
    /// <summary>
    /// found defaults to null, so callers may open the updates view without an UpdateInfo.
    /// </summary>
    void ShowUpdates(UpdateInfo? found = null);
    void ShowReportProblem(string? errorDetails = null);
    void ShowFileOperation(FileOperationViewModel operation);
    void ShowNotice(Notice notice);
}
