/*
 * Adds a Visible dependency property to a grid column definition and hides the column by coercing
 * Width and MinWidth to zero. Changing Visible re-runs both coercions. Coercion leaves the
 * assigned base values stored, so setting Visible back to true restores the column's previous
 * width. For this type, Width defaults to one star.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evvarix.Helpers
{
    public class ColumnDefinitionExtended : ColumnDefinition
    {
        #region Public statics

        // https://stackoverflow.com/questions/21899848/binding-visibility-to-columndefinition
        public static DependencyProperty VisibleProperty;

        public bool Visible
        {
            get { return (bool)this.GetValue(VisibleProperty); }
            set { this.SetValue(VisibleProperty, value); }
        }

        #endregion Public statics

        #region Constructor

        static ColumnDefinitionExtended()
        {
            // The default is true, so a column stays visible until Visible is set to false; every
            // change runs OnVisibleChanged.
            VisibleProperty =
                DependencyProperty.Register("Visible",
                    typeof(bool),
                    typeof(ColumnDefinitionExtended),
                    new PropertyMetadata(true, OnVisibleChanged));

            // Overriding metadata only for this type attaches the coerce callbacks without
            // affecting ordinary ColumnDefinition instances.
            ColumnDefinition.WidthProperty.OverrideMetadata(
                typeof(ColumnDefinitionExtended),
                new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), null, CoerceWidth));

            ColumnDefinition.MinWidthProperty.OverrideMetadata(
                typeof(ColumnDefinitionExtended),
                new FrameworkPropertyMetadata(0.0, null, CoerceMinWidth));
        }

        #endregion Constructor

        #region Public methods

        public static void SetVisible(DependencyObject obj, bool nVisible)
        {
            obj.SetValue(VisibleProperty, nVisible);
        }

        public static bool GetVisible(DependencyObject obj)
        {
            return (bool)obj.GetValue(VisibleProperty);
        }

        #endregion Public methods

        #region Private methods

        private static void OnVisibleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // forces reevaluation of the Width and MinWidth coercion values
            obj.CoerceValue(ColumnDefinition.WidthProperty);
            obj.CoerceValue(ColumnDefinition.MinWidthProperty);
        }

        private static object CoerceWidth(DependencyObject obj, object nValue)
        {
            // The cast holds because this callback is registered only through this type's
            // metadata; a hidden column reports a width of 0 pixels, while the assigned width
            // stays as the base value.
            if (((ColumnDefinitionExtended)obj).Visible ==false)
            { return new GridLength(0); }
            return nValue;
        }

        private static object CoerceMinWidth(DependencyObject obj, object nValue)
        {
            if (((ColumnDefinitionExtended)obj).Visible == false)
            { return 0.0; }
            return nValue;
        }

        #endregion Private methods
    }
}
