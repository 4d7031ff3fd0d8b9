using System;

namespace TorleVan.Core.Models;

/// <summary>what the update check learned about the latest release</summary>
public sealed record UpdateInfo(Version Version, Uri ReleaseNotes, Uri Download, Version? MinimumVersion = null, DateOnly? RequiredBy = null);
