using System;
using System.Windows;
using System.Windows.Input;

namespace ControlCenter
{
	/// <summary>
	/// F1 help for every window: the help file's topic set on the focused element or on one of
	/// its ancestors, else NotFoundTopic.
	/// </summary>
	public static class HelpProvider
	{
		static string _helpNamespace;
		static bool _showHelp;
		static string _notFoundTopic;

		/// <summary>
		/// The keyword is inherited down the element tree.
		/// </summary>
		public static readonly DependencyProperty HelpKeywordProperty = DependencyProperty.RegisterAttached("HelpKeyword", typeof(string), typeof(HelpProvider), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

		static HelpProvider()
		{
			// ApplicationCommands.Help comes with the F1 gesture.
			CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(ApplicationCommands.Help, OnHelp, OnCanHelp));
		}

		/// <summary>
		/// The path of the compiled help file.
		/// </summary>
		public static string HelpNamespace
		{
			get { return _helpNamespace; }
			set { _helpNamespace = value; }
		}

		public static bool ShowHelp
		{
			get { return _showHelp; }
			set { _showHelp = value; }
		}

		public static string NotFoundTopic
		{
			get { return _notFoundTopic; }
			set { _notFoundTopic = value; }
		}

		public static void SetHelpKeyword(DependencyObject element, string topic)
		{
			element.SetValue(HelpKeywordProperty, topic);
		}

		public static string GetHelpKeyword(DependencyObject element)
		{
			return (string)element.GetValue(HelpKeywordProperty);
		}

		static void OnCanHelp(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = _showHelp && !string.IsNullOrEmpty(_helpNamespace);
		}

		static void OnHelp(object sender, ExecutedRoutedEventArgs e)
		{
			DependencyObject source = e.OriginalSource as DependencyObject ?? (DependencyObject)sender;
			string topic = GetHelpKeyword(source) ?? _notFoundTopic;
			System.Windows.Forms.Help.ShowHelp(null, _helpNamespace, topic);
			e.Handled = true;
		}
	}
}
