namespace TorleVan.Desktop.Platform.MacOS;

using System;

/// <summary>
///     The app's feedback routes, run by the Help menu items.
/// </summary>
public sealed record AppHelp(Action ReportProblem, Action SendFeedback, Action EmailFeedback);
