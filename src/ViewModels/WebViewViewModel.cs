/*
 * Shows a web page or a PDF whose address, title and options are held in static fields that the
 * caller sets before navigating here. Active raises change notifications so that bindings read
 * those values each time the page is shown. When bPDF is true, the email button is enabled and the
 * file at Uri can be sent as a PDF attachment. Back returns to the menu page stored in ReturnTo.
 */
using DaltaNor.Style;
using DaltaNor.Views;
using GalaSoft.MvvmLight;
using Plugin.Messaging;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class WebViewViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// These are static, so all instances share them, and the next assignment replaces them for
        /// the next display.
        /// </summary>
        public static string Title;
        public static string Uri;
        public static HomePage.MenuPages ReturnTo;
        public static bool bPDF;
        public static string sShortFilename;
        public static string EmailSubject;

        public WebViewViewModel()
        {

            BackCommand = new Command(Back);
            PDFEmailCommand = new Command(Email);

        }

        public override GridLength MainBodyHeight    // all page body content
        {
            get { return new GridLength(0.88, GridUnitType.Star); }
        }


        public UrlWebViewSource Address
        {
            get
            {
                var source = new UrlWebViewSource
                {
                    Url = Uri
                };

                return source;
            }
        }

        /// <summary>
        /// Returned as a string for a binding: "1" for a PDF and "2" otherwise.
        /// </summary>
        public string RowSpanSize
        {
            get { return (bPDF) ? "1" : "2"; }
        }

        public bool ButtonEnabled   // enable/disable button property
        {
            get { return bPDF; }
        }

        public Color ButtonTextColor    // button text color (dependent on whether it's enabled or not)
        {
            get { return ButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText; }
        }

        public ICommand BackCommand { get; private set; }

        public ICommand PDFEmailCommand { get; private set; }


        /// <summary>
        /// Without these notifications, a reused view model would keep showing the previous address
        /// and button state.
        /// </summary>
        public override void Active()
        {
            RaisePropertyChanged(() => Address);
            RaisePropertyChanged(() => ButtonEnabled);
            RaisePropertyChanged(() => RowSpanSize);
            RaisePropertyChanged(() => ButtonTextColor);
        }

        private void Back()
        {
            HomePage.Instance.SetDetailPage(ReturnTo);
        }

        private void Email()
        {
            // If the device cannot send mail, the command does nothing.
            if (CrossMessaging.Current.EmailMessenger.CanSendEmail)
            {
                var email = new EmailMessageBuilder()
                   .To("")
                   .Subject(EmailSubject)
                   .Body("PDF File Attached")
                   .WithAttachment(Uri, "application/pdf")
                    .Build();

                var emailMessenger = CrossMessaging.Current.EmailMessenger;
                emailMessenger.SendEmail(email);
            }
        }
    }
}
