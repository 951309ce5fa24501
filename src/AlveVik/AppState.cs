using AlveVik.State;

namespace AlveVik
{
    public static class AppState
    {
        // Filled by the page through the playbackState host object; the system media controls read it.
        public static PlaybackState playbackState = new PlaybackState();
    }
}
