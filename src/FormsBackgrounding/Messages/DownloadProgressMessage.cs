namespace FormsBackgrounding.Messages
{
    /// <summary>
    /// Message for signify the download progress.
    /// </summary>
    public class DownloadProgressMessage
    {
        /// <summary>
        /// Progress value sent with the message; the scale is the sender's.
        /// </summary>
        public double Percentage { get; set; }

    }
}
