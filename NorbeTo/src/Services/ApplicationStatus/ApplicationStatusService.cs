/*
 * Drives a shared status view model from realtime connection messages, with an override that
 * callers can set and clear. Status messages arrive through the weak-reference messenger, are
 * queued onto the UI dispatcher, and are shown only while no override is active. Clear drops the
 * override and shows the last known connection status again; Connected hides the status.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Realtime;
using NorbeTo.Core.Realtime.Messages;
using NorbeTo.UserControls.ApplicationStatus;
using NorbeTo.Views.Windows;
using System;
using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Services.ApplicationStatus
{
    public sealed class ApplicationStatusService : IDisposable
    {
        public ApplicationStatusViewModel State { get; } = new();

        /// <summary>
        /// Starts as Connected so nothing is shown until a message reports another status.
        /// </summary>
        private RealtimeConnectionStatus _connectionStatus = RealtimeConnectionStatus.Connected;
        private bool _hasOverride;
        private bool _disposed;

        public ApplicationStatusService()
        {
            WeakReferenceMessenger.Default.Register<ConnectionStatusChangedMessage>(this, (_, message) =>
            {
                // BeginInvoke queues the update on the UI thread without blocking the sender; the
                // disposed check covers updates queued before Dispose ran.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (_disposed)
                    {
                        return;
                    }

                    // The status is stored even while an override is active, so Clear can show the
                    // latest value.
                    _connectionStatus = message.Value;

                    if (!_hasOverride)
                    {
                        ShowConnectionStatus();
                    }
                });
            });
        }

        public void Show(string title, string message, SymbolRegular icon = SymbolRegular.Info16)
        {
            _hasOverride = true;
            State.Show(title, message, icon);
        }

        public void Clear()
        {
            _hasOverride = false;
            ShowConnectionStatus();
        }

        private void ShowConnectionStatus()
        {
            if (_connectionStatus == RealtimeConnectionStatus.Connected)
            {
                State.IsVisible = false;
                return;
            }

            // Any status other than Connecting or Reconnecting gets the general failure message.
            string message = _connectionStatus switch
            {
                RealtimeConnectionStatus.Connecting => "Connecting to the server",
                RealtimeConnectionStatus.Reconnecting => "Trying to reconnect...",
                _ => "Could not establish realtime connection to the server",
            };

            State.Show("Connection Lost", message, SymbolRegular.CloudLink20);
        }

        public void Dispose()
        {
            _disposed = true;
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }
    }
}
