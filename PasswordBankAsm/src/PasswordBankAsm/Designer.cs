/*
 * Computes once, in the static constructor, whether code is running inside a XAML design tool, and
 * exposes it as a read-only flag.
 */
using System.ComponentModel;

namespace PasswordBankAsm
{
	public static class Designer
	{
		private static readonly bool isDesignMode;
		public static bool IsDesignMode
		{
			get
			{
				return isDesignMode;
			}
		}

		static Designer()
		{
			System.Windows.DependencyProperty descriptor = DesignerProperties.IsInDesignModeProperty;
			// Reads the default metadata value registered for FrameworkElement, which design tools
			// override, so the flag is fixed for the process.
			isDesignMode = (bool)DependencyPropertyDescriptor.FromProperty(descriptor,
				typeof(System.Windows.FrameworkElement)
			).Metadata.DefaultValue;
		}
	}
}
