/*
 * Downloads the release feed text asynchronously and turns it into Manifest entries for
 * subscribers. GetFeed starts the download, and the completion handler either parses the result
 * and raises FeedDownloaded or stores the failure in Error. No event fires on failure, so callers
 * have to check Error themselves.
 */
using System;
using System.Net;

namespace Gaea.Formats
{
    public class Updates
    {
        #region Properties

        /// <summary>
        /// Holds the last download failure; a later successful download does not reset it.
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// Address of the release feed, set by the GAEA_UPDATE_FEED environment variable.
        /// </summary>
        public static string FeedAddress => Environment.GetEnvironmentVariable("GAEA_UPDATE_FEED") ?? "https://updates.example/feed.json";

        #endregion Properties

        #region Methods

        public void GetFeed()
        {
            WebClient client = new WebClient();

            client.DownloadStringCompleted += Client_DownloadStringCompleted;
            client.DownloadStringAsync(new Uri(FeedAddress));

            client.Dispose();
        }

        private void Client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error is null)
            {
                RaiseFeedDownloaded(Manifest.ArrayFromJson(e.Result));
            }
            else
            {
                Error = e.Error;
            }
        }

        #endregion Methods


        #region Events

        public delegate void FeedDownloadedHandler(Manifest[] feed);
        public event FeedDownloadedHandler FeedDownloaded;


        protected virtual void RaiseFeedDownloaded(Manifest[] feed)
        {
            FeedDownloaded?.Invoke(feed);
        }



        #endregion Events
    }
}
