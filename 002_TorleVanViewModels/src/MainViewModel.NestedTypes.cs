using System.Runtime.Versioning;
using TorleVan.Core;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TorleVan.ViewModels;

public partial class MainViewModel
{
      // A folder watch that took at least this long to set up may have missed changes made meanwhile,
      // so the folder's changes are applied once more as soon as the watch is in place
      internal static readonly TimeSpan WatchCatchUpAfter = TimeSpan.FromMilliseconds(50);

      internal static readonly TimeSpan DropWait = TimeSpan.FromMilliseconds(250);

      internal static readonly TimeSpan RestoreWait = TimeSpan.FromMilliseconds(250);

      private static readonly TimeSpan RestoreWaitPerTab = TimeSpan.FromMilliseconds(20);

      /// <summary>
      /// Static with a single slot, so at most one tag write runs at a time across every
      /// MainViewModel in the process.
      /// </summary>
      private static readonly SemaphoreSlim TagWrites = new(1, 1);

      /// <param name="OriginalPath">Where the item was</param>
      /// <param name="AsidePath">Where it is while set aside</param>
      private sealed record SetAsideItem(string OriginalPath, string AsidePath);

    /// <summary>The operation stopped partway: <see cref="Done"/> completed, <see cref="Left"/> did not.</summary>
    /// <param name="done">What completed</param>
    /// <param name="doneTrashed">The items the completed part put in the trash</param>
    /// <param name="left">What did not complete</param>
    /// <param name="leftTrashed">The trashed items of the part that did not complete</param>
    /// <param name="inner">The failure that stopped it, whose message this carries</param>
    private sealed class PartlyDoneException(UndoStep? done, IReadOnlyList<TrashedItem> doneTrashed, UndoStep? left, IReadOnlyList<TrashedItem> leftTrashed, Exception inner) : System.IO.IOException(
      inner.Message, inner)
    {
        /// <summary>Everything before <see cref="Left"/> completed.</summary>
        public UndoStep? Done { get; } = done;

        /// <summary>
        /// Kept apart from LeftTrashed so each part can be undone or recovered with only its own
        /// trashed items.
        /// </summary>
        public IReadOnlyList<TrashedItem> DoneTrashed { get; } = doneTrashed;

        public UndoStep? Left { get; } = left;

        /// <summary>
        /// Belongs with Left the way DoneTrashed belongs with Done.
        /// </summary>
        public IReadOnlyList<TrashedItem> LeftTrashed { get; } = leftTrashed;

        /// <summary>
        /// The constructor never sets this, so it keeps its default unless an object initializer
        /// gives it a value.
        /// </summary>
        public UndoStep? Above { get; init; }
    }
}
