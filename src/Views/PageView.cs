using Rg.Plugins.Popup.Animations;
using Xamarin.Forms;

namespace DaltaNor.Views
{
    /// <summary>
    /// The slide animation a page's XAML names; only the value is kept
    /// </summary>
    public static class PageView
    {
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.CreateAttached("Animation", typeof(MoveAnimation), typeof(PageView), null);

        public static MoveAnimation GetAnimation(BindableObject view)
        {
            return (MoveAnimation)view.GetValue(AnimationProperty);
        }

        public static void SetAnimation(BindableObject view, MoveAnimation value)
        {
            view.SetValue(AnimationProperty, value);
        }
    }
}
