// The host program: it plays the phone, starts the app and prints the page that opened.
using System;
using DaltaNor;
using DaltaNor.Views;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            Platform.Init();
            var app = new App();
            Console.WriteLine("Opened: " + HomePage.Instance.SelectedPage);
        }
    }
}
