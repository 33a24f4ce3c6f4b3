/*
 * Attached property that runs an ICommand whenever a Selector, such as a ListBox or ComboBox,
 * changes its selection, passing the new SelectedItem as the parameter. Setting the property hooks
 * SelectionChanged through PropertyChangedCallback. The handler reads the command from the element
 * on every event, so a later value replaces the earlier one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Brimerel.MIP.Platform.Simulator.Behaviors
{
    public class SelectionChangedBehavior
    {
        #region Public attached properties
        
        public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached
            (
                "Command",
                typeof(ICommand),
                typeof(SelectionChangedBehavior),
                new PropertyMetadata(new PropertyChangedCallback(PropertyChangedCallback))
            );

        #endregion

        #region Public static methods

        public static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Selector element)
            {
                // Removing before adding keeps a single subscription when the property is set
                // again; on elements that are not Selectors the value is stored but nothing runs.
                element.SelectionChanged -= HandleSelectionChanged;
                element.SelectionChanged += HandleSelectionChanged;
            }
        }

        public static ICommand GetCommand(UIElement element)
        {
            return (ICommand)element.GetValue(CommandProperty);
        }

        public static void SetCommand(UIElement element, ICommand command)
        {
            element.SetValue(CommandProperty, command);
        }

        #endregion

        #region Helper methods
      
        private static void HandleSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is Selector element)
            {
                var command = element.GetValue(CommandProperty) as ICommand;
                // A null or cleared command makes the event a no-op, though the handler stays
                // attached.
                command?.Execute(element.SelectedItem);
            }
        }

        #endregion
    }
}
