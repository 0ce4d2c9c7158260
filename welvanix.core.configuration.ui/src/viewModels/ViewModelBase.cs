/*
 * Base for view models built as dependency objects, so their properties bind and notify through
 * the WPF property system. IsLoading routes its coerce and change callbacks to virtual methods,
 * letting derived view models adjust the value or react to changes.
 */
using System.Windows;

namespace welvanix.core.configuration.ui.viewModels
{
    public abstract class ViewModelBase : DependencyObject
    {
        #region Properties

        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register("IsLoading", typeof(bool), typeof(ViewModelBase),
                new PropertyMetadata(false, 
                    (d, e) => ((ViewModelBase)d).OnIsLoadingChanged((bool)e.OldValue, (bool)e.NewValue),
                    (d, basevalue) => ((ViewModelBase)d).OnIsLoadingCoerce((bool)basevalue)));

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        protected virtual bool OnIsLoadingCoerce(bool basevalue) => basevalue;

        protected virtual void OnIsLoadingChanged(bool oldValue, bool newValue)
        {

        }
#endregion
    }
}
