using System.Windows;

namespace PelneTor.Discover.Helpers
{
    /// <summary>
    /// A helper class that allows the binding of itself to a collection that is outside of a certain DataContext.<br />
    /// <para />
    /// For example, if you need to reference a parent windows dependency/property, place this BindingProxy as a Resource of that window, then bind it to your elements <see cref="FrameworkElement.DataContext" />.<br />
    /// The BindingProxy dependency/property can then be accessed via itself.
    /// It can also be referenced in bindings by using the following path:<br />
    /// <c>BindingPath="Data.[*Dependency/Property path*]"</c><br />
    /// or<br />
    /// <c>{Binding Path=Data.[*Dependency/Property path*], Source={StaticResource BindingProxy}}</c><br />
    /// An example of this would be a DataGridColumn:<br />
    /// <c>Header="{Binding Data.[GridColumnLabel], Source={StaticResource BindingProxy}}"</c>
    /// </summary>
    public class BindingProxy : FrameworkElement
    {
        public BindingProxy()
        {
            // Collapsed so that, if the proxy ever sits in a visual tree rather than a resource
            // dictionary, it takes no layout space and draws nothing.
            Visibility = Visibility.Collapsed;
        }

        #region DependencyProperties

        /// <summary>
        /// A DependencyProperty that allows the binding of itself to objects within and outside of its Resource scope.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy));

        /// <summary>
        /// A DependencyProperty that allows the binding of itself to objects within and outside of its Resource scope.
        /// </summary>
        public object Data
        {
            // Goes through the dependency property so bindings on Data get change notifications;
            // no default is registered, so Data starts as null.
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        #endregion DependencyProperties
    }
}
