/*
 * Shows one calibrator's four fields and offers three ways out: back to the calibrator list, use
 * it as the current calibrator, or edit it. Use stores a one-line summary in app settings and
 * moves to the CalCheckDefine page. Edit hands the fields to the edit view model, marks the record
 * as existing and snapshots it. While the page is active, a MessagingCenter subscription sends the
 * back button to Return.
 */
namespace DaltaNor.ViewModels
{
    using Acr.Settings;
    using DaltaNor.Views;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Ioc;
    using System.Windows.Input;
    using Xamarin.Forms;

    public class CalCheckCalibratorDetailViewModel : BaseMenuPageViewModel
    {
        public CalCheckCalibratorDetailViewModel()
        {
            Instance = this;
            BackCommand = new Command(Return);
            UseCommand = new Command(UseIt);
            EditCommand = new Command(EditIt);
        }

        public override GridLength MainBodyHeight => new GridLength(0.8, GridUnitType.Star);

        public GridLength Width1 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);

        public GridLength Width2 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.30, GridUnitType.Star) : new GridLength(0.27, GridUnitType.Star);

        public GridLength Width3 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);

        public GridLength Width4 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.58, GridUnitType.Star) : new GridLength(0.649, GridUnitType.Star);

        public GridLength Width5 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);

        public GridLength Width6 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);

        public ICommand BackCommand { get; private set; }

        public ICommand UseCommand { get; private set; }

        public ICommand EditCommand { get; private set; }

        /// <summary>
        /// The constructor sets it; the edit view model's SaveIt writes saved values back through
        /// it.
        /// </summary>
        public static CalCheckCalibratorDetailViewModel Instance;

        /// <summary>
        /// These raise no change event when set, so callers such as the edit view model's SaveIt
        /// raise one for each.
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNum { get; set; } = string.Empty;
        public string ExpDate { get; set; } = string.Empty;

        public override void Active()
        {
            MessagingCenter.Subscribe<App>(
               this,
                "BackPressed",
                sender => Return(),
                null);
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// Leaves for the calibrator list and changes nothing.
        /// </summary>
        private void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibrator);
        }

        private void UseIt()
        {
            // Example: Manufacturer A, Model B, SerialNum 7 and ExpDate D give "A B, SN: 7, Cal
            // Due: D". This string replaces any earlier CurrentCalibrator setting.
            string strCalData = Manufacturer + " " + Model + ", SN: " + SerialNum + ", Cal Due: " + ExpDate;
            Settings.Current.Set<string>("CurrentCalibrator", strCalData);

            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckDefine);
        }

        private void EditIt()
        {
            // The page is switched first and the values copied after. bNewCalibrator and
            // InitValues come last, so the snapshot holds these values and a later save rewrites
            // the matching line instead of appending.
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibratorDetailEdit);
            CalCheckCalibratorDetailEditViewModel.Instance.Manufacturer = Manufacturer;
            CalCheckCalibratorDetailEditViewModel.Instance.Model = Model;
            CalCheckCalibratorDetailEditViewModel.Instance.SerialNum = SerialNum;
            CalCheckCalibratorDetailEditViewModel.Instance.ExpDate = ExpDate;
            CalCheckCalibratorDetailEditViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailEditViewModel.Instance.Manufacturer);
            CalCheckCalibratorDetailEditViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailEditViewModel.Instance.Model);
            CalCheckCalibratorDetailEditViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailEditViewModel.Instance.SerialNum);
            CalCheckCalibratorDetailEditViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailEditViewModel.Instance.ExpDate);
            CalCheckCalibratorDetailEditViewModel.Instance.bNewCalibrator = false;
            CalCheckCalibratorDetailEditViewModel.Instance.InitValues();
        }
    }
}
