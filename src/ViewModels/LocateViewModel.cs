/*
 * Holds the Locate page's state: device and current coordinates, heading and a distance string,
 * all plain settable properties, plus constants for a distance calculation. Back and Exit both
 * return to the ConfigDetail page. While the page is active, the app's BackPressed message does
 * the same.
 */
using System;
using System.Windows.Input;
using DaltaNor.Style;
using GalaSoft.MvvmLight;
using Xamarin.Forms;
using System.Linq.Expressions;
using DaltaNor.Views;
using DaltaNor.TextResources;
using Acr.UserDialogs;


//This view model is for the Locate view

namespace DaltaNor.ViewModels
{
    public class LocateViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Set by the constructor to the most recently created instance.
        /// </summary>
        public static LocateViewModel Instance;
        int idistance;
        public string Distance { get; set; } = string.Empty;

        /// <summary>
        /// Equatorial Earth radius in kilometres.
        /// </summary>
        private double _eQuatorialEarthRadius = 6378.137;
        /// <summary>
        /// Multiplying degrees by this gives radians, e.g. 180 * _d2r = π.
        /// </summary>
        private double _d2r = (Math.PI / 180);

        public LocateViewModel()
        {
            Instance = this;

            BackCommand = new Command(Back);
            ExitCommand = new Command(Exit);
        }
        bool bFlash = true;
        public double dDeviceLatitude { get; set; }

        public double dDeviceLongitude { get; set; }

        public double dLatitude { get; set; }

        public double dLongitude { get; set; }

        public double dHeading { get; set; }

        public override GridLength MainBodyHeight
        {
            get { return new GridLength(0.73, GridUnitType.Star); }
        }

        #region commands

        public ICommand BackCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        #endregion

        #region private methods

        /// <summary>
        /// The subscription exists only between Active and Inactive, so BackPressed reaches this
        /// page only while it is shown.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", sender => Back());
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        private void Back()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.ConfigDetail);
        }

        private void Exit()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.ConfigDetail);
        }
      
        #endregion
    }
}
