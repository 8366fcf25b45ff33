/*
 * Base class for menu-driven page view models. It sizes the caption and button bars by device
 * idiom and leaves the body height to each subclass. Every subclass also gets a MenuCommand that
 * refreshes the home menu and then opens the flyout. A static dictionary shared by all subclasses
 * maps a view model to its ContentPage, and the finalizer drops that instance's entry.
 */
#region Using Directives
 
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using GalaSoft.MvvmLight;
using DaltaNor.Views;
 
#endregion
 
namespace DaltaNor.ViewModels
{
    public abstract class BaseMenuPageViewModel:ViewModelBase
    {
        #region Variables

        /// <summary>
        /// Shared across every subclass because it is static; keyed by the view model instance.
        /// </summary>
        public static Dictionary<BaseMenuPageViewModel, ContentPage> PageLocatorDictionary = new Dictionary<BaseMenuPageViewModel, ContentPage>();
        #endregion

        #region Constructors
 
        public BaseMenuPageViewModel()
        {
            // Every subclass gets the same command, bound to the static Menu handler.
            MenuCommand = new Command(Menu);
        }
 
        ~BaseMenuPageViewModel()
        {
            if (PageLocatorDictionary.ContainsKey(this))
                PageLocatorDictionary.Remove(this);
        }
        #endregion

        #region Properties
 
        public GridLength CaptionBarHeight
        {
            get
            {
                // Star units are proportions of the grid, so 0.075 on a phone against 0.06
                // elsewhere gives the bar a relatively taller share on phones.
                if (Device.Idiom == TargetIdiom.Phone)
                {
                    return new GridLength(0.075, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(0.06, GridUnitType.Star);
                }
            }
        }  
 
        public GridLength ButtonBarHeight
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                {
                    return new GridLength(0.075, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(.06, GridUnitType.Star);
                }
            }
        }
 
        public abstract GridLength MainBodyHeight { get; }
        #endregion

        #region  Commands
 
        public ICommand MenuCommand { get; private set; }
        #endregion

        #region  Methods
 
        /// <summary>
        /// Active, Inactive and Refresh are empty hooks; subclasses override only the ones they
        /// need.
        /// </summary>
        public virtual void Active()
        {
        }
        
        public virtual void Inactive()
        {
        }
        
        public virtual void Refresh()
        {
        }
        
        private static void Menu(object obj)
        {
            // Update runs before the flyout opens so the menu icons match the current page and
            // modem type when it appears.
            HomeMenuViewModel.Instance.Update();
            HomePage.Instance.IsPresented = true;
        }
        #endregion
    }
}
