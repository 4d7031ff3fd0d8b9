using System;
using System.Globalization;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

/// <summary>
/// Whether a release found at the update address is worth offering: newer than what is running.
/// </summary>
public partial class UpdateState : ObservableObject
{
    private readonly TimeProvider clock;

    public UpdateState (Version current, TimeProvider clock)
    {
        this.clock = clock;
        // Stored normalized so every comparison uses three components; 1.2 becomes 1.2.0.
        CurrentVersion = Normalize(current);
    }

    /// <summary>The running version, in its first three components.</summary>
    public Version CurrentVersion { get; }

    /// <summary>The latest release found at the update address.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvailable), nameof(IsRequired), nameof(IsOverdue), nameof(OverdueText))]
    public partial UpdateInfo? Latest { get; set; }

    /// <summary>Whether <see cref="Latest"/> is newer than what is running.</summary>
    public bool IsAvailable => IsNewer(Latest);

    /// <summary>Whether <see cref="Latest"/> is one the running version may no longer pass by.</summary>
    public bool IsRequired => IsRequiredBy(Latest);

    /// <summary>Whether <see cref="Latest"/> has demanded it for a date already gone by.</summary>
    public bool IsOverdue => IsOverdueBy(Latest);

    /// <summary>
    /// What the user is told when the update is overdue: the running version, the date its
    /// support ended, and the release to update to. Empty when the update is not overdue.
    /// </summary>
    public string OverdueText
    {
        get
        {
            // RequiredBy is read with "!" below only because IsOverdue being true means it was
            // compared as a date.
            if (Latest is null || !IsOverdue)
                return "";

            return $"TorleVan {Text(CurrentVersion)} is no longer supported since "
                + $"{DateText(Latest.RequiredBy!.Value)}. Please update to {Text(Latest.Version)}.";
        }
    }

    /// <summary>
    /// Whether <paramref name="update"/> is newer than what is running, comparing the first
    /// three components of each version.
    /// </summary>
    public bool IsNewer (UpdateInfo? update) => update is not null
                                                && Normalize(update.Version) > CurrentVersion;

    /// <summary>
    /// Whether <paramref name="update"/> is newer in its major or minor number rather than only
    /// in its build.
    /// </summary>
    public bool IsNewRelease (UpdateInfo? update)
    {
        // 1.3.0 over 1.2.5 is a new release; 1.2.6 over 1.2.5 is newer but not new.
        return IsNewer(update) && Series(update!.Version) > Series(CurrentVersion);
    }

    internal static Version Series (Version version) => new(version.Major, version.Minor);

    /// <summary>
    /// Whether <paramref name="update"/> is one the running version may no longer pass by: it
    /// is newer than this and this is below what it names. Compares the three numbers, as
    /// <see cref="IsNewer"/> does.
    /// </summary>
    public bool IsRequiredBy (UpdateInfo? update)
    {
        var required = update?.MinimumVersion;

        // A minimum is never required unless the release itself is newer, so a stale minimum from
        // an older release cannot demand an update.
        return required is not null && IsNewer(update) && CurrentVersion < Normalize(required);
    }

    /// <summary>
    /// Whether <paramref name="update"/> is required and its <see cref="UpdateInfo.RequiredBy"/>
    /// date has passed, today being in the local time zone.
    /// </summary>
    public bool IsOverdueBy (UpdateInfo? update)
    {
        // The required date itself still counts as supported; the update is overdue from the next
        // day on.
        return IsRequiredBy(update) && Today > update!.RequiredBy;
    }

    /// <summary>Today in the local time zone.</summary>
    public DateOnly Today => DateOnly.FromDateTime(clock.GetLocalNow().DateTime);

    /// <summary>The current moment in UTC.</summary>
    public DateTimeOffset Now => clock.GetUtcNow();

    /// <summary>
    /// The version in its first three components, a missing build counting as zero, so it
    /// compares with one the release page names in three.
    /// </summary>
    internal static Version Normalize (Version version)
    {
        // Version.Build is -1 when absent, hence the Max: 2.1 becomes 2.1.0 and compares equal to
        // 2.1.0, while the revision is dropped.
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }

    /// <summary>A version in its three components.</summary>
    internal static string Text (Version version) => Normalize(version).ToString(3);

    /// <summary>A date as day, full month, year.</summary>
    internal static string DateText (DateOnly date) => date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
}
