namespace FormsBackgrounding.Messages
{
    /// <summary>
    /// Message for signify download has been finished.
    /// </summary>
    public class DownloadFinishedMessage
    {
    }
}
