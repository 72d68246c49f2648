/*
 * Lets XAML bind an ICommand to any Selector so that a mouse double-click runs it. Setting the
 * attached property triggers DoubleClickCommandChanged, which keeps the MouseDoubleClick handler
 * attached only while the command is non-null. The handler reads the command stored on the control
 * at click time and runs it with a null parameter if CanExecute allows.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DeployManager.Behaviors
{
	public class SelectorDoubleClickBehavior
	{
		public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.RegisterAttached(
			"DoubleClickCommand", typeof(ICommand), typeof(SelectorDoubleClickBehavior), new UIPropertyMetadata(null, DoubleClickCommandChanged));

		public static ICommand GetDoubleClickCommand(DependencyObject obj)
		{
			return (ICommand)obj.GetValue(DoubleClickCommandProperty);
		}

		public static void SetDoubleClickCommand(DependencyObject obj, ICommand value)
		{
			obj.SetValue(DoubleClickCommandProperty, value);
		}

		private static void DoubleClickCommandChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			Selector selector = sender as Selector;
			if (selector == null)
				return;

			var newCommand = args.NewValue as ICommand;

			// Detaching first keeps at most one subscription when the command is replaced;
			// removing a handler that was never added has no effect.
			selector.MouseDoubleClick -= selector_MouseDoubleClick;

			if (newCommand != null)
			{
				selector.MouseDoubleClick += selector_MouseDoubleClick;
			}

		}

		private static void selector_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ItemsControl selector = sender as ItemsControl;
			if (selector == null)
				return;

			var command = GetDoubleClickCommand(sender as DependencyObject);
			if (command == null)
				return;

			// The command always receives null, so CanExecute and Execute cannot tell which item
			// was double-clicked.
			if (command.CanExecute(null))
				command.Execute(null);

		}
	}
}
