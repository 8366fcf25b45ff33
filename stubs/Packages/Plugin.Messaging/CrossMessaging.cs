// Stand-in for the Plugin.Messaging package: CrossMessaging.Current.EmailMessenger. No mail
// leaves here: every mail it is asked to send is recorded in Sent.

using System.Collections.Generic;

namespace Plugin.Messaging
{
    public class CrossMessaging
    {
        public static CrossMessaging Current { get; } = new CrossMessaging();

        public EmailMessenger EmailMessenger { get; } = new EmailMessenger();
    }

    public class EmailMessenger
    {
        public List<EmailMessage> Sent { get; } = new List<EmailMessage>();

        // Set false to play a device with no mail app.
        public bool CanSendEmail { get; set; } = true;

        public void SendEmail(string to, string subject, string message)
        {
            SendEmail(new EmailMessageBuilder().To(to).Subject(subject).Body(message).Build());
        }

        public void SendEmail(EmailMessage email)
        {
            lock (Sent)
            {
                Sent.Add(email);
            }
        }
    }
}
