/*
 * Menu data gathered from ShellFlow by Read, which overwrites every field except RoomsRefreshing
 * and returns the same instance, so it can be passed straight into Bind.
 */
using Perimeter.Client.Hud;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// Menu data that is not AppState itself: status feed, room list, preferences,
    /// update state, server and this client's build.
    /// </summary>
    public sealed class ShellData
    {
        private const string MainnetEndpoint = "wss://mainnet.example";

        public RoomListing[] Rooms;
        public bool RoomsFailed;
        public bool RoomsRefreshing;
        public ShellFeed Feed;
        public bool FeedFailed;
        /// <summary>
        /// Defaults keep Prefs and Update non-null before the first Read.
        /// </summary>
        public Preferences Prefs = new Preferences();
        public UpdateView Update = new UpdateView();
        public int Build;
        public string OtherServer = "";
        public string Endpoint = "";

        public ShellData Read(ShellFlow flow)
        {
            Rooms = flow.Rooms;
            RoomsFailed = flow.RoomsFailed;
            Feed = flow.Feed;
            FeedFailed = flow.FeedFailed;
            Prefs = flow.Prefs;
            Endpoint = flow.Endpoint;
            Update = flow.Updater.View;
            Build = ClientUpdater.Running.Build;
            // OtherServer stays empty on the constant endpoint or a null endpoint, and otherwise
            // holds the endpoint string.
            OtherServer = flow.Endpoint == MainnetEndpoint ? "" : flow.Endpoint ?? "";
            return this;
        }
    }
}
