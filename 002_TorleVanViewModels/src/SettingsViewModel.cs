/*
 * Backs a settings screen. It builds one account view model per provider in the connections, and
 * re-announces the session-only key flag when any account's busy or listing state changes. It
 * keeps AllowedFolders in step with the folder permissions each time they raise Changed.
 * Confirmations from accounts go through Ask to the host's Confirm hook. Dispose detaches the
 * permissions handler and disposes each account.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels
{
    public sealed class SettingsViewModel : ObservableObject, IDisposable
    {
        public ObservableCollection<AllowedFolderViewModel> AllowedFolders { get; } = new();
        private readonly AiConnections _connections;
        private readonly AiFolderPermissions _permissions;
        /// <summary>
        /// With no permissions given, AllowedFolders stays empty and nothing is subscribed.
        /// </summary>
        public SettingsViewModel(AiConnections connections, Action<string> openLink, AiFolderPermissions permissions = null)
        {
            _connections = connections;
            _permissions = permissions;
            if (permissions != null)
            {
                permissions.Changed += OnPermissionsChanged;
                ShowAllowedFolders();
            }
            Accounts = connections.Providers
                .Select(p => new AiAccountViewModel(connections, p.Kind, openLink, Ask)).ToList();
            foreach (var account in Accounts)
                account.PropertyChanged += (_, e) =>
                {
                    // KeysLastForSessionOnly is computed from _connections and has no change event
                    // of its own, so bindings are told to re-read it here.
                    if (e.PropertyName is nameof(AiAccountViewModel.IsBusy) or nameof(AiAccountViewModel.IsListing))
                        OnPropertyChanged(nameof(KeysLastForSessionOnly));
                };
        }

        /// <summary>Asks the host (which can show dialogs) for an answer; a headless host says no.</summary>
        public Func<Confirmation, Task<bool>> Confirm { get; set; }
        private Task<bool> Ask(Confirmation confirmation) => Confirm?.Invoke(confirmation) ?? Task.FromResult(false);

        public AiAccountViewModel FirstNotConnected => Accounts.FirstOrDefault(a => !a.IsConnected);
        public IReadOnlyList<AiAccountViewModel> Accounts { get; }

        /// <summary>
        /// True only when it is known that keys are not saved; false when they are or when
        /// that is not yet known.
        /// </summary>
        public bool KeysLastForSessionOnly => _connections.KeysPersist == false;

        public bool HasAllowedFolders => AllowedFolders.Count > 0;

        void OnPermissionsChanged(object sender, EventArgs e) => ShowAllowedFolders();

        void ShowAllowedFolders()
        {
            // Rows are shown in the reverse of the permissions' order.
            var folders = _permissions.Folders.Reverse().ToList();
            // Stale rows are removed first, walking backwards so removals don't shift indices
            // still to be visited.
            for (int i = AllowedFolders.Count - 1; i >= 0; i--)
                if (!folders.Contains(AllowedFolders[i].Folder))
                    AllowedFolders.RemoveAt(i);
            for (int i = 0; i < folders.Count; i++)
            {
                // Existing rows are moved rather than recreated. For example, with folders [A,B,C]
                // and rows [B,C]: at i=0 no row for A exists, so a new one is inserted, giving
                // [A,B,C], and i=1 and i=2 already match.
                if (i >= AllowedFolders.Count || AllowedFolders[i].Folder != folders[i])
                {
                    var existing = AllowedFolders.Skip(i).FirstOrDefault(f => f.Folder == folders[i]);
                    if (existing != null)
                        AllowedFolders.Remove(existing);
                    AllowedFolders.Insert(i, existing ?? new AllowedFolderViewModel(folders[i], _permissions));
                }
            }
            // Raised on every refresh, even when the count is unchanged.
            OnPropertyChanged(nameof(HasAllowedFolders));
        }

        public void Dispose()
        {
            if (_permissions != null)
                _permissions.Changed -= OnPermissionsChanged;
            foreach (var account in Accounts) account.Dispose();
        }
    }
}
