/*
 * Holds the current playback state and tells subscribers when it changes. Each setter stores its
 * input and then raises its matching event with an EventArgs holding the new value. Now-playing
 * and playback-time data arrive as JSON text and are kept as dynamic Json.NET objects.
 * GetNowPlaying turns the stored item back into JSON. Library and favourite flags arrive as
 * numeric strings and are parsed to ints.
 */
using System;
using System.Runtime.InteropServices;

namespace AlveVik.State
{
    /// <summary>
    /// AutoDual with ComVisible exposes the public members to COM clients through a generated dual
    /// interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class PlaybackState
    {
        public String State { get; set; }

        public int ShuffleMode { get; set; }

        public int RepeatMode { get; set; }
        
        public int LibraryStatus { get; set; }
        
        public int FavoriteStatus { get; set; }

        /// <summary>
        /// These are public delegate fields, not event declarations, so any holder can assign or
        /// invoke them. Each one is raised with a null-conditional Invoke, so nothing happens when
        /// there are no subscribers.
        /// </summary>
        public EventHandler PlaybackStateChanged;

        public EventHandler NowPlayingItemChanged;

        public EventHandler ShuffleModeChanged;

        public EventHandler nowPlayingStatusDidChange;

        public EventHandler RepeatModeChanged;
        
        public EventHandler playbackTimeDidChange;

        public dynamic? NowPlaying;

        public dynamic? playbackTime;

        public void SetPlaybackState(String state)
        {
            State = state;
            // The value is stored before the event is raised, so a handler that reads State sees
            // the new value.
            PlaybackStateChanged?.Invoke(this, new PlaybackStateEventArgs(state));
        }
        
        public void SetPlaybackTime(String _time)
        {
            // With no target type, the JSON is parsed into a Json.NET token that is used through
            // dynamic. Malformed JSON throws here, before the event is raised.
            playbackTime = Newtonsoft.Json.JsonConvert.DeserializeObject(_time);
            playbackTimeDidChange?.Invoke(this, new PlaybackTimeChangedEventArgs(playbackTime));
        }

        public void SetShuffleMode(int state)
        {
            ShuffleMode = state;
            // The shuffle and repeat events reuse PlaybackStateEventArgs, so the mode is passed as
            // text; for example, 2 becomes "2".
            ShuffleModeChanged?.Invoke(this, new PlaybackStateEventArgs(state.ToString()));
        }

        public void SetRepeatMode(int state)
        {
            RepeatMode = state;
            RepeatModeChanged?.Invoke(this, new PlaybackStateEventArgs(state.ToString()));
        }
        
        public void SetItemStatus(string inLibrary, string inFavorites)
        {
            // int.Parse throws on text that is not a number. If only the second parse fails,
            // LibraryStatus has already been updated, FavoriteStatus keeps its old value, and no
            // event is raised. The event args carry the original strings.
            LibraryStatus = int.Parse(inLibrary);
            FavoriteStatus = int.Parse(inFavorites);
            nowPlayingStatusDidChange?.Invoke(this, new LibraryStatusChangedArgs(inLibrary, inFavorites));
        }

        public void SetNowPlaying(String _item)
        {
            NowPlaying = Newtonsoft.Json.JsonConvert.DeserializeObject(_item);
            NowPlayingItemChanged?.Invoke(this, new NowPlayingItemChangedEventArgs(NowPlaying));
        }

        public String GetNowPlaying()
        {
            // If NowPlaying is null, this returns the text "null".
            return Newtonsoft.Json.JsonConvert.SerializeObject(NowPlaying);
        }
    }

    public class PlaybackStateEventArgs : EventArgs
    {
        public PlaybackStateEventArgs(String state)
        {
            State = state;
        }

        public String State { get; }
    }

    public class CurrentTimeState
    {
        public double Position { get; set; }
       
        public double Time { get; set; }
    }
    
    public class PlaybackTimeChangedEventArgs : EventArgs
    {
        public PlaybackTimeChangedEventArgs(dynamic time)
        { 
            Time = time;
        }
    
        public dynamic Time { get; }
    }

    public class LibraryStatusChangedArgs : EventArgs
    {
        public LibraryStatusChangedArgs(string inLibrary, string inFavorites)
        {
            this.inLibrary = inLibrary;
            this.inFavorites = inFavorites;
        }

        public string inLibrary { get; set; }

        public string inFavorites { get; set; }
    }

    public class NowPlayingItem
    {
        public String Title { get; set; }
        
        public String Artist { get; set; }
        
        public String Album  { get; set; }

        public String Artwork { get; set; }
        
        public String Duration { get; set; }

        public String Position { get; set; }
        public string InLibrary { get; set; }
        public string InFavorites { get; set; }
    }
    
    public class NowPlayingItemChangedEventArgs : EventArgs
    {
        public NowPlayingItemChangedEventArgs(dynamic item)
        { 
            Item = item;
        }
    
        public dynamic Item { get; }
    }
}
