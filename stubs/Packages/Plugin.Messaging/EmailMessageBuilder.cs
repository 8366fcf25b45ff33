// Stand-in for the Plugin.Messaging package: EmailMessageBuilder and the mail it builds.

using System.Collections.Generic;

namespace Plugin.Messaging
{
    public class EmailMessage
    {
        public List<string> To { get; } = new List<string>();

        public string Subject { get; set; }

        public string Message { get; set; }

        // Paths of the files attached.
        public List<string> Attachments { get; } = new List<string>();
    }

    public class EmailMessageBuilder
    {
        private readonly EmailMessage _email = new EmailMessage();

        public EmailMessageBuilder To(string to)
        {
            if (!string.IsNullOrEmpty(to))
                _email.To.Add(to);
            return this;
        }

        public EmailMessageBuilder Subject(string subject)
        {
            _email.Subject = subject;
            return this;
        }

        public EmailMessageBuilder Body(string body)
        {
            _email.Message = body;
            return this;
        }

        /// <summary>
        /// The content type is ignored in this stub and only the path is kept, whereas
        /// Plugin.Messaging records the content type with each attachment.
        /// </summary>
        public EmailMessageBuilder WithAttachment(string filePath, string contentType)
        {
            _email.Attachments.Add(filePath);
            return this;
        }

        public EmailMessage Build()
        {
            return _email;
        }
    }
}
