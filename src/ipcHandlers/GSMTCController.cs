/*
 * COM-visible bridge between the playback state the page reports and Windows' system media
 * transport controls: state and now-playing changes update the controls, and a button pressed on
 * them runs the matching player command in the page.
 */
using System;
using System.Runtime.InteropServices;
using AlveVik;
using AlveVik.State;
using Newtonsoft.Json.Linq;
using Windows.Media;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace ipcHandlers
{
    /// <summary>
    /// Each instance owns its own MediaPlayer and subscribes to the shared AppState.playbackState,
    /// so its controls follow every later state and item the page reports.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class GSMTCController
    {
        // The player is never given media: it only owns the system controls.
        private readonly MediaPlayer _player = new MediaPlayer();
        private readonly SystemMediaTransportControls _controls;

        public GSMTCController()
        {
            // With the command manager off, the player does not act on button presses itself, so
            // ButtonPressed on the transport controls is left to this class.
            _player.CommandManager.IsEnabled = false;
            _controls = _player.SystemMediaTransportControls;
            // Only play, pause, next and previous are enabled, the same four buttons that
            // Controls_ButtonPressed maps to commands.
            _controls.IsEnabled = true;
            _controls.IsPlayEnabled = true;
            _controls.IsPauseEnabled = true;
            _controls.IsNextEnabled = true;
            _controls.IsPreviousEnabled = true;
            _controls.ButtonPressed += Controls_ButtonPressed;

            AppState.playbackState.PlaybackStateChanged += PlaybackStateChanged;
            AppState.playbackState.NowPlayingItemChanged += NowPlayingItemChanged;
        }

        private void PlaybackStateChanged(object sender, EventArgs e)
        {
            // The state string is matched exactly. Any other value, including a different case,
            // leaves the last status in place.
            switch (((PlaybackStateEventArgs)e).State)
            {
                case "playing":
                    _controls.PlaybackStatus = MediaPlaybackStatus.Playing;
                    break;
                case "paused":
                    _controls.PlaybackStatus = MediaPlaybackStatus.Paused;
                    break;
                case "stopped":
                    _controls.PlaybackStatus = MediaPlaybackStatus.Stopped;
                    break;
            }
        }

        private void NowPlayingItemChanged(object sender, EventArgs e)
        {
            // The item arrives as JSON. A missing token, or one that converts to null, leaves the
            // display as it was.
            JToken raw = ((NowPlayingItemChangedEventArgs)e).Item;
            var item = raw?.ToObject<NowPlayingItem>();
            if (item == null)
            {
                return;
            }

            var updater = _controls.DisplayUpdater;
            updater.Type = MediaPlaybackType.Music;
            // A missing field becomes an empty string, so no title, artist or album from the
            // previous item is left showing.
            updater.MusicProperties.Title = item.Title ?? "";
            updater.MusicProperties.Artist = item.Artist ?? "";
            updater.MusicProperties.AlbumTitle = item.Album ?? "";
            updater.Thumbnail = string.IsNullOrEmpty(item.Artwork) ? null : RandomAccessStreamReference.CreateFromUri(new Uri(item.Artwork));
            // Update pushes all the properties set above to the system controls in one step.
            updater.Update();
        }

        private void Controls_ButtonPressed(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args)
        {
            // For example, Next gives "skipToNextItem()", which runs in the page as
            // MusicKit.getInstance().skipToNextItem(). Any other button, such as Stop, maps to
            // null and is ignored.
            string command = args.Button switch
            {
                SystemMediaTransportControlsButton.Play => "play()",
                SystemMediaTransportControlsButton.Pause => "pause()",
                SystemMediaTransportControlsButton.Next => "skipToNextItem()",
                SystemMediaTransportControlsButton.Previous => "skipToPreviousItem()",
                _ => null
            };
            if (command == null)
            {
                return;
            }

            // The controls raise this on a background thread; the web view is used on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Invoke blocks the controls' thread only until the script call has started. The
                // script's task is discarded, not awaited.
                _ = CoreWV.ExecuteScriptAsync("MusicKit.getInstance()." + command);
            });
        }
    }
}
