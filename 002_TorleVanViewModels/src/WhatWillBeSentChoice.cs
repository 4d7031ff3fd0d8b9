namespace TorleVan.ViewModels;

// The user's answer to the screen showing what will be sent: cancel, allow this once,
// or allow for the folder.
public enum WhatWillBeSentChoice
{
    /// <summary>
    /// Cancel is the zero value, so an unset choice reads as Cancel.
    /// </summary>
    Cancel,
    AllowOnce,
    AllowForFolder,
}
